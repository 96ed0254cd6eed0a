/*
 * Loads the meeting summary prompt settings once from an embedded JSON resource and shares them:
 * the title request's system prompts per interface language, its limits and output schema, and the
 * display names of output languages.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Session.Archive;

/// <summary>
/// 会议纪要的提示词语料，从内嵌资源 <c>meeting-summary-prompt.json</c> 读出。
/// </summary>
public sealed class MeetingSummaryPromptCorpus
{
    /// <summary>A text per language code; an unknown code throws <see cref="KeyNotFoundException"/>.</summary>
    public sealed class Bilingual : Dictionary<string, string>;

    public sealed class TitleSection
    {
        [JsonPropertyName("systemPrompt")] public Bilingual SystemPrompt { get; set; } = new();
        [JsonPropertyName("outputSchema")] public JsonElement OutputSchema { get; set; }
        [JsonPropertyName("maxTokens")] public int MaxTokens { get; set; }
        [JsonPropertyName("transcriptCharacterLimit")] public int TranscriptCharacterLimit { get; set; }
        [JsonPropertyName("maxTitleCharacters")] public int MaxTitleCharacters { get; set; }
    }

    [JsonPropertyName("title")] public TitleSection Title { get; set; } = new();
    /// <summary>
    /// Maps a language code to the name put into the prompt; TitleSystemPrompt uses the code itself
    /// when it has no entry.
    /// </summary>
    [JsonPropertyName("languageNames")] public Bilingual LanguageNames { get; set; } = new();

    private static readonly Lazy<MeetingSummaryPromptCorpus> Lazy = new(() =>
    {
        var asm = Assembly.GetExecutingAssembly();
        // Single throws when no resource name, or more than one, ends with this suffix, so the
        // failure shows on first use of Shared.
        var name = asm.GetManifestResourceNames().Single(n => n.EndsWith("meeting-summary-prompt.json", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(name)!;
        return JsonSerializer.Deserialize<MeetingSummaryPromptCorpus>(stream)
            ?? throw new InvalidOperationException("meeting-summary-prompt.json 解不出来");
    });

    public static MeetingSummaryPromptCorpus Shared => Lazy.Value;
}
