/*
 * Reads the analyst request shape from a JSON file embedded in the assembly and exposes it as one
 * lazily built shared instance. RawJson finds the embedded resource and returns its UTF-8 text.
 * The lazy initializer deserializes that text into this class and its nested block classes.
 * Callers read the system prompt, output schema, injection sentence, user-turn placeholder and
 * token limit from Shared.
 */
using System.Reflection;
using System.Text;
using System.Text.Json.Serialization;

namespace Obvitia.Cards;

/// <summary>
/// 读 <c>resources/analyst-request-shape.json</c> 里的请求形状。
/// 改请求形状 = 改这一个 JSON；本文件只负责读。
/// </summary>
public sealed class AnalystRequestShape
{
    public static AnalystRequestShape Shared => Lazy.Value;

    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs the factory at most once and caches an
    /// exception the same way, so a resource that fails to parse fails again on every access to
    /// Shared.
    /// </summary>
    private static readonly Lazy<AnalystRequestShape> Lazy = new(() =>
        System.Text.Json.JsonSerializer.Deserialize<AnalystRequestShape>(RawJson())
        ?? throw new InvalidOperationException("analyst-request-shape.json 解不出来"));

    public static string RawJson()
    {
        var asm = Assembly.GetExecutingAssembly();
        // Single throws when no resource name, or more than one, ends with the file name. The
        // suffix match with ordinal comparison ignores whatever namespace prefix the build gives
        // the resource.
        var name = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("analyst-request-shape.json", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    [JsonPropertyName("systemPrompt")] public string SystemPrompt { get; set; } = "";

    /// <summary>
    /// Kept as a raw JsonElement so that its exact text can be appended to the system prompt
    /// through GetRawText.
    /// </summary>
    [JsonPropertyName("outputSchema")] public System.Text.Json.JsonElement OutputSchema { get; set; }

    [JsonPropertyName("schemaInjection")] public InjectionBlock SchemaInjection { get; set; } = new();
    [JsonPropertyName("userTurn")] public UserTurnBlock UserTurn { get; set; } = new();
    /// <summary>
    /// Stays 0 if the JSON omits the key. The value is sent as the request's token limit and quoted
    /// in the truncation error.
    /// </summary>
    [JsonPropertyName("maxTokens")] public int MaxTokens { get; set; }

    public sealed class InjectionBlock
    {
        [JsonPropertyName("sentence")] public string Sentence { get; set; } = "";
    }

    public sealed class UserTurnBlock
    {
        /// <summary>正文为空时代替原文塞进围栏的标记。</summary>
        [JsonPropertyName("missingPlaceholder")] public string MissingPlaceholder { get; set; } = "";
        [JsonPropertyName("samples")] public List<Sample> Samples { get; set; } = new();
    }

    public sealed class Sample
    {
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("cv")] public string Cv { get; set; } = "";
        [JsonPropertyName("jd")] public string Jd { get; set; } = "";
        [JsonPropertyName("memory")] public string Memory { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
    }
}
