/*
 * Estimates stream time from wall-clock time, re-anchoring when new finalized sentences arrive.
 */
namespace Obvitia.Cards;

/// <summary>
/// 一场会话的时间基线。
/// 在每个新的最终句时刻固定一对映射 (流时间 A, 墙钟 A)，之后
/// 流时间估值 = A + (墙钟 - 墙钟A)。
/// </summary>
public sealed class TriggerClock
{
    private long _anchorWallMs;
    private long _anchorStreamMs;
    private int _seenFinalized;

    /// 最终句数一旦变多就（重新）校准；否则什么都不做。
    public void OnTranscript(int finalizedCount, long? lastFinalizedStartMs, long wallNowMs)
    {
        // Equal or lower counts, such as a repeated transcript update, leave the anchors
        // untouched.
        if (finalizedCount <= _seenFinalized)
            return;
        _seenFinalized = finalizedCount;
        // Without a start time, the anchor is set to the current estimate so the clock continues
        // without a jump. Example: with an anchor of stream 5000 at wall 100000, Now(101500)
        // returns 6500.
        _anchorStreamMs = lastFinalizedStartMs ?? Now(wallNowMs);
        _anchorWallMs = wallNowMs;
    }

    public long Now(long wallNowMs) =>
        _anchorStreamMs + (wallNowMs - _anchorWallMs);

    public long StreamTimeFor(long? startMs, long wallNowMs) =>
        startMs ?? Now(wallNowMs);

    /// 清掉锚点和计数，墙钟锚点设为当前时刻。
    public void Reset(long wallNowMs)
    {
        // After a reset, Now returns the milliseconds elapsed since the reset.
        _anchorWallMs = wallNowMs;
        _anchorStreamMs = 0;
        _seenFinalized = 0;
    }
}
