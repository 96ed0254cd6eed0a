namespace Obvitia.Stt;

/// <summary>
/// Decides which speaker number is "you".
///
/// Soniox speaker numbers are arbitrary and sometimes zero-based, so the user is never asked to
/// type one. Local voice is one of the only reliable, zero-configuration handles there is: the
/// person who launched the app is physically at this machine, so whichever speaker accumulates
/// the most time across the first few seconds is them. It is wrong when someone speaks first and
/// speakers alternate — which is exactly why the spec ships an escape hatch (右键菜单「标记成我」)
/// instead of trying to be cleverer.
///
/// The sorting key is confidence-weighted duration, not raw duration. Room speaker-phone bleed
/// has a very different acoustic profile from the local microphone, so those tokens carry lower
/// confidence and contribute less. This decides who the user is; it does not claim sub-frame
/// source separation.
/// </summary>
public sealed class SpeakerCalibration
{
    public enum FailureReason
    {
        /// <summary>Nobody spoke enough during the window (silence).</summary>
        NotEnoughSpeech,
        /// <summary>
        /// One speaker reached MinWeight but held less than DominanceRatio of the active weight;
        /// for example weights 10 and 6 give 10/16 = 0.625, below 0.7.
        /// </summary>
        Ambiguous,
    }

    /// <summary>
    /// Coarse state for the overlay hint, derived from the same clock and evidence as
    /// <see cref="Finish"/>.
    /// </summary>
    public enum ProgressState { Warmup, Collecting, Settling, Ready }

    /// <summary>Ignore keyboard/mouse clicks before STT has had time to connect and flush.</summary>
    public int WarmupMs { get; init; } = 1000;

    /// <summary>Give-up point for the window.</summary>
    public int DeadlineMs { get; init; } = 20_000;

    /// <summary>
    /// Finish early once one speaker has clearly dominated.
    /// Checked only after this much time, because the early window is where bleed burst
    /// and a real speaker's first turn are hardest to tell apart.
    /// </summary>
    public int EarliestSettleMs { get; init; } = 4_000;
    /// <summary>
    /// Floor on the top speaker's summed weight; below it Evaluate reports NotEnoughSpeech even
    /// when that speaker is the only one heard.
    /// </summary>
    public int MinWeight { get; init; } = 8;
    /// <summary>
    /// Share of the summed non-excluded weight the top speaker must hold, compared as topWeight /
    /// total with total over the same filtered set.
    /// </summary>
    public double DominanceRatio { get; init; } = 0.7;

    /// <summary>
    /// Speaker → confidence-weighted token span for the current attempt.
    ///
    /// The <c>atMs</c> argument of <see cref="Ingest"/> must stay on the audio clock, or the
    /// calibration windows become fiction.
    /// </summary>
    private readonly Dictionary<string, int> _weights = [];

    /// <summary>
    /// Speakers kept out of Evaluate. Filled by AssignRemote and by ClearSelfAssignment, and
    /// emptied only by Restart or removed one at a time by AssignSelf.
    /// </summary>
    private readonly HashSet<string> _excludedSpeakers = [];
    /// <summary>
    /// Speakers IsRemote reports as remote regardless of the self speaker; unlike the exclusions,
    /// only AssignRemote adds to this set.
    /// </summary>
    private readonly HashSet<string> _knownRemoteSpeakers = [];

    private string? _selfSpeaker;
    private bool _manuallyAssigned;
    private long _originMs;

    /// <summary>The resolved speaker number once calibration has finished.</summary>
    public string? SelfSpeaker => _selfSpeaker;

    /// <summary>
    /// Whether the current assignment is the user's, rather than this class having guessed.
    /// </summary>
    public bool ManuallyAssigned => _manuallyAssigned;

    /// <param name="speaker">May be null: speakerless tokens are ignored.</param>
    public void Ingest(string? speaker, int weight, long atMs)
    {
        // Empty speaker ids and non-positive weights are dropped, so a zero or negative weight can
        // never lower a speaker's total.
        if (string.IsNullOrEmpty(speaker) || weight <= 0)
        {
            return;
        }
        // Measured from the attempt's origin, not absolute time: with origin 5000 and WarmupMs
        // 1000, tokens count from 6000 up to, but not including, 25000.
        var elapsed = atMs - _originMs;
        if (elapsed < WarmupMs || elapsed >= DeadlineMs)
        {
            return;
        }
        // Ingest does not skip excluded speakers; their weight still accumulates and is filtered
        // only when Evaluate runs.
        _weights[speaker] = _weights.GetValueOrDefault(speaker) + weight;
    }

    /// <summary>
    /// Resolve the self speaker. A manual assignment always wins; otherwise the collected
    /// evidence decides, and a result is kept only when one speaker was found.
    /// </summary>
    public (string? Speaker, FailureReason? Reason) Finish()
    {
        // The check on _selfSpeaker matters: after AssignRemote or ClearSelfAssignment it is null
        // and the flag is cleared, so evidence decides again.
        if (_manuallyAssigned && _selfSpeaker is not null)
        {
            return (_selfSpeaker, null);
        }
        // A failed evaluation leaves any earlier automatic result in place rather than clearing
        // it.
        var (speaker, reason) = Evaluate();
        if (speaker is not null)
        {
            _selfSpeaker = speaker;
        }
        return (speaker, reason);
    }

    /// <summary>
    /// How far along calibration is at atMs. Past the deadline plus the finalization grace, or
    /// once enough evidence has settled after <see cref="EarliestSettleMs"/>, it is ready; between
    /// the deadline and the end of the grace period it is still settling.
    /// </summary>
    public ProgressState Progress(long atMs, int finalizationGraceMs)
    {
        var elapsed = atMs - _originMs;
        // Past the deadline plus grace it is Ready even if Evaluate would fail, so Ready alone
        // does not mean Finish will name a speaker.
        if (elapsed >= DeadlineMs + finalizationGraceMs)
        {
            return ProgressState.Ready;
        }
        // Dominance is not checked before EarliestSettleMs, even when the evidence already
        // qualifies.
        if (elapsed >= EarliestSettleMs && HasEnoughEvidence)
        {
            return ProgressState.Ready;
        }
        // Reached only when the evidence is still insufficient, so Settling covers the grace
        // period of an unresolved attempt.
        if (elapsed >= DeadlineMs)
        {
            return ProgressState.Settling;
        }
        if (elapsed < WarmupMs)
        {
            return ProgressState.Warmup;
        }
        return ProgressState.Collecting;
    }

    // Deliberately the same predicate as Evaluate(): evidence is enough exactly when it names a speaker.
    private bool HasEnoughEvidence => Evaluate().Speaker is not null;

    private (string? Speaker, FailureReason? Reason) Evaluate()
    {
        // Snapshot of weights minus excluded speakers; both the count check and the share ratio
        // use this filtered set.
        var active = _weights
            .Where(kv => !_excludedSpeakers.Contains(kv.Key))
            .ToList();
        var total = active.Sum(kv => kv.Value);
        if (active.Count == 0)
        {
            return (null, FailureReason.NotEnoughSpeech);
        }

        // With equal top weights MaxBy keeps the first in dictionary enumeration order, though
        // equal weights can only pass the ratio check when DominanceRatio is at most 0.5.
        var (top, topWeight) = active.MaxBy(kv => kv.Value);
        if (topWeight < MinWeight)
        {
            return (null, FailureReason.NotEnoughSpeech);
        }
        if (topWeight / (double)total < DominanceRatio)
        {
            return (null, FailureReason.Ambiguous);
        }
        return (top, null);
    }

    /// <summary>
    /// Origin 0 assumes the audio clock starts at zero; use Restart with the current audio time for
    /// a later attempt.
    /// </summary>
    public void Reset() => Restart(0);

    /// <summary>
    /// Discard everything observed and start a fresh window at atMs on the audio clock.
    ///
    /// Not "clear the weights and keep the window": the deadline is measured from the attempt's
    /// origin, and reusing the old origin means the next attempt is settled on the instant
    /// it starts, before a single token from it has been seen.
    /// </summary>
    public void Restart(long atMs)
    {
        _weights.Clear();
        _selfSpeaker = null;
        _manuallyAssigned = false;
        _excludedSpeakers.Clear();
        _knownRemoteSpeakers.Clear();
        _originMs = atMs;
    }

    /// <summary>Escape hatch: any static local mic track can be wrong, so the user must be able to override it.</summary>
    public void AssignSelf(string speaker)
    {
        // Manual assignment bypasses the weights entirely; Finish returns this speaker until it is
        // cleared or marked remote.
        _selfSpeaker = speaker;
        _manuallyAssigned = true;
        // Clearing both sets lets a speaker that was excluded or marked remote become self, and
        // keeps IsRemote from still reporting it as remote.
        _knownRemoteSpeakers.Remove(speaker);
        _excludedSpeakers.Remove(speaker);
    }

    /// <summary>Marks a speaker as remote and keeps it out of self-speaker evaluation.</summary>
    public void AssignRemote(string speaker)
    {
        _knownRemoteSpeakers.Add(speaker);
        _excludedSpeakers.Add(speaker);
        if (_selfSpeaker == speaker)
        {
            _selfSpeaker = null;
            _manuallyAssigned = false;
        }
    }

    /// <summary>
    /// User-initiated recalibration must not confirm the just-rejected speaker.
    /// The exclusions persist until the next restart.
    /// </summary>
    public void ClearSelfAssignment()
    {
        // Only the current self speaker is excluded; a null self speaker adds nothing.
        if (_selfSpeaker is { } previous)
        {
            _excludedSpeakers.Add(previous);
        }
        _selfSpeaker = null;
        _manuallyAssigned = false;
    }

    /// <summary>Null while undecided: the first couple of utterances are untrustworthy.</summary>
    public bool? IsRemote(string? speaker)
    {
        if (speaker is null)
        {
            return null;
        }
        if (_knownRemoteSpeakers.Contains(speaker))
        {
            return true;
        }
        // Every speaker other than the resolved self is remote; until one is resolved, only
        // explicitly remote speakers get an answer.
        return _selfSpeaker is null ? null : speaker != _selfSpeaker;
    }
}
