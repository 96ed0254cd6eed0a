/*
 * Defines four personality style kinds and a flags enum of style dimensions. PersonalityStyle maps
 * each kind to a one-letter slot code, a settings title and explanation, a main tone directive, a
 * secondary clause and a peer directive, plus the dimensions each directive covers. Parse reads a
 * one- or two-letter slot string into a primary kind and an optional secondary kind. DirectiveFor
 * and PeerDirectiveFor turn that result into injected prompt text and return an empty string for
 * an invalid slot. Each switch over a kind falls back to the Conscientiousness output for values
 * outside the four named members.
 */
namespace Obvitia.Cards;

/// <summary>
/// 性格类型共享词汇（话术改造开关 · 性格类型）。
/// 这是一组<b>文本生成时的语气指令</b>——它告诉提示卡的 AI 把话说成什么样。
/// </summary>
public enum PersonalityStyleKind
{
    /// <summary>
    /// The members take implicit values 0 to 3 in this order. Slot strings store the letters from
    /// Letter, not these numbers.
    /// </summary>
    Dominance,
    Influence,
    Steadiness,
    Conscientiousness,
}

/// <summary>语气指令覆盖的子维度（可组合）。</summary>
[Flags]
public enum StyleDimension
{
    /// <summary>
    /// Each dimension is a single bit, so combinations add up. For example, Dominance's directive
    /// covers Detail|Order|Tone = 1+2+4 = 7.
    /// </summary>
    None = 0,
    /// <summary>更详细·更简短</summary>
    Detail = 1 << 0,
    /// <summary>先结论后展开·细节优先</summary>
    Order = 1 << 1,
    /// <summary>语气更亲和</summary>
    Tone = 1 << 2,
    /// <summary>更严谨</summary>
    Rigor = 1 << 3,
}

/// <summary>性格类型的注入提示词常量 / slot 编解码工具类。</summary>
public static class PersonalityStyle
{
    /// <summary>四种类型（稳定顺序）。</summary>
    public static readonly PersonalityStyleKind[] All =
    {
        PersonalityStyleKind.Dominance,
        PersonalityStyleKind.Influence,
        PersonalityStyleKind.Steadiness,
        PersonalityStyleKind.Conscientiousness,
    };

    /// <summary>稳定 slot 编码（不改名、不复用）。</summary>
    public static string Letter(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance => "D",
        PersonalityStyleKind.Influence => "I",
        PersonalityStyleKind.Steadiness => "S",
        PersonalityStyleKind.Conscientiousness => "C",
        _ => "C",
    };

    /// <summary>
    /// The match is exact and case-sensitive, so lowercase or multi-character input returns null.
    /// Parse uppercases the slot before calling this.
    /// </summary>
    public static PersonalityStyleKind? FromLetter(string letter)
        => letter switch
        {
            "D" => PersonalityStyleKind.Dominance,
            "I" => PersonalityStyleKind.Influence,
            "S" => PersonalityStyleKind.Steadiness,
            "C" => PersonalityStyleKind.Conscientiousness,
            _ => null,
        };

    /// <summary>设置面板主标题（简洁中文）。</summary>
    public static string Title(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance => "D · 直接果断",
        PersonalityStyleKind.Influence => "I · 热情外向",
        PersonalityStyleKind.Steadiness => "S · 平稳耐心",
        PersonalityStyleKind.Conscientiousness => "C · 严谨细致",
        _ => "C · 严谨细致",
    };

    /// <summary>设置面板副文——告诉用户这会影响什么，不堆缩写。</summary>
    public static string Explanation(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance => "提示卡会先给结论和数字，句子更短，少铺垫。",
        PersonalityStyleKind.Influence => "提示卡会多给例子和故事线，语气更口语。",
        PersonalityStyleKind.Steadiness => "提示卡会把步骤和背景说全，不催你下结论。",
        PersonalityStyleKind.Conscientiousness => "提示卡会给依据、口径和边界条件，少用笼统说法。",
        _ => "提示卡会给依据、口径和边界条件，少用笼统说法。",
    };

    /// <summary>注入的语气指令段。</summary>
    public static string Directive(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance =>
            "回答风格：先给结论和关键数字，再给理由；每条建议压到一句话，去掉铺垫和寒暄。",
        PersonalityStyleKind.Influence =>
            "回答风格：多用具体例子和场景开头，语气口语化、有温度；避免罗列式的干条目。",
        PersonalityStyleKind.Steadiness =>
            "回答风格：把背景和步骤交代清楚，按顺序展开；不要催促下结论，也不要用强推销的措辞。",
        PersonalityStyleKind.Conscientiousness =>
            "回答风格：给出依据、口径与边界条件，数字要标明来源或范围；避免「大概」「差不多」这类笼统说法。",
        _ => "回答风格：给出依据、口径与边界条件，数字要标明来源或范围；避免「大概」「差不多」这类笼统说法。",
    };

    /// <summary>语气指令段覆盖的子维度。</summary>
    public static StyleDimension DirectiveDimensions(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance => StyleDimension.Detail | StyleDimension.Order | StyleDimension.Tone,
        PersonalityStyleKind.Influence => StyleDimension.Tone,
        PersonalityStyleKind.Steadiness => StyleDimension.Detail | StyleDimension.Tone,
        PersonalityStyleKind.Conscientiousness => StyleDimension.Rigor,
        _ => StyleDimension.Rigor,
    };

    /// <summary>附子句：在主语气段之后补上第二种类型的语气——只是注入提示词。</summary>
    public static string SecondaryClause(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance => "在此基础上，把最重要的那句放到最前面。",
        PersonalityStyleKind.Influence => "在此基础上，语气再放松一点，例子要具体。",
        PersonalityStyleKind.Steadiness => "在此基础上，语气放平，不要催对方做决定。",
        PersonalityStyleKind.Conscientiousness => "在此基础上，关键数字和口径要给准，别用笼统说法。",
        _ => "在此基础上，关键数字和口径要给准，别用笼统说法。",
    };

    /// <summary>附子句覆盖的子维度。</summary>
    public static StyleDimension SecondaryClauseDimensions(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance => StyleDimension.Order,
        PersonalityStyleKind.Influence => StyleDimension.Tone,
        PersonalityStyleKind.Steadiness => StyleDimension.Tone,
        PersonalityStyleKind.Conscientiousness => StyleDimension.Rigor,
        _ => StyleDimension.Rigor,
    };

    /// <summary>
    /// 对方的性格类型：写「与对方沟通时」该怎么说，不写「你是谁」。
    /// </summary>
    public static string PeerDirective(PersonalityStyleKind k) => k switch
    {
        PersonalityStyleKind.Dominance =>
            "对方偏直接果断：先给结论与代价/收益，别铺垫；他要的是能立刻决定的信息。",
        PersonalityStyleKind.Influence =>
            "对方偏热情外向：先建立共鸣、给一个具体场景，再谈细节；别一上来就罗列条款。",
        PersonalityStyleKind.Steadiness =>
            "对方偏平稳耐心：先说清背景与风险，给他时间；避免催促和二选一式的逼单。",
        PersonalityStyleKind.Conscientiousness =>
            "对方偏严谨细致：准备好数据、口径与出处，主动说边界条件；别用「大概」这类含糊说法。",
        _ => "对方偏严谨细致：准备好数据、口径与出处，主动说边界条件；别用「大概」这类含糊说法。",
    };

    /// <summary>
    /// 解析 slot 编码：`D` / `DI`。第一个字母是主类型；第二个字母若与第一个不同，作为附子句类型。
    /// 非法 slot（空、未知字母、超过两个字母）→ null。
    /// </summary>
    public static (PersonalityStyleKind, PersonalityStyleKind?)? Parse(string? raw)
    {
        // Null is treated as empty, and the slot is trimmed and uppercased, so " di " reads as
        // "DI".
        var s = (raw ?? string.Empty).Trim().ToUpperInvariant();
        // Slot length must be 1 or 2. An empty or whitespace-only slot, or three or more letters,
        // returns null.
        if (s.Length is < 1 or > 2) return null;
        var primary = FromLetter(s[..1]);
        if (primary == null) return null;
        if (s.Length == 1) return (primary.Value, null);
        // An invalid second letter rejects the whole slot. For example, "DX" gives null rather
        // than Dominance alone.
        var secondary = FromLetter(s[1..2]);
        if (secondary == null) return null;
        // A repeated letter such as "DD" collapses to the primary alone, so a secondary clause
        // never restates the primary kind.
        return (primary.Value, secondary == primary ? null : secondary);
    }

    /// <summary>主语气段加上附子句；slot 不合法时返回空串。</summary>
    public static string DirectiveFor(string? raw)
    {
        var parsed = Parse(raw);
        if (parsed == null) return string.Empty;
        var text = Directive(parsed.Value.Item1);
        // Without a secondary kind only the main directive is returned. Otherwise the clause is
        // appended with no separator. For example, "DI" gives the Dominance directive followed by
        // the Influence clause.
        if (parsed.Value.Item2 is not {} sec) return text;
        return text + SecondaryClause(sec);
    }

    /// <summary>对方的沟通提示；slot 不合法时返回空串。</summary>
    public static string PeerDirectiveFor(string? raw)
    {
        var parsed = Parse(raw);
        // Only the primary kind is used, so "DI" and "D" give the same peer text.
        return parsed == null ? string.Empty : PeerDirective(parsed.Value.Item1);
    }
}
