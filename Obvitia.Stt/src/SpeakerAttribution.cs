namespace Obvitia.Stt;

/// <summary>
/// Keeps source knowledge attached to speaker identity.
///
/// A microphone track alone is not enough in single-track mode: one capture contains the
/// speaker and the local listener, so a speaker labeled remote can still be local. In that
/// mode the calibration decides; otherwise the source track does.
/// </summary>
public sealed class SpeakerAttribution(bool isSingleTrack, SpeakerCalibration calibration)
{
    public bool IsSingleTrack { get; } = isSingleTrack;
    public SpeakerCalibration Calibration { get; } = calibration;

    /// <summary>Null in single-track mode until calibration has enough evidence.</summary>
    public bool? IsRemote(bool trackIsRemote, string speaker) =>
        IsSingleTrack ? Calibration.IsRemote(speaker) : trackIsRemote;

    /// <summary>
    /// An undecided speaker counts as local; use IsRemote where undecided must stay distinct.
    /// </summary>
    public bool EffectiveIsRemote(bool trackIsRemote, string speaker) =>
        IsRemote(trackIsRemote, speaker) ?? false;
}
