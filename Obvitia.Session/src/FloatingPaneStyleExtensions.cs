namespace Obvitia.Session;

/// <summary>
/// 悬浮窗格样式的线上格式。
/// </summary>
public static class FloatingPaneStyleExtensions
{
    /// <summary>持久化用的稳定键名。不用 ToString()。</summary>
    public static string Wire(this FloatingPaneStyle style) =>
        style switch
        {
            FloatingPaneStyle.Off => "off",
            _ => "window",
        };

    /// <summary>大小写不敏感；未知或缺失回落 <see cref="FloatingPaneStyle.Window"/>。</summary>
    public static FloatingPaneStyle FromWire(string? wire) =>
        string.Equals(wire?.Trim(), "off", StringComparison.OrdinalIgnoreCase)
            ? FloatingPaneStyle.Off
            : FloatingPaneStyle.Window;
}
