/*
 * Maps each SummaryFormat to its wire name, used in logs, request bodies and stored preferences,
 * and to its copy-menu text key. FromWire parses a stored wire name back by searching DisplayOrder
 * for an exact, case-sensitive match. SummaryPreferences builds on that: Format falls back to
 * Short when the stored value is null or unknown. Language accepts only en or zh and otherwise
 * follows the current app language. A value with no case in either switch throws
 * ArgumentOutOfRangeException.
 */
using Obvitia.Session.Localization;

namespace Obvitia.Session.Archive;

/// <summary>纪要格式的线上值与文案键。</summary>
public static class SummaryFormatExtensions
{
    /// <summary>没存过当前格式键时用它。</summary>
    public const SummaryFormat Default = SummaryFormat.Short;

    /// <summary>进日志 / 过请求体的线上值。</summary>
    public static string Wire(this SummaryFormat f) =>
        f switch
        {
            SummaryFormat.Email => "email",
            SummaryFormat.Short => "short",
            SummaryFormat.Detailed => "detailed",
            SummaryFormat.Checklist => "checklist",
            SummaryFormat.Map => "map",
            _ => throw new ArgumentOutOfRangeException(nameof(f), f, "SummaryFormat 少了线上值 —— 加成员时这里要一起加"),
        };

    /// <summary>复制菜单那条动作的文案键。</summary>
    public static string CopyKey(this SummaryFormat f) =>
        f switch
        {
            SummaryFormat.Email => "summaryFormatEmail",
            SummaryFormat.Short => "summaryFormatShort",
            SummaryFormat.Detailed => "summaryFormatDetailed",
            SummaryFormat.Checklist => "summaryFormatChecklist",
            SummaryFormat.Map => "summaryFormatMap",
            _ => throw new ArgumentOutOfRangeException(nameof(f), f, "SummaryFormat 少了文案键 —— 加成员时这里要一起加"),
        };

    /// <summary>存储值是旧版留下的乱值时返回 <c>null</c>，由调用方落回默认。</summary>
    public static SummaryFormat? FromWire(string s) => DisplayOrder.Cast<SummaryFormat?>().FirstOrDefault(f => f!.Value.Wire() == s);

    /// <summary>
    /// FromWire searches only this list, so a format left out of it can never be read back from
    /// storage. A stored map resolves to Map, while Map or null resolves to nothing.
    /// </summary>
    public static readonly IReadOnlyList<SummaryFormat> DisplayOrder =
    [
        SummaryFormat.Email,
        SummaryFormat.Short,
        SummaryFormat.Detailed,
        SummaryFormat.Checklist,
        SummaryFormat.Map,
    ];
}

/// <summary>纪要相关的偏好键。</summary>
public static class SummaryPreferences
{
    /// <summary>格式偏好的键 —— 值是线上名（见 <see cref="SummaryFormatExtensions.Wire"/>）。</summary>
    public const string FormatKey = "obvitia.summary.format.v1";

    /// <summary>纪要固定语言的键 —— 写线上值 <c>en</c>/<c>zh</c>，不写枚举整数。</summary>
    public const string LanguageKey = "obvitia.summary.language.v1";

    /// <summary>没存过或存的是旧版乱值 → 默认。</summary>
    public static SummaryFormat Format(string? stored) =>
        SummaryFormatExtensions.FromWire(stored!) ?? SummaryFormatExtensions.Default;

    /// <summary>没存过或存的是乱值 → 随当前界面语言。</summary>
    public static AppLanguage Language(string? stored, AppLanguage appLanguage) =>
        stored switch
        {
            "en" => AppLanguage.En,
            "zh" => AppLanguage.Zh,
            _ => appLanguage,
        };
}
