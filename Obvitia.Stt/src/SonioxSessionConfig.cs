/*
 * Builds the JSON configuration message that opens a speech-to-text session. It combines fixed
 * model and audio settings with the caller's key and flags, plus an optional translation block.
 * SonioxTranslationMode is a small record hierarchy, and ToWireJson pattern-matches on it to
 * choose that block.
 */
using System;
using System.Text.Json.Nodes;

namespace Obvitia.Stt;

// 翻译模式。
public abstract record SonioxTranslationMode
{
    public sealed record None : SonioxTranslationMode;
    public sealed record OneWay(string TargetLanguage) : SonioxTranslationMode;
    public sealed record TwoWay(string LanguageA, string LanguageB) : SonioxTranslationMode;
}

// 会话配置。
public sealed record SonioxSessionConfig(
    string ApiKey,
    SonioxTranslationMode Mode,
    bool EnableEndpointDetection = true,
    bool EnableSpeakerDiarization = false)
{
    /// <summary>
    /// Fixed for every session. ToWireJson always writes these, so a caller cannot change the model
    /// or audio layout through the record.
    /// </summary>
    public const string Model = "stt-rt-v5";
    public const string AudioFormat = "s16le";
    public const int SampleRate = 16000;
    public const int NumChannels = 1;

    public string ToWireJson()
    {
        var root = new JsonObject
        {
            ["api_key"] = ApiKey,
            ["model"] = Model,
            ["audio_format"] = AudioFormat,
            ["sample_rate"] = SampleRate,
            ["num_channels"] = NumChannels,
            ["enable_endpoint_detection"] = EnableEndpointDetection,
        };

        // None adds no translation key at all. The default branch throws for any other subclass,
        // because the abstract record is not sealed against further derivations.
        switch (Mode)
        {
            case SonioxTranslationMode.None:
                break;
            case SonioxTranslationMode.OneWay oneWay:
                root["translation"] = new JsonObject
                {
                    ["type"] = "one_way",
                    ["target_language"] = oneWay.TargetLanguage,
                };
                break;
            case SonioxTranslationMode.TwoWay twoWay:
                root["translation"] = new JsonObject
                {
                    ["type"] = "two_way",
                    ["language_a"] = twoWay.LanguageA,
                    ["language_b"] = twoWay.LanguageB,
                };
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(Mode), Mode, "未知的翻译模式");
        }

        // Turning on diarization also turns on language identification. When it is false, neither
        // key is written, rather than being written as false.
        if (EnableSpeakerDiarization)
        {
            root["enable_speaker_diarization"] = true;
            root["enable_language_identification"] = true;
        }

        // Returns compact JSON. For example, OneWay("fr") adds
        // "translation":{"type":"one_way","target_language":"fr"} after the base fields.
        return root.ToJsonString();
    }
}
