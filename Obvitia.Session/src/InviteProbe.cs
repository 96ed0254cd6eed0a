/*
 * Turns an invite-code probe into one of four verdicts. Decide reads the expiry timestamp for 2xx
 * responses and hands other statuses to StartFailureMessage.Classify, where status 0 stands for a
 * transport failure. RunAsync awaits the supplied entitlement fetch and feeds its result, or the
 * caught exception, into Decide, so fetch errors never escape it.
 */
using Obvitia.Relay;

namespace Obvitia.Session;

/// <summary>
/// 邀请码探测的裁决。
///
/// 裁决逻辑是纯函数；<see cref="RunAsync"/> 只负责把结果或异常转进 <see cref="Decide"/>，
/// 测试不需要搭 HTTP 服务器。
/// </summary>
public static class InviteProbe
{
    public enum Verdict
    {
        /// <summary>2xx 且没有过期时间，或过期时间晚于 now。</summary>
        Ok,
        /// <summary>服务器拒绝了邀请码。</summary>
        Invalid,
        /// <summary>邀请码已过期。</summary>
        Expired,
        /// <summary>网络 / 5xx / 畸形响应——未知。</summary>
        Unknown,
    }

    /// <summary>2xx 看过期时间；其余按状态码与错误码分类。</summary>
    public static Verdict Decide(int status, string? code, string? inviteCodeExpiresAt, DateTimeOffset now)
    {
        if (status is >= 200 and <= 299)
        {
            if (inviteCodeExpiresAt is null) return Verdict.Ok;
            if (!TryParseIso8601(inviteCodeExpiresAt, out var expiry)) return Verdict.Unknown;
            // An expiry equal to now counts as expired: with now at 12:00:00 UTC, an expiry of
            // 12:00:00Z gives Expired.
            return expiry <= now ? Verdict.Expired : Verdict.Ok;
        }

        // Status 0 reaches the classifier as a null status with isTransport set, so it never sees
        // a fake HTTP code.
        var fail = StartFailureMessage.Classify(status == 0 ? null : status, code, isTransport: status == 0);
        return fail switch
        {
            StartFailureKind.BadInviteCode => Verdict.Invalid,
            StartFailureKind.InviteCodeExpired => Verdict.Expired,
            _ => Verdict.Unknown,
        };
    }

    /// <summary>
    /// 严格的 ISO 8601 解析：带 <c>Z</c> 或带偏移，小数秒可选，结果归一到 UTC。形状不符一律 <c>false</c>
    /// （得到 <c>Unknown</c>，<b>绝不</b> <c>Expired</c>——畸形是未知，不是过期）。
    /// </summary>
    internal static bool TryParseIso8601(string raw, out DateTimeOffset value)
    {
        // Each offset style, 'Z' or a numeric offset, is accepted with and without fractional
        // seconds of up to seven digits. Shapes such as a missing seconds field fail to parse.
        string[] formats =
        [
            "yyyy-MM-dd'T'HH:mm:ss'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            "yyyy-MM-dd'T'HH:mm:sszzz",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz",
        ];
        // AdjustToUniversal converts a parsed offset to UTC, so 20:00+08:00 becomes 12:00 UTC.
        // AssumeUniversal only applies when no offset is parsed.
        return DateTimeOffset.TryParseExact(
            raw.Trim(), formats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out value);
    }

    /// <summary>
    /// 取一次 entitlement。成功按 2xx 裁决；<see cref="RelayException"/> 按状态码与错误码分类；
    /// 其余异常按状态 0（传输失败）裁决。
    /// </summary>
    public static async Task<Verdict> RunAsync(
        Func<Task<Entitlement>> getEntitlement,
        DateTimeOffset now)
    {
        try
        {
            var entitlement = await getEntitlement();
            // A successful fetch is judged as status 200 carrying the entitlement's expiry, so a
            // past expiry still yields Expired.
            return Decide(200, null, entitlement.InviteCodeExpiresAt, now);
        }
        catch (RelayException ex)
        {
            // No expiry is available from a RelayException, so only its status and error code
            // decide.
            return Decide((int)ex.StatusCode, ex.Code, null, now);
        }
        catch (Exception)
        {
            return Decide(0, null, null, now);
        }
    }
}
