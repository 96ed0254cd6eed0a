/*
 * Drives the streaming speech client against a local WebSocket endpoint, with a small server in
 * this class that echoes each binary frame's size back as a token. One test pushes a WAV through
 * the capture pipeline (downmix, decimation, 16-bit conversion), sends five chunks and reads five
 * replies; another shows that reading stops when the server closes. The client must be started
 * before audio is sent or messages are read. A last test checks the language table's names and
 * code validation.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Obvitia.Audio;
using Obvitia.Audio.Resampling;
using Obvitia.Stt;
using Obvitia.Tests.Audio;

namespace Obvitia.Tests.Stt;

public class SonioxStreamClientTests
{
    /// <summary>A local WebSocket endpoint: keeps the first text frame, answers each binary frame with its size as a token.</summary>
    sealed class Endpoint : IDisposable
    {
        /// <summary>
        /// The listener serves a single connection per endpoint; ServeAsync handles it and returns
        /// when the socket closes.
        /// </summary>
        readonly HttpListener _listener = new();
        public Uri Uri { get; }
        /// <summary>
        /// Holds the most recent text frame; the first test compares it with the configuration the
        /// client started with.
        /// </summary>
        public string? Config;
        public readonly List<int> Binary = [];
        public Task Served { get; }

        public Endpoint()
        {
            // Binding to a free port lets several endpoints coexist without fixed numbers.
            var port = Obvitia.Tests.Relay.RelayClientTests.FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Uri = new Uri($"ws://127.0.0.1:{port}/transcribe");
            // Serving starts on a background task before the client connects, so the first context
            // is already awaited.
            Served = Task.Run(ServeAsync);
        }

        async Task ServeAsync()
        {
            var ctx = await _listener.GetContextAsync();
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            // Each receive takes one frame of at most 64 KiB, and its Count is read as the whole
            // message.
            var buffer = new byte[1 << 16];
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close) break;
                if (r.MessageType == WebSocketMessageType.Text) { Config = Encoding.UTF8.GetString(buffer, 0, r.Count); continue; }
                // An empty binary frame acts as the end signal: the server answers with the end
                // marker token, closes normally and stops.
                if (r.Count == 0)
                {
                    await ws.SendAsync(Encoding.UTF8.GetBytes("""{"tokens":[{"text":"<end>","is_final":true}]}"""), WebSocketMessageType.Text, true, default);
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
                    break;
                }
                // The size is recorded and then echoed as the token text, so each reply shows how
                // many bytes the client sent in that frame.
                Binary.Add(r.Count);
                // Split one message across two frames to exercise reassembly.
                var reply = Encoding.UTF8.GetBytes($$"""{"tokens":[{"text":"{{r.Count}}","is_final":true}]}""");
                await ws.SendAsync(reply.AsMemory(0, 5), WebSocketMessageType.Text, false, default);
                await ws.SendAsync(reply.AsMemory(5), WebSocketMessageType.Text, true, default);
            }
        }

        /// <summary>
        /// Closing the listener ends any pending accept if the client never connected.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task A_wav_file_goes_through_the_pipeline_to_the_endpoint_and_messages_come_back()
    {
        using var endpoint = new Endpoint();
        // Each mono sample is written twice to make a stereo 16-bit file, which exercises Downmix
        // on real interleaved frames.
        using var capture = new WavFileCapture(Wav.Write(Wav.Bursts((0.1, true)).SelectMany(s => new[] { s, s }).ToArray(), 48000, 2, asFloat: false));
        capture.Start();
        var client = new SonioxStreamClient(endpoint.Uri);
        await client.StartAsync(new SonioxSessionConfig("key-1", new SonioxTranslationMode.None()));
        var dec = new Decimator(63);
        var frames = 0;
        await foreach (var frame in capture.ReadFramesAsync())
        {
            var s16 = dec.Process(Downmix.ToMono(frame.Samples, capture.Format.Channels));
            // A decimator can yield nothing for a frame, and empty output is skipped here because
            // the endpoint treats an empty frame as end of stream.
            if (s16.Length > 0) await client.SendAudioAsync(PcmConvert.ToS16Le(s16));
            // Only five frames are read, which gives exactly five binary frames and five replies.
            if (++frames == 5) break;
        }
        var texts = new List<string>();
        await foreach (var m in client.ReadMessagesAsync())
        {
            texts.Add(m.Tokens[0].Text);
            if (texts.Count == 5) break;
        }
        Assert.Equal(new SonioxSessionConfig("key-1", new SonioxTranslationMode.None()).ToWireJson(), endpoint.Config);
        // Each reply is 640, so each chunk held 640 bytes, which is 320 16-bit samples; five
        // chunks make the 3200 bytes the client counts.
        Assert.Equal(Enumerable.Repeat("640", 5), texts);
        Assert.Equal((3200L, 5L), (client.AudioBytesSent, client.TokensReceived));
        Assert.Equal(5, endpoint.Binary.Count);
        await client.DisposeAsync();
    }

    [Fact]
    public async Task Reading_ends_when_the_server_closes()
    {
        using var endpoint = new Endpoint();
        var client = new SonioxStreamClient(endpoint.Uri);
        await client.StartAsync(new SonioxSessionConfig("k", new SonioxTranslationMode.OneWay("zh")));
        // Sending empty audio triggers the endpoint's end reply and close, and the loop below
        // finishes only because the server closes.
        await client.SendAudioAsync(ReadOnlyMemory<byte>.Empty);
        var all = new List<SonioxMessage>();
        await foreach (var m in client.ReadMessagesAsync()) all.Add(m);
        // The only message is the end token, which the transcript assembler recognizes as its
        // marker.
        Assert.True(TranscriptAssembler.IsMarker(Assert.Single(all).Tokens[0].Text));
        await client.DisposeAsync();
    }

    [Fact]
    public void Language_table_names_and_checks_codes()
    {
        Assert.Contains(SonioxLanguage.All, l => l.Code == "en");
        // The second argument chooses the language of the name; an unknown code is returned as it
        // is.
        Assert.Equal("简体中文", SonioxLanguage.DisplayName("zh", "zh"));
        Assert.Equal("Japanese", SonioxLanguage.DisplayName("ja", "en"));
        Assert.Equal("xx", SonioxLanguage.DisplayName("xx", "zh"));
        Assert.False(SonioxLanguage.IsSupported(null));
        // Support checks are case-sensitive and reject null.
        Assert.False(SonioxLanguage.IsSupported("EN"));
        // No code appears twice in the table.
        Assert.Equal(SonioxLanguage.All.Count, SonioxLanguage.All.Select(l => l.Code).Distinct().Count());
    }
}
