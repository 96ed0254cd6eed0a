namespace Obvitia.Session.Archive;

using System.Text;

/// <summary>
/// Markdown bullet summary parsed into a shallow display tree.
///
/// Lenient: lines that are not bullets (wrapped continuations, blank lines,
/// headings) are skipped, and nesting deeper than the limit is attached under
/// the nearest second-level node. Returns null when no top-level bullet has
/// children.
/// </summary>
public sealed class SummaryTree
{
    public const int MaxDepth = 2;

    // A bullet's kind, taken from a leading "Decided:"/"Action:" tag (matched
    // case-insensitively).
    public enum Kind
    {
        Point,
        Decided,
        Action,
    }

    public sealed class Node
    {
        public Node(string text, Kind kind)
        {
            Text = text;
            Kind = kind;
            Children = [];
        }

        public string Text { get; }

        public Kind Kind { get; }

        public List<Node> Children { get; }
    }

    public IReadOnlyList<Node> Topics { get; }

    private SummaryTree(List<Node> topics)
    {
        Topics = topics;
    }

    public static SummaryTree? Parse(string markdown)
    {
        List<Node> roots = [];
        List<(int Indent, Node Node, int Depth)> stack = [];

        string normalized = markdown.Replace("\r\n", "\n").Replace("\r", "\n");
        foreach (string raw in normalized.Split('\n'))
        {
            (int indent, string content)? item = ListItem(raw);
            if (item is not (int indent, string text))
            {
                // Lines that are not bullets are skipped.
                continue;
            }

            (Kind kind, string body) = Classify(text);
            // A bullet that is only a tag or bold markers, such as "- **Decided:**", leaves no
            // body and is dropped.
            if (body.Length == 0)
            {
                continue;
            }

            Node node = new(body, kind);
            // Entries indented at least as far as this line are popped, so an equal indent makes a
            // sibling and any shallower indent closes deeper levels.
            while (stack.Count > 0 && stack[^1].Indent >= indent)
            {
                stack.RemoveAt(stack.Count - 1);
            }

            if (stack.Count == 0)
            {
                roots.Add(node);
                // An indented first bullet still becomes a root; indent only matters relative to
                // what is on the stack.
                stack.Add((indent, node, 0));
            }
            else
            {
                (int _, Node parent, int parentDepth) = stack[^1];
                // Past the depth limit, a deeper bullet attaches to the parent of the nearest
                // second-level entry on the stack, so "a > b > c" stores c as a sibling of b.
                if (parentDepth >= MaxDepth - 1)
                {
                    (int Indent, Node Node, int Depth) top = stack.Last(e => e.Depth == MaxDepth - 2);
                    parent = top.Node;
                    parentDepth = top.Depth;
                }

                parent.Children.Add(node);
                stack.Add((indent, node, parentDepth + 1));
            }
        }

        // A flat list with no nested bullets gives null, so callers can fall back to plain text.
        return roots.Any(t => t.Children.Count > 0) ? new SummaryTree(roots) : null;
    }

    /// <summary>Two-space indent per level, "- " lead, decided/action keep their words.</summary>
    public string ShareText(string title)
    {
        StringBuilder sb = new StringBuilder();
        void Walk(IReadOnlyList<Node> nodes, int depth)
        {
            foreach (Node node in nodes)
            {
                // A newline goes before every line except the first, so the body has no trailing
                // newline.
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(' ', depth * 2).Append("- ").Append(node.Kind.Prefixed(node.Text));
                Walk(node.Children, depth + 1);
            }
        }

        Walk(Topics, 0);
        string trimmedTitle = title.Trim();
        string body = sb.ToString();
        // A blank or whitespace-only title gives the bare list; otherwise one empty line separates
        // the title from the list.
        return trimmedTitle.Length == 0 ? body : trimmedTitle + "\n\n" + body;
    }

    // [indent, text] for a "-"/"*" bullet line, else null. Leading whitespace and
    // a [ ]/[x] checkbox are shed; numbered lists are not bullets.
    internal static (int Indent, string Content)? ListItem(string line)
    {
        int indent = 0;
        int index = 0;
        while (index < line.Length)
        {
            if (line[index] == ' ')
            {
                indent += 1;
            }
            else if (line[index] == '\t')
            {
                // A tab counts as four spaces, so a tab and four spaces give the same nesting
                // level.
                indent += 4;
            }
            else
            {
                break;
            }

            index += 1;
        }

        if (index >= line.Length || (line[index] != '-' && line[index] != '*'))
        {
            return null;
        }

        index += 1;
        // The marker must be followed by a space or tab.
        if (index >= line.Length || (line[index] != ' ' && line[index] != '\t'))
        {
            return null;
        }

        while (index < line.Length && (line[index] == ' ' || line[index] == '\t'))
        {
            index += 1;
        }

        string content = line[index..];

        // Only one checkbox is shed, and only when a space follows it; "[x]text" is kept as is.
        foreach (string box in new[] { "[ ] ", "[x] ", "[X] " })
        {
            if (content.StartsWith(box, StringComparison.Ordinal))
            {
                content = content[box.Length..];
                break;
            }
        }

        return (indent, content);
    }

    internal static (Kind Kind, string Body) Classify(string raw)
    {
        // Bold markers are removed everywhere, not just around the tag, so "**Action:** do it" is
        // still recognised.
        string stripped = raw.Replace("**", string.Empty).Trim();
        foreach ((string tag, Kind kind) in KindExtensions.Prefixes)
        {
            if (stripped.StartsWith(tag, StringComparison.OrdinalIgnoreCase))
            {
                return (kind, stripped[tag.Length..].Trim());
            }
        }

        return (Kind.Point, stripped);
    }
}

public static class KindExtensions
{
    internal static readonly (string, SummaryTree.Kind)[] Prefixes =
    [
        ("Decided:", SummaryTree.Kind.Decided),
        ("决定：", SummaryTree.Kind.Decided),
        ("Action:", SummaryTree.Kind.Action),
        ("行动：", SummaryTree.Kind.Action),
    ];

    /// <summary>Shares the tag so pasting carries it; points stay bare.</summary>
    public static string Prefixed(this SummaryTree.Kind k, string text)
    {
        // A single CJK Unified Ideograph anywhere in the text picks the Chinese tag, which uses a
        // full-width colon and no space.
        bool isChinese = text.Any(c => c >= 0x4E00 && c <= 0x9FFF);
        return k switch
        {
            SummaryTree.Kind.Point => text,
            SummaryTree.Kind.Decided => (isChinese ? "决定：" : "Decided: ") + text,
            SummaryTree.Kind.Action => (isChinese ? "行动：" : "Action: ") + text,
            _ => throw new ArgumentOutOfRangeException(nameof(k), k, null),
        };
    }

    /// <summary>Stable wire name, never localized.</summary>
    public static string Wire(this SummaryTree.Kind k)
    {
        return k switch
        {
            SummaryTree.Kind.Point => "point",
            SummaryTree.Kind.Decided => "decided",
            SummaryTree.Kind.Action => "action",
            _ => throw new ArgumentOutOfRangeException(nameof(k), k, null),
        };
    }
}
