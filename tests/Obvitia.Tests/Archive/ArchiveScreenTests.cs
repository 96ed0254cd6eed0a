/*
 * Tests the archive screen's helpers: the summary mind-map layout, the text-scale steps, the
 * list-column clamp, and the row and version labels in the interface language. Each test calls
 * static helpers on built values and checks the result, with no window involved. The third test
 * changes the shared Loc.I.Language, so this class sits in the "environment" xUnit collection to
 * keep it from running in parallel with other tests in that collection.
 */
using Obvitia.Session.Archive;
using Obvitia.Session.Localization;
using Obvitia.Windows;

namespace Obvitia.Tests.Archive;

[Collection("environment")]
public class ArchiveScreenTests
{
    [Fact]
    public void Map_layout_places_the_title_then_topics_then_points_in_columns()
    {
        // Two topics: Budget with two points, and Risks with one.
        var tree = SummaryTree.Parse("- Budget\n  - ship in May\n  - hire two\n- Risks\n  - vendor")!;
        var root = SummaryMapLayout.Root("Review", tree);
        // The measure gives 10 per character by 20 high, so "Review" and "Budget" are 60 wide,
        // "Risks" 50 and "ship in May" 110.
        var result = SummaryMapLayout.Arrange(root, new HashSet<SummaryTree.Node>(), (n, depth) => (n.Text.Length * 10, 20));
        var byText = result.Nodes.ToDictionary(p => p.Node.Text);
        Assert.Equal((0d, 1), (byText["Review"].X, result.Nodes.Count(p => p.Depth == 0)));
        Assert.Equal(60 + SummaryMapLayout.ColumnGap, byText["Budget"].X);
        // The points' column starts after the widest topic, Budget at 60, and not after Risks at
        // 50.
        Assert.Equal(byText["Budget"].X + 60 + SummaryMapLayout.ColumnGap, byText["vendor"].X);
        // Points stack one after another across both topics at a pitch of 30, which is 20 high
        // plus a RowGap of 10.
        Assert.Equal([0d, 30, 60], new[] { "ship in May", "hire two", "vendor" }.Select(t => byText[t].Y));
        // Budget sits at 15, midway between its points at 0 and 30.
        Assert.Equal(15, byText["Budget"].Y);
        Assert.Equal(3 * 20 + 2 * SummaryMapLayout.RowGap, result.Height);
        // The width ends at the widest point, "ship in May" at 110.
        Assert.Equal(byText["vendor"].X + 110, result.Width);
        Assert.Same(byText["Budget"], byText["hire two"].Parent);

        // Folding Budget hides its two points, which leaves Review, Budget, Risks and vendor.
        // Budget is still placed and is marked Collapsed.
        var folded = SummaryMapLayout.Arrange(root, new HashSet<SummaryTree.Node> { tree.Topics[0] }, (n, d) => (50, 20));
        Assert.Equal(4, folded.Nodes.Count);
        Assert.True(folded.Nodes.Single(p => p.Node.Text == "Budget").Collapsed);
    }

    [Fact]
    public void Text_scale_snaps_to_steps_and_the_list_column_leaves_room_for_detail()
    {
        // 1.2 snaps to the 1.15 step, and NaN falls back to Default.
        Assert.Equal(1.15, ArchiveTextScale.Snap(1.2));
        Assert.Equal(ArchiveTextScale.Default, ArchiveTextScale.Snap(double.NaN));
        Assert.Equal(1.30, ArchiveTextScale.Next(1.15));
        // Next stops at the largest step and Previous at the smallest, and values outside the
        // range count as smallest or largest.
        Assert.Equal(2.0, ArchiveTextScale.Next(2.0));
        Assert.Equal(0.85, ArchiveTextScale.Previous(0.85));
        Assert.True(ArchiveTextScale.IsSmallest(0.1) && ArchiveTextScale.IsLargest(9));
        Assert.Equal("115%", ArchiveTextScale.Percent(1.16));
        // With 800 given, a request of 500 gives 300. NaN and 0 give the minimum of 200.
        Assert.Equal(300, ArchiveListColumn.Clamp(500, 800, 200, 500));
        Assert.Equal(200, ArchiveListColumn.Clamp(double.NaN, 0, 200, 500));
        Assert.Equal(200, ArchiveListColumn.Clamp(500, 600, 200, 500));
    }

    /// <summary>
    /// The blank Title makes the row fall back to the folder name. The local offset keeps the
    /// subtitle at 09:30 in any time zone.
    /// </summary>
    static MeetingArchiveIndex.Entry Entry(long? durationMs, bool summary) => new()
    {
        Folder = Path.Combine("root", "2026-12-14_Plan"),
        Title = " ",
        StartedAt = new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 14))),
        DurationMs = durationMs,
        LineCount = 12,
        HasSummary = summary,
    };

    [Fact]
    public void Archive_rows_and_version_labels_read_in_the_interface_language()
    {
        var before = Loc.I.Language;
        try
        {
            Loc.I.Language = AppLanguage.En;
            Assert.Equal("2026-12-14_Plan", new ArchiveRow(Entry(45_000, false)).Title);
            // 45 s is shown as "1 min", and a meeting with no summary gets the "Not summarized
            // yet" status.
            Assert.Equal("2026-12-14 09:30 · 1 min · 12 lines · Not summarized yet", new ArchiveRow(Entry(45_000, false)).Subtitle);
            Loc.I.Language = AppLanguage.Zh;
            // A zero duration is left out, and so is the status once a summary exists.
            Assert.Equal("2026-12-14 09:30 · 12 行", new ArchiveRow(Entry(0, true)).Subtitle);

            var now = new DateTimeOffset(2026, 12, 14, 18, 0, 0, TimeSpan.Zero);
            var today = new SummaryVersions.Version("a.md", new SummaryRecord(SummaryFormat.Map, AppLanguage.En, now.AddHours(-4).ToUnixTimeMilliseconds()), true, now.AddHours(-4).ToUnixTimeMilliseconds());
            // Four hours earlier on the same day, the label shows only the time. The format and
            // the language name follow the record.
            Assert.Equal("思维导图 · English · 14:00", SummaryVersionLabel.Text(today, now, TimeZoneInfo.Utc));
            var older = new SummaryVersions.Version("b.md", null, false, now.AddDays(-3).ToUnixTimeMilliseconds());
            // Three days earlier, the label adds the month and day. An out-of-range time gives an
            // empty label.
            Assert.Equal("12-11 18:00", SummaryVersionLabel.Text(older, now, TimeZoneInfo.Utc));
            Assert.Equal("", SummaryVersionLabel.Text(older with { GeneratedAtEpochMs = long.MaxValue }, now, TimeZoneInfo.Utc));
            var row = new ArchiveVersionRow(Entry(null, true), older);
            Assert.Equal(("○", false), (row.Marker, row.IsCurrent));
        }
        finally
        {
            // Loc.I is shared, so the language is restored even when an assertion fails.
            Loc.I.Language = before;
        }
    }
}
