/*
 * Turns summary Markdown into plain text for copying and sharing. Plain works line by line: it
 * strips heading hashes and every bold marker and squeezes blank lines. ShareText builds on Plain
 * and decides per format whether the title leads the body, or whether a parsed mind-map tree
 * writes the text itself.
 */
namespace Obvitia.Session.Archive;

/// <summary>把纪要 Markdown 转成复制、分享用的纯文本。</summary>
public static class SummaryCopyText
{
    /// <summary>
    /// 去掉标题井号与加粗标记；连续空行折成一个，开头和末尾不留空行。
    /// </summary>
    public static string Plain(string markdown)
    {
        var lines = new List<string>();
        // Starts true so blank lines before the first text line are dropped. Each later run of
        // blank lines adds a single empty line, and the trailing loop removes a final one.
        var shieldedBlank = true;
        foreach (var raw in markdown.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
        {
            var line = raw.TrimEnd(' ', '\t');
            if (string.IsNullOrWhiteSpace(line))
            {
                if (!shieldedBlank)
                {
                    lines.Add("");
                }
                shieldedBlank = true;
                continue;
            }
            lines.Add(StripHeading(line).Replace("**", ""));
            shieldedBlank = false;
        }
        while (lines.Count > 0 && lines[^1] == "")
        {
            lines.RemoveAt(lines.Count - 1);
        }
        return string.Join("\n", lines);
    }

    /// <summary>分享用的文本：有标题时标题在头，空一行接正文。</summary>
    public static string? ShareText(string title, string markdown, SummaryFormat? format)
    {
        if (format == SummaryFormat.Map)
        {
            // 思维导图能解析成树时，由树自己拼分享文本。
            if (SummaryTree.Parse(markdown) is { } map)
            {
                return map.ShareText(title);
            }
        }
        // A map whose Markdown does not parse as a tree also reaches this point and gets the
        // title-first plain text.
        var body = Plain(markdown).Trim();
        // 邮件与清单不在正文前加标题。
        if (format is SummaryFormat.Email or SummaryFormat.Checklist)
        {
            return body;
        }
        var name = title.Trim();
        if (name.Length == 0)
        {
            return body;
        }
        return body.Length == 0 ? name : $"{name}\n\n{body}";
    }

    /// <summary>剥掉 ATX 标题的井号：1–6 个 <c>#</c> 后跟空格才算标题；没有空格的 <c>#</c> 开头（如话题编号）原样保留。</summary>
    internal static string StripHeading(string line)
    {
        var t = line.TrimStart(' ');
        var level = 0;
        // Examples: ## Agenda gives Agenda; #3 topic and a lone # stay unchanged; seven hashes is
        // not a heading.
        while (level < t.Length && t[level] == '#')
        {
            level++;
        }
        if (level is < 1 or > 6)
        {
            return line;
        }
        var text = t[level..];
        return text.StartsWith(' ') ? text.TrimStart(' ') : line;
    }
}
