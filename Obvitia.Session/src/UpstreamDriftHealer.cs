using Obvitia.Relay;

namespace Obvitia.Session;

/// <summary>
/// 卡片因上游漂移失败时的自愈裁决。
///
/// <para>
/// - <see cref="BeginRefetch"/>：独占面，同一时间只允许一次重取。
/// - <see cref="ShouldRebuild"/>：重取到的路由与先前不同 ⇒ 重建。
/// </para>
///
/// <para>只响应 <c>http-404</c> 这一种故障码；其余一律不响应（否则把瞬时失败变成重建循环）。</para>
/// </summary>
public sealed class UpstreamDriftHealer
{
    /// <summary>每场会议的自愈次数上限，防止循环。</summary>
    public const int MaxHealsPerMeeting = 3;

    /// <summary>已完成的重建次数。</summary>
    public int HealCount { get; private set; }

    /// <summary>是否正在重取。</summary>
    public bool IsHealing { get; private set; }

    public bool ShouldRefetchUpstream(string failureCode)
    {
        // Only this exact code heals; other failures stay failures so transient errors do not loop
        // rebuilds.
        if (failureCode != "http-404") return false;
        // One refetch at a time.
        if (IsHealing) return false;
        // At most 3 rebuilds per meeting; refetches that change nothing do not count toward it.
        return HealCount < MaxHealsPerMeeting;
    }

    /// <summary>条件成立才登记并进入重取。</summary>
    public bool BeginRefetch(string failureCode)
    {
        if (!ShouldRefetchUpstream(failureCode)) return false;

        // Every true return must be paired with EndRefetch, or healing stays blocked for the
        // meeting.
        IsHealing = true;
        return true;
    }

    /// <summary>结束重取；didRebuild=true 时计一次自愈。</summary>
    public void EndRefetch(bool didRebuild)
    {
        IsHealing = false;
        if (didRebuild) HealCount += 1;
    }

    /// <summary>路由真的变了吗。
    /// <list type="bullet">
    ///   <item><c>fetched == null</c> ⇒ 不重建。</item>
    ///   <item>否则 <c>previous != fetched</c> ⇒ 重建。</item>
    /// </list>
    /// </summary>
    public bool ShouldRebuild(PromptCardModel.ChatRouting? previous, PromptCardModel.ChatRouting? fetched)
    {
        if (fetched is null)
        {
            return false;
        }
        // Uses the routing type's equality; a null previous with any fetched routing rebuilds.
        return previous != fetched;
    }

    /// <summary>新会议开始时复位。</summary>
    public void Reset()
    {
        HealCount = 0;
        IsHealing = false;
    }
}
