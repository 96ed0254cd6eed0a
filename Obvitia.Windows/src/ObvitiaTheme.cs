using System.Windows.Media;

namespace Obvitia.Windows;

/// <summary>
/// The program's colours, from the literals of MainWindow.xaml where it has them. One light
/// scheme in this version, so <see cref="SchemeChanged"/> never fires; readers re-read the
/// brushes anyway, as a scheme change would require.
/// </summary>
public static class ObvitiaTheme
{
    private static SolidColorBrush Frozen(uint rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        return brush;
    }

    public static Brush WindowBackground { get; } = Frozen(0xF7F7FA);
    public static Brush Card { get; } = Frozen(0xFFFFFF);
    public static Brush CardBorder { get; } = Frozen(0xE5E7EB);
    public static Brush Primary { get; } = Frozen(0x111827);
    public static Brush Secondary { get; } = Frozen(0x6B7280);
    public static Brush Brand { get; } = Frozen(0x4F46E5);
    public static Brush Stop { get; } = Frozen(0xB91C1C);
    public static Brush Ready { get; } = Frozen(0x15803D);
    public static Brush AccentSoft { get; } = Frozen(0xEEF2FF);
    public static Brush Zebra { get; } = Frozen(0xF3F4F6);

    private static readonly Brush[] HistoryBars = [Frozen(0x4F46E5), Frozen(0x0D9488), Frozen(0xD97706), Frozen(0xDB2777)];
    private static readonly Brush[] HistoryBgs = [Frozen(0xEEF2FF), Frozen(0xF0FDFA), Frozen(0xFFFBEB), Frozen(0xFDF2F8)];

    /// <summary>The bar colour of the n-th card in the history; the palette repeats.</summary>
    public static Brush HistoryBar(int index) => HistoryBars[Math.Abs(index % HistoryBars.Length)];

    /// <summary>The pale background that goes with <see cref="HistoryBar"/>.</summary>
    public static Brush HistoryBg(int index) => HistoryBgs[Math.Abs(index % HistoryBgs.Length)];

#pragma warning disable CS0067 // one scheme in this version: nothing raises it yet
    public static event Action? SchemeChanged;
#pragma warning restore CS0067
}
