/*
 * Maps each JSON event message from the speech-to-text WebSocket onto records: a message carries a
 * list of tokens, audio-processing counters and optional error fields. Parse deserializes with
 * exact-case property names and skips unknown JSON members. It throws JsonException when the
 * payload deserializes to null, for example the literal null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Stt;

/// <summary>
/// Fields the JSON may omit are nullable; a missing confidence or is_final falls back to 0 or
/// false.
/// </summary>
public sealed record SonioxToken
{
    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    [JsonPropertyName("start_ms")]
    public int? StartMs { get; init; }

    [JsonPropertyName("end_ms")]
    public int? EndMs { get; init; }

    [JsonPropertyName("confidence")]
    public double Confidence { get; init; }

    [JsonPropertyName("is_final")]
    public bool IsFinal { get; init; }

    [JsonPropertyName("language")]
    public string? Language { get; init; }

    [JsonPropertyName("speaker")]
    public string? Speaker { get; init; }

    [JsonPropertyName("translation_status")]
    public string? TranslationStatus { get; init; }

    [JsonPropertyName("source_language")]
    public string? SourceLanguage { get; init; }
}

/// <summary>每次 STT-WS 事件消息。</summary>
public sealed record SonioxMessage
{
    [JsonPropertyName("tokens")]
    public List<SonioxToken> Tokens { get; init; } = new();

    [JsonPropertyName("final_audio_proc_ms")]
    public int? FinalAudioProcMs { get; init; }

    [JsonPropertyName("total_audio_proc_ms")]
    public int? TotalAudioProcMs { get; init; }

    // 错误场景
    [JsonPropertyName("error_code")]
    public int? ErrorCode { get; init; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; init; }

    private static readonly JsonSerializerOptions Opts = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>
    /// Malformed JSON also raises JsonException from the serializer, so callers need catch only one
    /// exception type.
    /// </summary>
    public static SonioxMessage Parse(string json) =>
        JsonSerializer.Deserialize<SonioxMessage>(json, Opts)
        ?? throw new JsonException("Soniox 消息解析成 null");
}
