using Obvitia.Stt;

namespace Obvitia.Cards;

/// <summary>Receptionist: decides when buffered remote final transcripts should fire a
/// suggestion. The caller drives the delay by polling.</summary>
public sealed class PromptCardTriggerDriver
{
    /// <summary>
    /// Milliseconds that buffered finals must stay quiet before Poll may act; the fast path below
    /// is used instead when the filter lets the text skip the full wait.
    /// </summary>
    private readonly int _quietPeriodMs;
    private readonly int _fastPathMs;
    private long? _lastIngestMs;
    private long? _lastFiredMs;
    private readonly HashSet<string> _seenSegmentIds = new();
    private readonly List<string> _pending = new();

    /// <summary>Session reset: a later session's segment ids restart, and without
    /// Reset() every second run of the same sample would silently ingest zero
    /// finals (_seenSegmentIds retained the first run's ids).</summary>
    public void Reset()
    {
        _seenSegmentIds.Clear();
        _pending.Clear();
        _lastIngestMs = null;
        _lastFiredMs = null;
        LastOutcome = null;
    }

    public PromptCardTriggerDriver(
        int quietPeriodMs = AutoTriggerNoiseFilter.QuietPeriodMs, int fastPathMs = AutoTriggerNoiseFilter.FastPathQuietPeriodMs)
    {
        _quietPeriodMs = quietPeriodMs;
        _fastPathMs = fastPathMs;
    }

    public TriggerOutcome? LastOutcome { get; private set; }

    public string PendingText => string.Join(" ", _pending);

    /// <summary>Ingest one final SttVoiceEvent. Only remote finals count, and each
    /// segment id only once.</summary>
    public void IngestFinal(string segmentId, string text, bool? isRemote, long nowMs)
    {
        // Remote/system audio only — never trigger from your own mic.
        if (isRemote != true)
        {
            return;
        }

        // The id is marked seen before the empty-text check. A blank final therefore still uses up
        // its id, and a later final with the same id is ignored.
        if (!_seenSegmentIds.Add(segmentId))
        {
            return; // dedupe — only count once
        }

        var content = text.Trim();
        if (content.Length == 0)
        {
            return;
        }

        _pending.Add(content);
        // Each accepted final restarts the quiet period, so a speaker who keeps talking keeps the
        // poll in Waiting.
        _lastIngestMs = nowMs;
    }

    /// <summary>Called by the platform delay loop; returns null when nothing is
    /// pending, and Waiting while the quiet period (the fast path for text that
    /// may skip it, the full period otherwise) has not yet elapsed.</summary>
    public TriggerOutcome? Poll(long nowMs)
    {
        if (_lastIngestMs is not { } quietSince)
        {
            return null;
        }

        if (_pending.Count == 0)
        {
            return null;
        }

        var combined = PendingText;
        // The delay is chosen from all pending text combined, so a later final can move the same
        // buffer between the fast and the full period.
        var delay = AutoTriggerNoiseFilter.ShouldSkipQuietPeriod(combined)
            ? _fastPathMs
            : _quietPeriodMs;
        // Example with the defaults: last ingest at 10000 and poll at 12500 gives Waiting, unless
        // the fast path applies (1000 ms).
        if (nowMs - quietSince < delay)
        {
            LastOutcome = TriggerOutcome.Waiting;
            return TriggerOutcome.Waiting;
        }

        // The buffer is dropped before the noise and rate checks, so text that is filtered or
        // rate-limited is discarded, not retried.
        _pending.Clear();
        _lastIngestMs = null;

        if (!AutoTriggerNoiseFilter.ShouldSuggest(combined))
        {
            LastOutcome = TriggerOutcome.FilteredAsNoise;
            return TriggerOutcome.FilteredAsNoise;
        }

        // Before the first Fire, _lastFiredMs is null, so the elapsed time passed here is null
        // too.
        if (!AutoTriggerNoiseFilter.RateLimitAllows(combined, nowMs - _lastFiredMs))
        {
            LastOutcome = TriggerOutcome.RateLimited;
            return TriggerOutcome.RateLimited;
        }

        _lastFiredMs = nowMs;
        LastOutcome = TriggerOutcome.Fire;
        return TriggerOutcome.Fire;
    }
}
