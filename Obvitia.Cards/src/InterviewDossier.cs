using System;
using System.Collections.Generic;
using System.Linq;
using Obvitia.Stt;

namespace Obvitia.Cards;

/// <summary>Interview half of the card layer: the coverage check, the experience
/// dossier, and its body composition.</summary>
public static class InterviewDossier
{
    /// <summary>Expected tag categories that no story's tags name exactly
    /// (expected-order result).</summary>
    public static List<string> MissingTags(IReadOnlyList<AnalystProfile.Story> stories)
    {
        // Exact, case-sensitive match, so a tag that differs in case or spacing still counts as
        // missing.
        var present = new HashSet<string>(stories.SelectMany(s => s.Tags));
        return ExpectedTags.Where(t => !present.Contains(t)).ToList();
    }

    public static string ComposedPersona(AnalystProfile profile)
    {
        string persona = profile.BackgroundMerged.Trim();

        // Drop-only loops: a cell that does not fit is skipped, later ones may still fit.
        int Remaining() => ProfileBounds.MaxBackgroundCharacters - ProfileBounds.GraphemeCount(persona);

        int storiesDropped = 0;
        var stories = profile.Stories;
        if (stories.Count > 0)
        {
            string[] nums = { "①", "②", "③", "④", "⑤", "⑥", "⑦", "⑧", "⑨", "⑩" };
            string block = "";
            for (int i = 0; i < stories.Count; i++)
            {
                var s = stories[i];
                // Only the first ten stories get circled numbers; the rest get "·".
                string n = i < nums.Length ? nums[i] : "·";
                string cell = $"{n} {s.Title} |标签: {string.Join(",", s.Tags)}| " +
                    $"S: {s.Situation} T: {s.Task} A: {s.Action} R: {s.Result}";
                string candidate = block.Length == 0 ? cell : $"{block} ‖ {cell}";
                // The story is kept when the 36-grapheme header, the whole candidate block and 120
                // more fit. Example: with 1000 remaining, the candidate may reach 844.
                if (ProfileBounds.GraphemeCount(" 【STORY_BANK】按问题类型匹配标签选用，不要每次都用同一个: ") +
                    ProfileBounds.GraphemeCount(candidate) + 120 <= Remaining())
                {
                    block = candidate;
                }
                else { storiesDropped++; }
            }
            if (block.Length > 0)
            {
                persona = persona + " 【STORY_BANK】按问题类型匹配标签选用，不要每次都用同一个: " + block;
            }
        }

        int prepDropped = 0;
        var prepared = profile.PreparedMerged;
        if (prepared.Count > 0)
        {
            string block = "";
            foreach (var p in prepared)
            {
                string cell = "· " + p.Topic + ": " + p.Answer;
                string candidate = block.Length == 0 ? cell : $"{block} ‖ {cell}";
                // Same rule as the story bank, with a margin of 60.
                if (ProfileBounds.GraphemeCount(" 【PREPARED_ANSWERS】敏感/背景类问题一律引用这里的说法，不要现场生成: ") +
                    ProfileBounds.GraphemeCount(candidate) + 60 <= Remaining())
                {
                    block = candidate;
                }
                else { prepDropped++; }
            }
            if (block.Length > 0)
            {
                persona = persona + " 【PREPARED_ANSWERS】敏感/背景类问题一律引用这里的说法，不要现场生成: " + block;
            }
        }

        var missing = MissingTags(stories);
        // The gap note is added only when at least 80 graphemes of the budget remain.
        if (missing.Count > 0 && ProfileBounds.GraphemeCount(persona) + 80 <= ProfileBounds.MaxBackgroundCharacters)
        {
            persona = persona + " 【故事缺口】以下类别没有现成故事: " +
                string.Join("、", missing) +
                "。被问到这几类时不要硬套其它故事，据实简短作答并转向有素材的角度。";
        }

        // This notice is appended without a budget check, so the result can exceed 15000;
        // DossierBody clips it.
        if (storiesDropped > 0 || prepDropped > 0)
        {
            persona = persona +
                $" 【注意】篇幅上限导致 {storiesDropped} 个故事、{prepDropped} 条预设未纳入。";
        }

        return persona;
    }

    /// <summary>The 【背景】dossier body: the composed persona clipped to the
    /// 15000-grapheme budget, followed by the goals and answer-bias extras. When
    /// body and extras overflow the budget, the body is cut from the end and a
    /// notice states how much was cut. Composed fresh on every read, never cached
    /// beside the profile.</summary>
    public static string DossierBody(AnalystProfile bounded)
    {
        string composed = ComposedPersona(bounded);
        if (ProfileBounds.GraphemeCount(composed) > ProfileBounds.MaxBackgroundCharacters)
        {
            composed = ProfileBounds.GraphemePrefix(composed, ProfileBounds.MaxBackgroundCharacters);
        }
        // Trim runs after the clip, so a cut landing next to a space leaves none at the ends.
        string body = composed.Trim();
        var extras = new List<string>();
        var goalsClean = bounded.GoalsMerged.Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
        if (goalsClean.Count > 0)
        {
            // Blank goals are dropped before numbering, so the numbers have no gaps.
            extras.Add(" 【本场要点（来自对 JD 的分析）】" +
                string.Join(" ", goalsClean.Select((g, i) => $"{i + 1}. {g}")));
        }
        string Notice(int cut) => $" 【注意】背景正文因篇幅上限截去末尾 {cut} 字。";
        string answerBias = bounded.AnswerBiasMerged.Trim();
        if (answerBias.Length > 0)
        {
            extras.Add(" 【作答倾向（来自对 JD 的分析）】" + answerBias);
        }
        string tail = string.Concat(extras);

        if (tail.Length == 0)
        {
            return body;
        }
        if (ProfileBounds.GraphemeCount(body) + ProfileBounds.GraphemeCount(tail) <= ProfileBounds.MaxBackgroundCharacters)
        {
            return body + tail;
        }
        // The cut also makes room for the notice itself. Example: body 14900 and tail 300 give
        // overflow 200. The 25-grapheme notice raises it to 225, and 14675 + 25 + 300 = 15000.
        // The notice is measured with the number it will carry, which can have one digit more.
        int overflow = ProfileBounds.GraphemeCount(body) + ProfileBounds.GraphemeCount(tail) - ProfileBounds.MaxBackgroundCharacters;
        overflow += ProfileBounds.GraphemeCount(Notice(overflow + ProfileBounds.GraphemeCount(Notice(overflow))));
        // When the tail alone exceeds the budget, the whole body is cut and the tail is kept in
        // full.
        overflow = Math.Min(overflow, ProfileBounds.GraphemeCount(body));
        return ProfileBounds.GraphemePrefix(body, ProfileBounds.GraphemeCount(body) - overflow) + Notice(overflow) + tail;
    }

    /// <summary>The tag categories an interview prep pack is expected to carry
    /// stories for.</summary>
    public static readonly string[] ExpectedTags =
    {
        "deadline压力",
        "跨部门协作",
        "技术难题",
        "领导力",
        "失败与学习",
        "处理冲突",
        "说服他人",
    };
}

/// <summary>An import/parse boundary rejection, carrying its kind.</summary>
public sealed class ProfileImportException : Exception
{
    public ProfileImportException(ProfileImportErrorKind kind, string message) : base(message)
    {
        // Kind carries the rejection category alongside the human-readable message.
        Kind = kind;
    }

    public ProfileImportErrorKind Kind { get; }
}
