/*
 * Splits a markdown summary into a flat list of typed lines: blank, level 1 or 2 heading, bullet
 * or paragraph.
 */
namespace Obvitia.Session.Archive;

public abstract record SummaryLine
{
    public static IReadOnlyList<SummaryLine> Parse(string markdown)
    {
        var lines = new List<SummaryLine>();
        // Replacing CRLF first keeps carriage returns out of the text, and a trailing newline
        // yields a final Blank.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var t = raw.Trim();
            if (t.Length == 0) lines.Add(new Blank());
            else if (t.StartsWith("## ", StringComparison.Ordinal)) lines.Add(new Heading(t[3..], 2));
            else if (t.StartsWith("# ", StringComparison.Ordinal)) lines.Add(new Heading(t[2..], 1));
            else if (t.StartsWith("- ", StringComparison.Ordinal) || t.StartsWith("* ", StringComparison.Ordinal)) lines.Add(new Bullet(t[2..]));
            else lines.Add(new Paragraph(t));
        }
        return lines;
    }

    public sealed record Blank : SummaryLine;
    public sealed record Heading(string Text, int Level) : SummaryLine;
    public sealed record Bullet(string Text) : SummaryLine;
    public sealed record Paragraph(string Text) : SummaryLine;
}
