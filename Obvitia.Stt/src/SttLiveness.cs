namespace Obvitia.Stt;

/// <summary>
/// The pure decision behind SttSession's watchdog: whether a silence looks like
/// the service wedging mid-utterance (reconnect) or just being quiet (leave it).
/// Kept free of clocks and sockets so it is tested directly instead of inferred
/// through a live stream — which proved unreliable.
/// </summary>
/// <remarks>
/// Two findings drive this:
/// <list type="bullet">
/// <item>Sending holds the socket's write lock, so a slow send pins the next
/// message past the timeout. Receipt is the honest signal; send-progress is not.</item>
/// <item>A timeout alone cannot tell a stalled service from a quiet speaker, so
/// actual speech is required before silence counts as a stall.</item>
/// </list>
/// </remarks>
public static class SttLiveness
{
    /// <summary>
    /// Silence before a speaking stream is treated as stalled. Deliberately long:
    /// the failure it exists for is unbounded (an otherwise-healthy stream that
    /// quietly stops translating forever), so patience costs little and a false
    /// reconnect discards nothing.
    /// </summary>
    public const long StallAfterMs = 20_000;
    /// <summary>
    /// Level above which audio counts as speech for the quiet heartbeat. Reused
    /// from the console's deferred-idle threshold.
    /// </summary>
    public const float SpeechFloorDbfs = -50f;

    /// <summary>Whether a level reads as someone talking.</summary>
    public static bool IsSpeech(float levelDbfs) => levelDbfs > SpeechFloorDbfs;

    /// <summary>True when a reconnect is warranted.</summary>
    /// <param name="nowMs">Current time (monotonic).</param>
    /// <param name="lastMessageAtMs">When a service message last arrived (or the connection was made).</param>
    /// <param name="speechStartedAtMs">
    /// When the current unanswered speech began, or <c>null</c> if the last
    /// message is newer — in which case there is nothing owed.
    /// </param>
    public static bool Decide(long nowMs, long lastMessageAtMs, long? speechStartedAtMs, long stallAfterMs = StallAfterMs)
    {
        // No speech awaiting an answer means the silence belongs to the user.
        if (speechStartedAtMs is not { } s || s < lastMessageAtMs) return false;
        // The check is inclusive. With speech starting at 1000 and the 20000 default, 21000 counts
        // as stalled and 20999 does not.
        return nowMs - s >= stallAfterMs;
    }
}

/// <summary>
/// Thread-safe liveness state for one stream, driven from the three hooks
/// <see cref="SttSession"/> already has. Pure over an injected clock so it stays
/// testable; <see cref="SttSession"/> passes monotonic milliseconds.
/// </summary>
public sealed class SttLivenessTracker(long connectedAtMs)
{
    /// <summary>
    /// One lock covers both fields, because a stall decision must see the message time and the
    /// speech start as a pair.
    /// </summary>
    private readonly object _gate = new();
    private long _lastMessageAtMs = connectedAtMs;
    private long? _speechStartedAtMs;

    /// <summary>A (re)connection completed: start the clock afresh.</summary>
    public void NoteConnected(long nowMs)
    {
        lock (_gate)
        {
            _lastMessageAtMs = nowMs;
            // A fresh connection owes nothing for speech sent on the old socket, so the pending
            // utterance is dropped.
            _speechStartedAtMs = null;
        }
    }

    /// <summary>A service message was received on the live socket.</summary>
    public void NoteMessage(long nowMs)
    {
        lock (_gate)
        {
            _lastMessageAtMs = nowMs;
            // Any reply answers all speech so far. Frames sent after it reopen the clock through
            // NoteAudioSent.
            _speechStartedAtMs = null;
        }
    }

    /// <summary>Record a frame's level. Speech records when the utterance began.</summary>
    public void NoteAudioSent(long nowMs, float levelDbfs)
    {
        // Quiet frames never start the clock and never touch the lock, so silence alone can never
        // produce a stall.
        if (!SttLiveness.IsSpeech(levelDbfs)) return;
        lock (_gate)
        {
            // Only the first loud frame opens the clock; later speech continues
            // the same unanswered stretch rather than restarting it.
            _speechStartedAtMs ??= nowMs;
        }
    }

    /// <summary>Whether the stream looks stalled at <paramref name="nowMs"/>.</summary>
    public bool Stalled(long nowMs, long stallAfterMs = SttLiveness.StallAfterMs)
    {
        // Silence only counts as a stall when speech is still waiting for an answer.
        lock (_gate) return SttLiveness.Decide(nowMs, _lastMessageAtMs, _speechStartedAtMs, stallAfterMs);
    }

    /// <summary>How long since anything arrived — the log heartbeat.</summary>
    public long QuietForMs(long nowMs)
    {
        // This can be negative if a caller passes a time earlier than the last message. It is not
        // clamped.
        lock (_gate) return nowMs - _lastMessageAtMs;
    }
}

/// <summary>
/// PCM level helpers shared by the stream heartbeat and the silence watchdog.
/// Extracted from AudioCapture so the wedged-vs-quiet decision can be tested
/// against real buffers without a microphone.
/// </summary>
public static class PcmLevel
{
    /// <summary>
    /// What an all-zero buffer reads as. Finite and large-negative so it renders
    /// (<c>-100.0 dBFS</c>) and stays orderable against real levels without a
    /// special case — -Infinity emitted as bare JSON is rejected by the parser.
    /// </summary>
    public const float SilenceDbfs = -100f;

    /// <summary>
    /// RMS of a float PCM buffer in dBFS. Called ~24×/s per stream, so it must
    /// stay allocation-free (callers pass a span over a reused buffer).
    /// </summary>
    public static float RmsDbfs(ReadOnlySpan<float> samples)
    {
        // An empty span returns the silence level, which also avoids dividing by zero.
        if (samples.Length == 0) return SilenceDbfs;
        double sum = 0;
        // Samples are squared and summed in double so that long buffers keep their precision.
        foreach (var s in samples) sum += (double)s * s;
        var rms = Math.Sqrt(sum / samples.Length);
        // The negated comparison also sends a NaN rms to the silence level. Levels below -100 are
        // clamped there too. Example: a constant 0.1 gives rms 0.1, which is -20 dBFS.
        return !(rms > 0) ? SilenceDbfs : (float)Math.Max(SilenceDbfs, 20 * Math.Log10(rms));
    }
}
