/*
 * Reads the embedded prompt JSON and deserializes it once into this type, exposed through Shared.
 * The lazy initializer calls RawJson on the first access of Shared. Keys missing from the JSON
 * keep the property initializers: empty bilingual objects and list, a default JsonElement, and
 * zero for the numbers.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Session.Archive;

/// <summary>
/// 会议纪要翻译的提示词语料，从内嵌资源 <c>meeting-summary-translation-prompt.json</c> 读出。
/// </summary>
public sealed class MeetingSummaryTranslationCorpus
{
    [JsonPropertyName("systemPrompt")]
    public MeetingSummaryPromptCorpus.Bilingual SystemPrompt { get; set; } = new();

    [JsonPropertyName("targetLanguageNames")]
    public MeetingSummaryPromptCorpus.Bilingual TargetLanguageNames { get; set; } = new();

    [JsonPropertyName("detectCases")]
    public List<DetectCase> DetectCases { get; set; } = [];

    [JsonPropertyName("outputSchema")]
    public JsonElement OutputSchema { get; set; }

    [JsonPropertyName("maxTokens")]
    public int MaxTokens { get; set; }

    [JsonPropertyName("hanRatioThreshold")]
    public double HanRatioThreshold { get; set; }

    /// <summary>
    /// Lazy&lt;T&gt; in its default mode caches an exception thrown by the factory. A resource that
    /// fails to parse therefore throws again on every later access of Shared.
    /// </summary>
    private static readonly Lazy<MeetingSummaryTranslationCorpus> Lazy = new(() =>
        JsonSerializer.Deserialize<MeetingSummaryTranslationCorpus>(RawJson())
        ?? throw new InvalidOperationException("meeting-summary-translation-prompt.json 解不出来"));

    public static MeetingSummaryTranslationCorpus Shared => Lazy.Value;

    /// <summary>内嵌资源的原文。</summary>
    public static string RawJson()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Single throws when no resource name, or more than one, ends with this file name, rather
        // than picking one of them.
        var resource = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("meeting-summary-translation-prompt.json", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public sealed class DetectCase
    {
        [JsonPropertyName("text")]
        public string Text { get; set; } = "";

        [JsonPropertyName("expected")]
        public string? Expected { get; set; }
    }
}
