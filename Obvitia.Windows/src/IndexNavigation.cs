using System;
using System.Collections.Generic;
using System.Globalization;
using Obvitia.Session.Archive;

namespace Obvitia.Windows;

/// <summary>
/// The short label of one summary version: its format, its language and when
/// it was generated — the clock time alone for today, the date as well
/// otherwise. Parts that are unknown are left out.
/// </summary>
public static class SummaryVersionLabel
{
    public static string Text(SummaryVersions.Version version, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var parts = new List<string>();
        if (version.Record?.Format is { } format)
            parts.Add(FirstRunHost.T(SummaryFormatExtensions.CopyKey(format)));
        if (version.Record?.Language is { } language)
            parts.Add(FirstRunHost.LanguageName(language));
        // A missing or unrepresentable timestamp leaves the time part out rather than failing the
        // label.
        if (version.GeneratedAtEpochMs is { } ms && Local(ms, zone) is { } local)
        {
            // "Today" is judged in the target zone, not in now's own offset, so a time near
            // midnight compares on the right date.
            var today = TimeZoneInfo.ConvertTime(now, zone).Date;
            // Invariant culture keeps the 24-hour digits fixed, e.g. "14:05" today or "03-12
            // 14:05" on another day.
            parts.Add(local.ToString(local.Date == today ? "HH:mm" : "MM-dd HH:mm", CultureInfo.InvariantCulture));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>A timestamp outside the representable range has no label.</summary>
    private static DateTimeOffset? Local(long ms, TimeZoneInfo zone)
    {
        try
        {
            return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

/// <summary>
/// One row in the version list: a single summary version of an archived meeting.
/// </summary>
public sealed class ArchiveVersionRow
{
    public ArchiveVersionRow(MeetingArchiveIndex.Entry entry, SummaryVersions.Version version)
    {
        Entry = entry;
        Version = version;
    }

    public MeetingArchiveIndex.Entry Entry { get; }
    public SummaryVersions.Version Version { get; }

    /// <summary>
    /// Evaluated on every read against the current clock, so a row's label changes from a clock
    /// time to a dated one after midnight.
    /// </summary>
    public string Label => SummaryVersionLabel.Text(Version, DateTimeOffset.Now);

    public bool IsCurrent => Version.IsCurrent;

    /// <summary>"●" for the current version, "○" for an earlier one.</summary>
    public string Marker => Version.IsCurrent ? "●" : "○";

    public override string ToString() => Label;
}

public sealed record DestructiveConfirm(
    string Title,
    string Message,
    string ConfirmLabel,
    string CancelLabel,
    bool Destructive = true);
