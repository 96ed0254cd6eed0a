/*
 * Classifies a text as zh or en from its own letters. Detect counts Han code points against all
 * other letters and compares the Han share with the shared corpus threshold. TranslationTarget
 * asks for a translation only when that result differs from the language taken from the UI.
 */
using System.Globalization;

namespace Obvitia.Session.Archive;

/// <summary>
/// 正文属于哪种语言（翻译开关的判断依据，跨平台）。
///
/// 为什么不能只看 UI 界面语言：会后再开会议时界面语言可能实时切走了（“不应迁就当前界面语言”）。
/// </summary>
public static class MeetingSummaryTextLanguage
{
    /// <summary>正文是 zh / en；没有任何字母时返回 null。</summary>
    public static string? Detect(string text)
    {
        var han = 0;
        var latin = 0;
        for (var i = 0; i < text.Length;)
        {
            var code = char.ConvertToUtf32(text, i);
            if (IsHan(code))
            {
                han++;
            }
            else if (CharUnicodeInfo.GetUnicodeCategory(code) <= UnicodeCategory.OtherLetter)
            {
                // Only letters reach this branch, because the categories up to OtherLetter are the
                // five letter categories, so kana, Cyrillic and accented letters count here too.
                latin++;
            }
            i += char.IsSurrogatePair(text, i) ? 2 : 1;
        }

        var letters = han + latin;
        return letters == 0 ? null : (double)han / letters >= MeetingSummaryTranslationCorpus.Shared.HanRatioThreshold ? "zh" : "en";
    }

    /// <summary>要把正文翻成哪种语言 —— 正文已经就是那种语言则 <c>null</c>。</summary>
    public static string? TranslationTarget(string text, string uiLanguage)
    {
        // Any UI language that does not start with en, such as ja, maps to zh.
        var target = uiLanguage.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "zh";
        var detected = Detect(text);
        return detected != null && detected != target ? target : null;
    }

    private static bool IsHan(int cp) =>
        cp is >= 0x4E00 and <= 0x9FFF or >= 0x3400 and <= 0x4DBF;
}
