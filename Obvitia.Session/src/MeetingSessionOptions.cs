/*
 * Holds the delegates and timings a meeting session is built with. It has required factories for
 * STT keys and streams, an optional capture factory and trace sink, and replaceable clock and
 * delay functions. The defaults are Environment.TickCount64, Task.Delay, a one-second liveness
 * poll and a sixty-second handshake timeout.
 */
using Obvitia.Audio;
using Obvitia.Audio.Wasapi;
using Obvitia.Relay;
using Obvitia.Stt;

namespace Obvitia.Session;

public sealed class MeetingSessionOptions
{
    public required Func<SttTrack, CancellationToken, Task<string>> MintSttKey { get; init; }
    public required Func<ISttStream> CreateStt { get; init; }
    public Func<CaptureSource, uint?, IAudioCapture>? CreateCapture { get; init; }
    public Action<string>? Trace { get; init; }
    public Func<long> MonotonicMs { get; init; } = () => Environment.TickCount64;
    public TimeSpan LivenessPollInterval { get; init; } = TimeSpan.FromSeconds(1);
    public Func<TimeSpan, CancellationToken, Task> PollDelay { get; init; } = Task.Delay;
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>流活性重建的退避。见 <see cref="ReconnectBackoff"/>。</summary>
    public ReconnectBackoff Backoff { get; init; } = new();

    /// <summary>退避等待的时钟。生产 = <c>Task.Delay</c>；测例可替换成一个"记下来、立刻返回"的 delay。</summary>
    public Func<TimeSpan, CancellationToken, Task> BackoffDelay { get; init; } = Task.Delay;
}
