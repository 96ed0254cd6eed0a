namespace Obvitia.Windows;

/// <summary>
/// Wire form of the docking axis. Anything other than "vertical", a missing
/// value included, reads as horizontal.
/// </summary>
public static class LayoutAxisExtensions
{
    public static string Wire(this LayoutAxis axis)
        => axis == LayoutAxis.Vertical ? "vertical" : "horizontal";

    public static LayoutAxis FromWire(string? wire)
        => string.Equals(wire?.Trim(), "vertical", StringComparison.OrdinalIgnoreCase)
            ? LayoutAxis.Vertical
            : LayoutAxis.Horizontal;
}
