/*
 * Builds the consent text once from the embedded tab-separated resource. Parse keeps only rows
 * whose first cell starts with the partition prefix, stores them by the rest of the key, then
 * builds the numbered items and the single-value fields. Shared reads and parses on first access,
 * and a missing required row fails there.
 */
using System.Reflection;
using Obvitia.Session.Localization;

namespace Obvitia.Session;

/// <summary>
/// The consent text, read from the <c>_obvitia_consent</c> rows of the embedded
/// <c>replies.tsv</c> (key, zh, en). Keys: <c>.version</c>, <c>.headline</c>, <c>.lede</c>,
/// <c>.acknowledge</c>, <c>.item.N.title</c> and <c>.item.N.line.M</c>. Text may carry **bold**.
/// </summary>
public sealed class ConsentCorpus
{
    private const string Partition = "_obvitia_consent";

    public sealed record Item(L Title, IReadOnlyList<L> Lines);

    private static readonly Lazy<ConsentCorpus> Lazy = new(() => Parse(ReadResource()));
    public static ConsentCorpus Shared => Lazy.Value;

    public required string Version { get; init; }
    public required L Headline { get; init; }
    public required L Lede { get; init; }
    public required L Acknowledge { get; init; }
    public required IReadOnlyList<Item> Items { get; init; }

    public static ConsentCorpus Parse(string tsv)
    {
        var rows = new Dictionary<string, L>(StringComparer.Ordinal);
        foreach (var line in tsv.Split('\n'))
        {
            var cells = line.TrimEnd('\r').Split('\t');
            if (cells.Length < 3 || !cells[0].StartsWith(Partition + ".", StringComparison.Ordinal)) continue;
            // A later row with the same key replaces an earlier one; the key drops the prefix and
            // its dot, so "_obvitia_consent.lede" is stored as "lede".
            rows[cells[0][(Partition.Length + 1)..]] = new L(cells[1], cells[2]);
        }
        L Row(string key) => rows.TryGetValue(key, out var text) ? text : throw new InvalidDataException($"replies.tsv has no {Partition}.{key}");
        var items = new List<Item>();
        // Items count up from 1 and stop at the first missing title, so with titles 1, 2 and 4
        // only two items are read; lines stop the same way, and an item may have none.
        for (var n = 1; rows.ContainsKey($"item.{n}.title"); n++)
        {
            var lines = new List<L>();
            for (var m = 1; rows.TryGetValue($"item.{n}.line.{m}", out var text); m++) lines.Add(text);
            items.Add(new Item(Row($"item.{n}.title"), lines));
        }
        return new ConsentCorpus
        {
            Version = Row("version").Zh,
            Headline = Row("headline"),
            Lede = Row("lede"),
            Acknowledge = Row("acknowledge"),
            Items = items,
        };
    }

    private static string ReadResource()
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith("replies.tsv", StringComparison.Ordinal));
        using var reader = new StreamReader(asm.GetManifestResourceStream(name)!, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
