/*
 * Summarizes per-track diagnostics into session-wide totals. SystemPeak is the loudest track peak,
 * or NaN when there are no tracks.
 */
namespace Obvitia.Session;

public sealed record SessionDiagnostics
{
    public required IReadOnlyList<TrackDiagnostics> Tracks { get; init; }

    public long DeviceFrames => Tracks.Sum(t => t.DeviceFrames);

    public long SynthesizedFrames => Tracks.Sum(t => t.SynthesizedFrames);

    public long DroppedFrames => Tracks.Sum(t => t.DroppedFrames);

    public long AudioBytesSent => Tracks.Sum(t => t.AudioBytesSent);

    public long TokensReceived => Tracks.Sum(t => t.TokensReceived);

    public float SystemPeak => Tracks.Count > 0 ? Tracks.Max(t => t.SystemPeak) : float.NaN;
}
