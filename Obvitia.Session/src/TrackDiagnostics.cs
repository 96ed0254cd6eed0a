/*
 * Immutable per-track counters and status that compare by value; only Label must be set, and the
 * counts default to zero.
 */
namespace Obvitia.Session;

public sealed record TrackDiagnostics
{
    public required string Label { get; init; }
    public long DeviceFrames { get; init; }
    public long SynthesizedFrames { get; init; }
    public long DroppedFrames { get; init; }
    public long AudioBytesSent { get; init; }
    public long TokensReceived { get; init; }
    public float SystemPeak { get; init; }
    /// <summary>
    /// Stays null unless a reason is given at creation.
    /// </summary>
    public string? FailureReason { get; init; }
}
