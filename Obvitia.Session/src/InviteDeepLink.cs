namespace Obvitia.Session;

/// <summary>
/// <c>obvitia://invite?code={reltok_xxx}</c> 的纯解析与拼接。
///
/// 这里不依赖任何宿主；平台适配只留薄壳转发。
/// </summary>
public static class InviteDeepLink
{
    public const string Scheme = "obvitia";
    public const string Host = "invite";

    /// <summary>
    /// 只做形状校验：trim 后以 <c>reltok_</c> 开头、长度至少 20、且不含任何空白。
    /// </summary>
    public static string? NormalizeCode(string? raw)
    {
        var code = (raw ?? string.Empty).Trim();
        if (!code.StartsWith("reltok_", StringComparison.Ordinal)) return null;
        // The length includes the seven-character prefix, so at least 13 characters must follow
        // "reltok_".
        if (code.Length < 20) return null;
        foreach (var ch in code)
        {
            if (char.IsWhiteSpace(ch)) return null;
        }
        return code;
    }

    /// <summary>
    /// 从一条 <c>obvitia://invite?...</c> 里挑出 code；不是 <c>obvitia://invite</c>、或没带合格 code 时返回 <c>null</c>。
    /// fail closed，绝不猜。
    /// </summary>
    public static string? CodeFrom(string url)
    {
        var trimmed = (url ?? string.Empty).Trim();
        if (trimmed.Length == 0) return null;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return null;
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        if (!string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase)) return null;

        // Uri.Query keeps its leading '?', so it is stripped before splitting into pairs.
        var query = uri.Query.TrimStart('?');
        if (query.Length == 0) return null;

        foreach (var pair in query.Split('&'))
        {
            var eq = pair.IndexOf('=');
            var key = eq < 0 ? pair : pair[..eq];
            // Only the first pair whose key is "code" (in any case) decides the result. A bare
            // "code", an empty value or a bad value returns null without looking at later pairs:
            // "?code=x&code=reltok_…" yields null.
            if (!string.Equals(key, "code", StringComparison.OrdinalIgnoreCase)) continue;
            return eq < 0 ? null : NormalizeCode(Uri.UnescapeDataString(pair[(eq + 1)..]));
        }
        return null;
    }

    /// <summary>
    /// 拼一条可复制的邀请深链。
    /// </summary>
    public static string LinkFor(string code) =>
        $"{Scheme}://{Host}?code={code}";
}
