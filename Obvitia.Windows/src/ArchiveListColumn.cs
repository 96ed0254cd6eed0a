namespace Obvitia.Windows;

/// <summary>
/// The meeting list may claim width up to its stored preference, but not
/// squeeze the detail below its readable floor, and never drops below its
/// own minimum.
/// </summary>
public static class ArchiveListColumn
{
    public static double Clamp(double preferred, double available, double minList, double minDetail)
    {
        var value = double.IsFinite(preferred) ? preferred : minList;
        // With 1000 available and a 600 detail floor, a 500 preference becomes 400; a zero or
        // negative width leaves the preference alone.
        if (available > 0) value = Math.Min(value, available - minDetail);
        // Applied last, so the list minimum wins even when the detail floor cannot be met.
        return Math.Max(minList, value);
    }
}
