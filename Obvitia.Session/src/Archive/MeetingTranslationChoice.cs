using Obvitia.Stt;

namespace Obvitia.Session.Archive;

/// <summary>
/// 会议翻译的纯函数 —— 决定翻译走哪对语言、开不开 translate 请求，以及提示卡用的语言对。
/// </summary>
public static class MeetingTranslationChoice
{
    /// <summary>
    /// 会议的源语言：有保存值就用它，否则用 [app].language。
    ///
    /// 只收 Soniox 实际接受的语言 —— 存储里若存着不认的值，照常落回界面语言。
    /// </summary>
    public static string LanguageOrAppLanguage(string? stored, string appLanguageWire)
    {
        // An unsupported stored value is treated the same as no stored value.
        if (string.IsNullOrWhiteSpace(stored) || !SonioxLanguage.IsSupported(stored))
        {
            return appLanguageWire;
        }
        return stored;
    }

    /// <summary>会议翻译的语言对 —— 未开或不该提供翻译时为 <c>null</c>。</summary>
    public static (string Source, string Target)? Pair(bool enabled, string source, string target) =>
        !enabled || !TranslationToggleVisibility.ShouldOffer(source, target) ? null : (source, target);

    /// <summary>开关旁那个只读箭头标签（"日语 → 简体中文"）。</summary>
    public static string PairText(string sourceName, string targetName) =>
        $"{sourceName} → {targetName}";

    /// <summary>
    /// Soniox WebSocket 收到的翻译模式 —— 两种语言都得是官方支持，否则不能发 translate 请求。
    /// </summary>
    public static SonioxTranslationMode Mode(bool enabled, string source, string target) =>
        Pair(enabled, source, target) is not null
        && SonioxLanguage.IsSupported(source)
        && SonioxLanguage.IsSupported(target)
            ? new SonioxTranslationMode.TwoWay(target, source)
            : new SonioxTranslationMode.None();

    /// <summary>
    /// 提示卡的 (target, source)。
    ///
    /// 关 → (appLanguage, appLanguage)；
    /// 开 → (targetLanguage, sourceLanguage)。
    /// </summary>
    public static (string Target, string Source) PromptCardPair(
        bool enabled, string source, string target, string appLanguageWire) =>
        enabled ? (target, source) : (appLanguageWire, appLanguageWire);
}
