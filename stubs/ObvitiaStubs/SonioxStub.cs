// Plain stand-in for Soniox's real-time WebSocket (no served package recognizes speech). It takes
// the config text frame, checks the api_key against the keys RelayStub minted, then reads s16le
// 16 kHz mono audio and reports what it hears: each voiced stretch (by level) gives non-final
// tokens while it lasts and, once it ends, a final token with its timing followed by "<end>".
// The token text names the stretch's length and level, never a fixed sentence. With diarization
// on, each stretch's speaker comes from its pitch: zero crossings of the low-passed voiced audio,
// halved, estimate the pitch, and a stretch below 165 Hz is speaker "1", one above it "2".
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Obvitia.Stubs;

public static class SonioxStub
{
    private const int SampleRate = 16000;
    private const int WindowMs = 20;
    private const double VoicedRms = 0.01;
    /// <summary>Silence that ends a stretch (endpoint detection).</summary>
    private const int EndpointMs = 400;
    /// <summary>How often a stretch in progress is reported as non-final.</summary>
    private const int DraftEveryMs = 200;
    /// <summary>Pitch that parts the lower voice ("1") from the higher one ("2").</summary>
    private const double SplitHz = 165;
    /// <summary>One-pole low-pass at about 500 Hz, so crossings follow the pitch, not the formants.</summary>
    private static readonly double LowPass = 1 - Math.Exp(-2 * Math.PI * 500 / SampleRate);

    public static async Task AcceptAsync(HttpContext ctx, RelayStub relay)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        var first = await ReceiveAsync(ws, buffer);
        var config = first is { Type: WebSocketMessageType.Text } ? JsonNode.Parse(first.Value.Data) : null;
        if (config is null || !relay.IsLiveSttKey(config["api_key"]?.GetValue<string>()))
        {
            await SendAsync(ws, new JsonObject { ["error_code"] = 401, ["error_message"] = "api_key is unknown or expired" });
            await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", default);
            return;
        }
        var stream = new Stream(config);
        while (await ReceiveAsync(ws, buffer) is { } message && message.Type == WebSocketMessageType.Binary)
        {
            if (message.Data.Length == 0)
            {
                foreach (var m in stream.Flush()) await SendAsync(ws, m);
                await SendAsync(ws, new JsonObject { ["tokens"] = new JsonArray(), ["finished"] = true });
                break;
            }
            foreach (var m in stream.Feed(message.Data)) await SendAsync(ws, m);
        }
        if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
    }

    /// <summary>Level tracking for one stream; times are on the audio clock.</summary>
    private sealed class Stream(JsonNode config)
    {
        private readonly bool _diarize = config["enable_speaker_diarization"]?.GetValue<bool>() == true;
        private readonly string? _translateTo = config["translation"]?["target_language"]?.GetValue<string>()
            ?? config["translation"]?["language_b"]?.GetValue<string>();
        private readonly List<byte> _pending = [];
        private long _samples;
        private long? _voiceStartMs;
        private long _lastVoiceMs, _lastDraftMs;
        private double _peak, _filtered;
        private long _crossings, _voicedSamples;

        private long NowMs => _samples * 1000 / SampleRate;

        public IEnumerable<JsonObject> Feed(byte[] pcm)
        {
            _pending.AddRange(pcm);
            const int windowBytes = SampleRate * WindowMs / 1000 * 2;
            while (_pending.Count >= windowBytes)
            {
                double sum = 0, peak = 0;
                var crossings = 0;
                for (var i = 0; i < windowBytes; i += 2)
                {
                    var s = (short)(_pending[i] | _pending[i + 1] << 8) / 32768.0;
                    sum += s * s;
                    peak = Math.Max(peak, Math.Abs(s));
                    var before = _filtered;
                    _filtered += LowPass * (s - _filtered);
                    if (before < 0 != _filtered < 0) crossings++;
                }
                _pending.RemoveRange(0, windowBytes);
                _samples += windowBytes / 2;
                if (Math.Sqrt(sum / (windowBytes / 2)) > VoicedRms)
                {
                    _voiceStartMs ??= NowMs - WindowMs;
                    _lastVoiceMs = NowMs;
                    _peak = Math.Max(_peak, peak);
                    _crossings += crossings;
                    _voicedSamples += windowBytes / 2;
                    if (NowMs - _lastDraftMs >= DraftEveryMs)
                    {
                        _lastDraftMs = NowMs;
                        yield return Tokens(Token(Describe(_voiceStartMs.Value, NowMs), false));
                    }
                }
                else if (_voiceStartMs is not null && NowMs - _lastVoiceMs >= EndpointMs)
                {
                    foreach (var m in Flush()) yield return m;
                }
            }
        }

        public IEnumerable<JsonObject> Flush()
        {
            if (_voiceStartMs is not { } start) yield break;
            var text = Describe(start, _lastVoiceMs);
            var final = Token(text, true);
            final["start_ms"] = start;
            final["end_ms"] = _lastVoiceMs;
            yield return Tokens(final, Token("<end>", true));
            if (_translateTo is not null)
            {
                var translation = Token($"[{_translateTo}] {text}", true);
                translation["translation_status"] = "translation";
                yield return Tokens(translation);
            }
            _voiceStartMs = null;
            _peak = 0;
            _crossings = _voicedSamples = 0;
        }

        private string Describe(long fromMs, long toMs) =>
            $"speech {(toMs - fromMs) / 1000.0:0.00}s at {20 * Math.Log10(Math.Max(_peak, 1e-5)):0} dBFS";

        private JsonObject Token(string text, bool isFinal)
        {
            var token = new JsonObject { ["text"] = text, ["is_final"] = isFinal, ["confidence"] = 0.9 };
            if (_diarize) token["speaker"] = _crossings * SampleRate / 2.0 / _voicedSamples < SplitHz ? "1" : "2";
            return token;
        }

        private JsonObject Tokens(params JsonObject[] tokens) => new()
        {
            ["tokens"] = new JsonArray(tokens),
            ["total_audio_proc_ms"] = NowMs,
        };
    }

    private static async Task<(WebSocketMessageType Type, byte[] Data)?> ReceiveAsync(WebSocket ws, byte[] buffer)
    {
        using var data = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            try { r = await ws.ReceiveAsync(buffer, default); }
            catch (WebSocketException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            data.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return (r.MessageType, data.ToArray());
    }

    private static Task SendAsync(WebSocket ws, JsonObject message) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, default);
}
