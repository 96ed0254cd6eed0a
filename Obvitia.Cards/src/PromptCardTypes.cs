using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Cards;

/// <summary>
/// Missing members keep these empty defaults rather than null.
/// </summary>
public sealed record KeySentence
{
    [JsonPropertyName("lang")] public string Lang { get; init; } = "";
    [JsonPropertyName("text")] public string Text { get; init; } = "";
    [JsonPropertyName("gloss")] public string Gloss { get; init; } = "";
}

public sealed record PromptCard
{
    [JsonPropertyName("schema_version")] public string SchemaVersion { get; init; } = "";
    [JsonPropertyName("points")] public List<string> Points { get; init; } = new();
    [JsonPropertyName("key_sentences")] public List<KeySentence> KeySentences { get; init; } = new();
    /// <summary>
    /// A card without this member reads as false.
    /// </summary>
    [JsonPropertyName("continues_previous_question")] public bool ContinuesPreviousQuestion { get; init; }
}

public sealed class PromptCardParseException : Exception
{
    public PromptCardParseException(string message) : base(message) { }
}

public static class PromptCardParser
{
    // The wire contract is additive-only — unknown members are skipped silently
    // rather than failing the parse.
    private static readonly JsonSerializerOptions Opts = new() { UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip };

    /// <summary>Parse an OpenAI-compatible /chat/completions response body
    /// (choices[0].message.content is a JSON object carried as a string, so it
    /// needs a second parse). Throws a descriptive error on: upstream error shape,
    /// missing choices, empty content, non-JSON content, and a card whose shape
    /// does not fit the schema.</summary>
    public static PromptCard ParseChatCompletion(string responseJson)
    {
        // This parse throws JsonException, not PromptCardParseException, when the whole body is
        // not JSON. The using disposes the document, and cardContent below is a string that
        // outlives it.
        using var doc = JsonDocument.Parse(responseJson);
        var root = doc.RootElement;
        if (root.TryGetProperty("error", out var error))
        {
            throw new PromptCardParseException($"上游报错：{error.GetRawText()}");
        }

        // choices must be an array, or GetArrayLength throws.
        if (!root.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
        {
            throw new PromptCardParseException("响应里没有 choices");
        }

        // Missing message or content throws KeyNotFoundException. A JSON null content comes back
        // as null and is caught by the blank check.
        var cardContent = choices[0].GetProperty("message").GetProperty("content").GetString();
        if (string.IsNullOrWhiteSpace(cardContent))
        {
            throw new PromptCardParseException("content 为空 —— DeepSeek 开着 reasoning 时会把 max_tokens 吃光并返回空 content（实测）；检查请求里 reasoning_effort=none 有没有带上");
        }

        PromptCard? card;
        try
        {
            // The content literal null deserializes to null, which is handled below.
            card = JsonSerializer.Deserialize<PromptCard>(cardContent, Opts);
        }
        catch (JsonException ex)
        {
            throw new PromptCardParseException($"content 不是合法 JSON：{ex.Message}");
        }

        if (card is null)
        {
            throw new PromptCardParseException("卡片解析成 null");
        }

        if (card.Points.Count == 0)
        {
            throw new PromptCardParseException("points 为空 —— 形状不合 schema");
        }

        // Every key sentence needs non-blank text; lang and gloss may be empty.
        if (card.KeySentences.Count == 0 || card.KeySentences.Any(k => string.IsNullOrWhiteSpace(k.Text)))
        {
            throw new PromptCardParseException("key_sentences 缺失或有空 text —— 形状不合 schema");
        }

        return card;
    }

}
