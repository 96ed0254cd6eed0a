namespace Obvitia.Stt;

/// <summary>
/// The languages the provider transcribes and translates, so pickers cannot offer one it would
/// reject. Codes are ISO 639-1, as the session config sends them.
/// </summary>
public sealed record SonioxLanguage(string Code, string ZhName, string EnName)
{
    public static readonly IReadOnlyList<SonioxLanguage> All =
    [
        new("en", "英语", "English"),
        new("zh", "简体中文", "Chinese"),
        new("ja", "日语", "Japanese"),
        new("ko", "韩语", "Korean"),
        new("es", "西班牙语", "Spanish"),
        new("fr", "法语", "French"),
        new("de", "德语", "German"),
        new("it", "意大利语", "Italian"),
        new("pt", "葡萄牙语", "Portuguese"),
        new("ru", "俄语", "Russian"),
        new("ar", "阿拉伯语", "Arabic"),
        new("hi", "印地语", "Hindi"),
        new("id", "印度尼西亚语", "Indonesian"),
        new("ms", "马来语", "Malay"),
        new("vi", "越南语", "Vietnamese"),
        new("th", "泰语", "Thai"),
        new("tr", "土耳其语", "Turkish"),
        new("nl", "荷兰语", "Dutch"),
        new("pl", "波兰语", "Polish"),
        new("uk", "乌克兰语", "Ukrainian"),
    ];

    public static bool IsSupported(string? code) => All.Any(l => l.Code == code);

    /// <summary>The name in the interface language ("zh" or anything else for English); an unknown code comes back as it is.</summary>
    public static string DisplayName(string code, string uiLanguage) =>
        All.FirstOrDefault(l => l.Code == code) is { } l ? (uiLanguage == "zh" ? l.ZhName : l.EnName) : code;
}
