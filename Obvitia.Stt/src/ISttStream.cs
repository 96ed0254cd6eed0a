namespace Obvitia.Stt;

/// <summary>
/// The slice of a Soniox stream that <see cref="SttSession"/> drives per utterance.
/// Narrow on purpose: the session needs to start, feed audio, and read results —
/// and nothing else — so it can be tested against a fake instead of a live
/// WebSocket.
/// </summary>
/// <remarks>
/// <see cref="SonioxStreamClient"/> is the only production implementation. Counters
/// live here because the stream is their sole writer and the session reads them
/// for the watchdog.
/// </remarks>
public interface ISttStream : IAsyncDisposable
{
    /// <summary>Total audio frame bytes sent, headers included.</summary>
    public long AudioBytesSent { get; }

    /// <summary>Service messages successfully read and parsed.</summary>
    public long TokensReceived { get; }

    /// <summary>
    /// Opens the connection and sends the session config. The session calls this before it sends
    /// any audio.
    /// </summary>
    public Task StartAsync(SonioxSessionConfig config, CancellationToken ct = default);

    /// <summary>
    /// The byte count sent here feeds AudioBytesSent, including frame headers.
    /// </summary>
    public Task SendAudioAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct = default);

    /// <summary>Decoded service messages, in arrival order, until the stream ends.</summary>
    public IAsyncEnumerable<SonioxMessage> ReadMessagesAsync(CancellationToken ct = default);
}
