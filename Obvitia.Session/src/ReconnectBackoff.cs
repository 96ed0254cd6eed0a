/*
 * ReconnectBackoff computes capped exponential delays and drives a retry loop around a connect
 * function. ReconnectStreak uses the same policy to count rebuilds that start within the stability
 * threshold of the previous one, resetting the count to 1 after a quiet gap. Callers call
 * NoteRebuildStarting before a rebuild and NoteRebuilt after it, because the gap is measured from
 * the last NoteRebuilt time.
 */
namespace Obvitia.Session;

/// <summary>
/// 流活性重建的指数退避。
/// </summary>
public sealed class ReconnectBackoff
{
    private readonly Func<long, long> _jitter;

    public long BaseMs { get; }
    public long CapMs { get; }
    public double Multiplier { get; }
    public int MaxAttempts { get; }
    public long StabilityResetThresholdMs { get; }

    public ReconnectBackoff(
        long baseMs = 1_000,
        long capMs = 4_000,
        double multiplier = 2,
        int maxAttempts = 3,
        long? stabilityResetThresholdMs = null,
        Func<long, long>? jitter = null)
    {
        if (maxAttempts < 1) throw new ArgumentOutOfRangeException(nameof(maxAttempts), "maxAttempts 至少 1");
        if (baseMs < 0 || capMs < 0 || multiplier < 1) throw new ArgumentOutOfRangeException(nameof(baseMs));
        BaseMs = baseMs;
        CapMs = capMs;
        Multiplier = multiplier;
        MaxAttempts = maxAttempts;
        // With no explicit threshold, the cap (4000 ms by default) also serves as the stability
        // threshold.
        StabilityResetThresholdMs = stabilityResetThresholdMs ?? capMs;
        // The default jitter draws uniformly from 0 to the bounded delay inclusive, so a bounded
        // 2000 gives any value from 0 to 2000.
        _jitter = jitter ?? (static upper => upper <= 0 ? 0 : Random.Shared.NextInt64(0, upper + 1));
    }

    /// <summary>base × multiplier^attemptIndex，封顶 cap，再交给 jitter。
    /// attemptIndex 取 max(0, attemptIndex)；base=1000、m=2、cap=4000 ⇒ 未 jitter 时 1s/2s/4s。</summary>
    public long DelayMs(int attemptIndex)
    {
        var idx = Math.Max(0, attemptIndex);
        var raw = BaseMs * Math.Pow(Multiplier, idx);
        // A large index can make the product infinite, or NaN when BaseMs is 0. Either case falls
        // back to CapMs.
        var bounded = double.IsFinite(raw) ? Math.Min(CapMs, raw) : CapMs;
        return _jitter((long)bounded);
    }

    /// <summary>反复调用 <paramref name="connect"/> 直到成功。失败次数未到 <see cref="MaxAttempts"/> 且
    /// <paramref name="shouldContinue"/>() 为真时，等 <see cref="DelayMs"/> 后重试；否则重抛。
    /// 等待结束后若 <paramref name="shouldContinue"/>() 变为假，同样重抛。</summary>
    public async Task<T> RunAsync<T>(
        Func<Task<T>> connect,
        Func<bool>? shouldContinue = null,
        Action<int, Exception, bool>? onFailure = null,
        Func<long, Task>? sleep = null)
    {
        shouldContinue ??= () => true;
        sleep ??= ms => ms > 0 ? Task.Delay(TimeSpan.FromMilliseconds(ms)) : Task.CompletedTask;
        var attempts = 0;
        while (true)
        {
            try
            {
                return await connect();
            }
            catch (Exception ex)
            {
                attempts += 1;
                // The attempt count is updated before the check. With MaxAttempts 3, connect runs
                // at most three times, waiting DelayMs(0) and then DelayMs(1) (1000 and 2000 ms
                // before jitter) between runs.
                var willRetry = attempts < MaxAttempts && shouldContinue();
                onFailure?.Invoke(attempts, ex, willRetry);
                if (!willRetry) throw;
                await sleep(DelayMs(attempts - 1));
                // shouldContinue is checked again after the wait, so a stop requested during the
                // delay rethrows the last failure instead of connecting again.
                if (!shouldContinue()) throw;
            }
        }
    }
}

/// <summary>
/// 重建的连续失败计数：两次重建相隔没到 <see cref="ReconnectBackoff.StabilityResetThresholdMs"/>，
/// 算同一个故障、计数递增；到了阈值才复位为 1。
/// </summary>
public sealed class ReconnectStreak(ReconnectBackoff policy)
{
    private long? _lastRebuiltAtMs;

    /// <summary>当前连续次数（首次为 1）。</summary>
    public int Streak { get; private set; }

    /// <summary>记下一次重建的时刻。</summary>
    public void NoteRebuilt(long nowMs) => _lastRebuiltAtMs = nowMs;

    /// <summary>开始一次重建并更新 Streak；返回是否仍在 <see cref="ReconnectBackoff.MaxAttempts"/> 之内。</summary>
    public bool NoteRebuildStarting(long nowMs)
    {
        var sawHealthyRebuild = _lastRebuiltAtMs is not { } last
            || nowMs - last >= policy.StabilityResetThresholdMs;
        // Example with threshold 4000 and MaxAttempts 3: a start at 0 gives 1, NoteRebuilt(500) is
        // recorded, and a start at 2000 gives 2. Two more quick starts reach 4 and return false.
        Streak = sawHealthyRebuild ? 1 : Streak + 1;
        return Streak <= policy.MaxAttempts;
    }

    /// <summary>复位。</summary>
    public void Reset()
    {
        Streak = 0;
        _lastRebuiltAtMs = null;
    }
}
