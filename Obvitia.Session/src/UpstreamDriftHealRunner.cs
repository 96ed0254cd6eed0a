/*
 * Runs one self-heal attempt after a card failure. The healer gate decides whether to start, the
 * current routing is captured before the entitlement is refetched, and adopt is called only when
 * the refetched routing differs. The finally block ends the refetch on every exit after a
 * successful start, clearing the in-progress flag. Only a completed rebuild counts toward the
 * per-meeting limit.
 */
using Obvitia.Relay;

namespace Obvitia.Session;

/// <summary>
/// 自愈的 fetch → 判断 → adopt 流程。
/// </summary>
public sealed class UpstreamDriftHealRunner
{
    /// <summary>本会议的自愈状态。</summary>
    public UpstreamDriftHealer Healer { get; } = new();

    /// <summary>新会议开始时复位。</summary>
    public void Reset() => Healer.Reset();

    /// <summary>卡片失败时按需重取 entitlement；路由真的变了才交给 <paramref name="adopt"/>。</summary>
    public async Task<Outcome> OnCardFailureAsync(
        string failureCode,
        Func<PromptCardModel.ChatRouting?> currentRouting,
        Func<Task<Entitlement>> fetchEntitlement,
        Action<Entitlement> adopt)
    {
        if (!Healer.BeginRefetch(failureCode)) return Outcome.NotStarted;
        var didRebuild = false;
        try
        {
            // The routing is captured before the fetch, so the comparison is against the routing
            // in effect when the failure arrived.
            var previousRouting = currentRouting();

            Entitlement allowed;
            try
            {
                allowed = await fetchEntitlement();
            }
            catch (Exception)
            {
                return Outcome.FetchFailed;
            }

            var allowedRouting = PromptCardModel.Resolve(allowed).Routing;
            if (!Healer.ShouldRebuild(previousRouting, allowedRouting))
            {
                return Outcome.Unchanged;
            }

            adopt(allowed);
            // The flag is set only after adopt returns, so an adopt that throws is not counted as
            // a heal.
            didRebuild = true;
            return Outcome.Rebuilt;
        }
        finally
        {
            Healer.EndRefetch(didRebuild);
        }
    }

    /// <summary>一次自愈的结果。</summary>
    public enum Outcome
    {
        /// <summary>没有开始（故障码不触发、正在自愈或次数已用尽）。</summary>
        NotStarted,
        /// <summary>路由已变，已交给调用方重建。</summary>
        Rebuilt,
        /// <summary>路由未变，不重建。</summary>
        Unchanged,
        /// <summary>重取 entitlement 失败。</summary>
        FetchFailed,
    }
}
