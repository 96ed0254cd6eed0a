using Obvitia.Relay;

namespace Obvitia.Session;

/// <summary>
/// 粘贴框即时校验的裁决这一层。
///
/// 这里只裁决、不做 IO：<see cref="Outcome"/> 由纯函数 <see cref="Judge"/> 得出。
/// </summary>
public static class InviteCodeValidation
{
    /// <summary>
    /// Only Store persists the code; Undecided leaves the paste box without a verdict rather than
    /// rejecting.
    /// </summary>
    public enum Outcome
    {
        /// <summary>服务器认了：保存。</summary>
        Store,
        /// <summary>邀请码已过期：不保存。</summary>
        RejectExpired,
        /// <summary>服务器明确拒绝。</summary>
        RejectInvalid,
        /// <summary>没有取得定论（5xx、超时、网络断、响应畸形）。</summary>
        Undecided,
    }

    /// <summary>把 <see cref="InviteProbe.Decide"/> 的裁决映射成校验结论；未知时 2xx 仍保存，其余不定。</summary>
    public static Outcome Judge(int status, string? code, string? inviteCodeExpiresAt, DateTimeOffset now) =>
        InviteProbe.Decide(status, code, inviteCodeExpiresAt, now) switch
        {
            InviteProbe.Verdict.Ok => Outcome.Store,
            InviteProbe.Verdict.Expired => Outcome.RejectExpired,
            InviteProbe.Verdict.Invalid => Outcome.RejectInvalid,
            _ => status is >= 200 and <= 299 ? Outcome.Store : Outcome.Undecided,
        };
}
