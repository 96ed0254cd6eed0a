using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace Obvitia.Stt;

/// <summary>
/// One Soniox real-time stream over a WebSocket: the config as the first text message, then
/// binary s16le audio; every text message that comes back is one <see cref="SonioxMessage"/>.
/// </summary>
public sealed class SonioxStreamClient(Uri endpoint) : ISttStream
{
    private readonly ClientWebSocket _socket = new();
    private long _audioBytesSent, _tokensReceived;

    public long AudioBytesSent => Interlocked.Read(ref _audioBytesSent);
    public long TokensReceived => Interlocked.Read(ref _tokensReceived);

    public async Task StartAsync(SonioxSessionConfig config, CancellationToken ct = default)
    {
        await _socket.ConnectAsync(endpoint, ct);
        await _socket.SendAsync(Encoding.UTF8.GetBytes(config.ToWireJson()), WebSocketMessageType.Text, true, ct);
    }

    public async Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default)
    {
        await _socket.SendAsync(pcm, WebSocketMessageType.Binary, true, ct);
        Interlocked.Add(ref _audioBytesSent, pcm.Length);
    }

    public async IAsyncEnumerable<SonioxMessage> ReadMessagesAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer.AsMemory(), ct);
            if (result.MessageType == WebSocketMessageType.Close) yield break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage || result.MessageType != WebSocketMessageType.Text)
            {
                if (result.EndOfMessage) message.SetLength(0);
                continue;
            }
            var parsed = SonioxMessage.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            message.SetLength(0);
            Interlocked.Increment(ref _tokensReceived);
            yield return parsed;
        }
    }

    /// <summary>Best effort: an empty frame ends the audio, then the socket is closed; errors are swallowed.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_socket.State == WebSocketState.Open)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await _socket.SendAsync(ReadOnlyMemory<byte>.Empty, WebSocketMessageType.Binary, true, timeout.Token);
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        }
        _socket.Dispose();
    }
}
