/*
 * Builds plain-text exports of a session from subtitle lines, with no I/O. The short overload
 * writes a header and then one row per line. The card overload adds a review section after that.
 * For the review, lines are grouped into speaker turns, and short local replies between remote
 * turns are folded away. Each remote turn is paired with the cards whose question start falls
 * inside it, and with the local turn that follows as its answer. Cards that match no turn are
 * listed at the end.
 */
using System.Globalization;
using System.Text;
using Obvitia.Stt;

namespace Obvitia.Session;

/// <summary>
/// 把会话的字幕稿（可附提示卡复盘）导出成可读纯文本。
/// 静态、无状态、无 I/O：不碰剪贴板/文件/系统服务，调用方负责写文件。
/// </summary>
public static class TranscriptExporter
{
    /// <summary>
    /// Twenty-four box-drawing characters, used both under the header and before each review
    /// section.
    /// </summary>
    private static readonly string Separator = new('─', 24);
    public const string Title = "OBVITIA 会议转写";
    /// <summary>
    /// A local turn whose trimmed text totals this many characters or fewer is dropped when it sits
    /// between two remote turns; a 4-character acknowledgement qualifies.
    /// </summary>
    public const int BackchannelCharacterLimit = 12;
    /// <summary>提示或回答为空时的占位文案。</summary>
    private const string EmptyPlaceholder = "（无）";

    /// <summary>只导出字幕稿：标题、开始时间、分隔线，然后逐行字幕。</summary>
    public static string Text(IReadOnlyList<SubtitleLine> lines, DateTimeOffset startedAt, MeetingMode mode)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Title);
        sb.AppendLine($"时间：{startedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}");
        sb.AppendLine(Separator);

        var rows = RowsText(lines, mode);
        // Rows are empty only when there are no lines, so the output then ends at the separator.
        if (rows.Length > 0) sb.Append(rows);

        return sb.ToString();
    }

    /// <summary>逐行字幕：「[mm:ss] 说话人：正文」，有译文时另起一行「（译）」。</summary>
    public static string RowsText(IReadOnlyList<SubtitleLine> lines, MeetingMode mode)
    {
        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            sb.Append('[').Append(Stamp(line.StartMs)).Append("] ").Append(SpeakerLabel(line, mode)).Append('：').AppendLine(line.Text.Trim());
            if (!string.IsNullOrWhiteSpace(line.Translation))
                sb.Append("        （译）").AppendLine(line.Translation.Trim());
        }
        return sb.ToString();
    }

    private static string Stamp(int? ms)
    {
        // A missing start time prints a fixed placeholder instead of a stamp.
        if (ms is null) return "--:--";
        var t = TimeSpan.FromMilliseconds(ms.Value);
        // Minutes come from TotalMinutes, so they do not wrap at the hour: 3,725,000 ms gives
        // 62:05.
        return $"{(int)t.TotalMinutes:D2}:{t.Seconds:D2}";
    }

    private static string SpeakerLabel(SubtitleLine line, MeetingMode mode)
    {
        // Origin takes precedence over Speaker; only fully unlabeled lines fall back to the mode.
        if (!string.IsNullOrEmpty(line.Origin)) return line.Origin;
        if (!string.IsNullOrEmpty(line.Speaker)) return "说话人 " + line.Speaker;
        return mode == MeetingMode.OnlineMeeting ? "对方" : "我";
    }

    /// <summary>带提示卡的导出：字幕稿后面附一段「逐题复盘」，把每张提示卡（触发问题 + 提示句 + 关键词）和紧接着的回答对齐。</summary>
    public static string Text(IReadOnlyList<SubtitleLine> lines, DateTimeOffset startedAt, MeetingMode mode,
        IReadOnlyList<CardRecord> cards)
    {
        var body = Text(lines, startedAt, mode);
        // With no cards the result is identical to the plain overload.
        if (cards.Count == 0) return body;
        var sb = new StringBuilder(body);
        // Each review line is prefixed with CRLF, so the leading empty entry leaves a blank line
        // after the transcript.
        foreach (var l in ReviewLines(lines, cards, mode)) sb.Append("\r\n").Append(l);
        return sb.ToString();
    }

    /// <summary>「逐题复盘（提示卡 × 实际回答）」段 — 回合对齐。</summary>
    private static List<string> ReviewLines(IReadOnlyList<SubtitleLine> lines, IReadOnlyList<CardRecord> cards, MeetingMode mode)
    {
        var review = new List<string> { "", Separator, "逐题复盘（提示卡 × 实际回答）", "" };
        var turns = Turns(lines, mode);
        var used = new HashSet<CardRecord>();
        for (int i = 0; i < turns.Count; i++)
        {
            var turn = turns[i];
            if (!turn.IsRemote) continue;          // 只为对方的发言块配提示卡
            // The match window runs from the first line's start to the last line's start; a null
            // bound is treated as unbounded on that side.
            var start = turn.Lines[0].StartMs;
            var end = turn.Lines[^1].StartMs;
            review.Add("[" + Stamp(start) + "] 问：" + string.Join(" ", turn.Lines.Select(l => l.Text.Trim())));
            // If a turn's lines start at 10,000 and 18,000, a card at 12,000 matches but one at
            // 19,000 does not; cards with no start time never match here.
            var matched = cards.Where(c => c.QuestionStartMs is { } s && s >= (start ?? int.MinValue) && s <= (end ?? int.MaxValue)).ToList();
            foreach (var c in matched) used.Add(c);
            if (matched.Count == 0) review.Add("        提示：（无）");
            else foreach (var c in matched) review.AddRange(HintLines(c));
            // The answer is taken only from the turn immediately after, and only when that turn is
            // local.
            var reply = i + 1 < turns.Count && !turns[i + 1].IsRemote
                ? string.Join(" ", turns[i + 1].Lines.Select(l => l.Text.Trim()))
                : null;
            review.Add("        回答：" + (reply ?? EmptyPlaceholder));
        }
        // Cards that no remote turn took, with or without a start time, are listed as unaligned.
        var unaligned = cards.Where(c => !used.Contains(c)).ToList();
        if (unaligned.Count > 0)
        {
            review.Add("");
            review.Add(Separator);
            review.Add("未能对齐到具体问题的提示卡（触发时还没有已定稿的对方发言）");
            review.Add("");
            foreach (var c in unaligned) { review.Add("        问：（无）"); review.AddRange(HintLines(c)); }
        }
        return review;
    }

    // 第一句 → 「        提示：<原文>」，其余句缩进；中文非空时另起「（中文）」行；有关键词时追加「关键词：」行。
    private static List<string> HintLines(CardRecord c)
    {
        // A card without sentences still yields one placeholder hint line.
        if (c.KeySentences.Count == 0) return new() { "        提示：" + EmptyPlaceholder };
        var lines = new List<string>();
        for (int index = 0; index < c.KeySentences.Count; index++)
        {
            var (src, zh) = c.KeySentences[index];
            lines.Add(index == 0 ? "        提示：" + src : "              " + src);
            if (!string.IsNullOrWhiteSpace(zh)) lines.Add("              （中文）" + zh);
        }
        if (c.Points.Count > 0) lines.Add("              关键词：" + string.Join(" / ", c.Points));
        return lines;
    }

    /// <summary>把字幕行按说话人连成"发言块"；夹在两段对方发言之间的短应答会被吸收，两段对方发言连成一块。</summary>
    private static List<Turn> Turns(IReadOnlyList<SubtitleLine> lines, MeetingMode mode)
    {
        var turns = new List<Turn>();
        foreach (var line in lines)
        {
            // Remoteness is decided by the resolved label, so only lines labelled as the other
            // party count as remote.
            bool remote = SpeakerLabel(line, mode) == "对方";
            // Consecutive lines on the same side extend the current turn.
            if (turns.Count > 0 && turns[^1].IsRemote == remote) turns[^1].Lines.Add(line);
            else turns.Add(new Turn(remote, new List<SubtitleLine> { line }));
        }
        // 吸收不超过 BackchannelCharacterLimit 个字的短应答。
        for (int i = turns.Count - 2; i >= 1; i--)
        {
            if (turns[i].IsRemote) continue;
            // Iterating backward from the second-to-last turn down to index 1 means every
            // candidate has neighbours on both sides. It also keeps removals from shifting turns
            // that are not yet visited.
            if (turns[i].Lines.Sum(l => l.Text.Trim().Length) <= BackchannelCharacterLimit && turns[i - 1].IsRemote && turns[i + 1].IsRemote)
            {
                // The short reply's own lines are discarded. Removing i+1 before i keeps both
                // indices pointing at the intended turns.
                turns[i - 1].Lines.AddRange(turns[i + 1].Lines);
                turns.RemoveAt(i + 1);
                turns.RemoveAt(i);
            }
        }
        return turns;
    }

    /// <summary>一张提示卡：触发问题的开始时间、提示句（原文, 中文）、关键词。</summary>
    public sealed record CardRecord(int? QuestionStartMs, IReadOnlyList<(string, string)> KeySentences, IReadOnlyList<string> Points);

    /// <summary>
    /// Lines is a mutable list so that merging can append the following remote turn's lines.
    /// </summary>
    private sealed record Turn(bool IsRemote, List<SubtitleLine> Lines);
}
