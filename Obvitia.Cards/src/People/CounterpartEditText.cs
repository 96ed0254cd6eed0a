namespace Obvitia.Cards;

/// <summary>
/// A field's value as the text its editor shows, and back: a list one item a line, questions as
/// "Q: …" / "A: …" pairs with a blank line between, requirements one a line as "requirement — note".
/// </summary>
public static class CounterpartEditText
{
    private const string NoteSeparator = " — ";

    public static string ToText(CounterpartSchema.Kind kind, CounterpartValue? value) => value switch
    {
        null => "",
        CounterpartValue.Text t => t.Value,
        CounterpartValue.Bullets b => string.Join("\n", b.Items.Select(i => i.Text)),
        CounterpartValue.QaPairs q => string.Join("\n\n", q.Items.Select(i => $"Q: {i.Q}\nA: {i.A}")),
        CounterpartValue.Requirements r => string.Join("\n", r.Items.Select(i => i.Note.Length == 0 ? i.Requirement : i.Requirement + NoteSeparator + i.Note)),
        _ => "",
    };

    /// <summary>The value the editor's text stands for, in the field's kind; null for blank text.</summary>
    public static CounterpartValue? FromText(CounterpartSchema.Kind kind, string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).ToList();
        if (lines.All(l => l.Length == 0)) return null;
        switch (kind)
        {
            case CounterpartSchema.Kind.List:
                return new CounterpartValue.Bullets(lines.Where(l => l.Length > 0)
                    .Select(l => new CounterpartValue.Item(l.StartsWith("- ", StringComparison.Ordinal) ? l[2..].Trim() : l)).ToList());
            case CounterpartSchema.Kind.QaList:
                var pairs = new List<CounterpartValue.Qa>();
                foreach (var line in lines.Where(l => l.Length > 0))
                {
                    if (line.StartsWith("A:", StringComparison.OrdinalIgnoreCase) && pairs.Count > 0 && pairs[^1].A.Length == 0)
                        pairs[^1] = pairs[^1] with { A = line[2..].Trim() };
                    else
                        pairs.Add(new CounterpartValue.Qa(line.StartsWith("Q:", StringComparison.OrdinalIgnoreCase) ? line[2..].Trim() : line, ""));
                }
                return new CounterpartValue.QaPairs(pairs);
            case CounterpartSchema.Kind.Requirement:
                return new CounterpartValue.Requirements(lines.Where(l => l.Length > 0).Select(l =>
                {
                    var cut = l.IndexOf(NoteSeparator, StringComparison.Ordinal);
                    return cut < 0 ? new CounterpartValue.Req(l, null, "") : new CounterpartValue.Req(l[..cut].Trim(), null, l[(cut + NoteSeparator.Length)..].Trim());
                }).ToList());
            default:
                return new CounterpartValue.Text(text.Trim());
        }
    }

    /// <summary>The slot after the user edited its text: the generated text unchanged is no edit.</summary>
    public static CounterpartSlot Edited(CounterpartSlot slot, CounterpartSchema.Kind kind, string text)
    {
        if (text.Trim() == ToText(kind, slot.Generated).Trim()) return slot with { Mine = null };
        return slot with { Mine = FromText(kind, text) ?? new CounterpartValue.Text("") };
    }

    public static CounterpartSlot Reverted(CounterpartSlot slot) => slot with { Mine = null };

    /// <summary>The documents a generated value came from, each once, in order.</summary>
    public static IReadOnlyList<string> Sources(CounterpartValue? value)
    {
        IEnumerable<IReadOnlyList<string>?> lists = value switch
        {
            CounterpartValue.Text t => [t.Sources],
            CounterpartValue.Bullets b => b.Items.Select(i => i.Sources),
            CounterpartValue.QaPairs q => q.Items.Select(i => i.Sources),
            CounterpartValue.Requirements r => r.Items.Select(i => i.Sources),
            _ => [],
        };
        return lists.SelectMany(l => l ?? []).Distinct().ToList();
    }
}

public static class CounterpartRenderer
{
    /// <summary>Whitespace runs collapsed, trimmed, invisible characters dropped (as TierAProfileRenderer does).</summary>
    public static string Normalized(string value) => TierAProfileRenderer.Normalized(value);
}
