using System.Collections.Generic;
using System.Globalization;

namespace Obvitia.Windows;

/// <summary>
/// Archive's text size moves through a sparse set of tested reading steps.
/// Any stored value snaps to the nearest step when loaded, so an old
/// out-of-range preference is clamped.
/// </summary>
public static class ArchiveTextScale
{
    /// <summary>The ordinary reading size preserved by the legacy default.</summary>
    public const double Default = 1.0;
    /// <summary>
    /// Steps must stay sorted ascending; Next, Previous, IsLargest and IsSmallest walk them by
    /// index.
    /// </summary>
    public static IReadOnlyList<double> Steps { get; } = [0.85, 1.0, 1.15, 1.30, 1.50, 1.75, 2.0];

    public static double Snap(double value)
    {
        // NaN or infinity would never compare closer than any step, so it falls back to Default
        // explicitly.
        if (!double.IsFinite(value)) return Default;
        var best = Steps[0];
        foreach (var step in Steps)
            if (Math.Abs(step - value) < Math.Abs(best - value)) best = step;
        return best;
    }
    public static double Next(double value) => Steps[Math.Min(IndexOf(value) + 1, Steps.Count - 1)];
    public static double Previous(double value) => Steps[Math.Max(IndexOf(value) - 1, 0)];
    public static bool IsLargest(double value) => IndexOf(value) == Steps.Count - 1;
    public static bool IsSmallest(double value) => IndexOf(value) == 0;
    /// <summary>
    /// 1.15 rounds to 115 and prints "115%" with invariant digits in any culture.
    /// </summary>
    public static string Percent(double value) =>
        Math.Round(Snap(value) * 100).ToString(CultureInfo.InvariantCulture) + "%";

    private static int IndexOf(double value)
    {
        var snapped = Snap(value);
        for (var i = 0; i < Steps.Count; i++) if (Steps[i] == snapped) return i;
        // Unreachable after Snap, which always returns a member of Steps; treated as the largest
        // step.
        return Steps.Count - 1;
    }
}
