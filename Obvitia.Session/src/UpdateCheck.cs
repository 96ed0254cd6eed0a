/*
 * Checks for a newer Windows installer. FetchAndDecideAsync downloads the manifest and passes its
 * text to Decide. Decide requires schema 1, a build above the current one, and a
 * platforms.windows.installer.url that passes IsAllowedDownloadUrl. A network error, a non-success
 * status, malformed JSON, a missing field or a rejected URL each yields null, so callers only see
 * an available update or nothing.
 */
using System.Net.Http;
using System.Text.Json;

namespace Obvitia.Session;

/// <summary>
/// 启动更新检查。
///
/// manifest 形如 <c>{ schema, build, version, platforms }</c>。
/// 网络失败一律静默：别阻断会议。
/// </summary>
public static class UpdateCheck
{
    /// <summary>解析成功的契约版本。</summary>
    public const int Schema = 1;

    /// <summary>纯解析：解出更新指针；<b>build &lt;= current → null</b>（已经最新）。
    /// 失败 / 下载 URL 不可信 → null。</summary>
    public static Available? Decide(
        string manifestJson,
        int currentBuild,
        IReadOnlyList<string>? allowedHosts = null)
    {
        allowedHosts ??= AppConfig.DownloadHosts;

        JsonDocument doc;
        // Only JsonException is caught here, so malformed text yields null.
        try { doc = JsonDocument.Parse(manifestJson); }
        catch (JsonException) { return null; }

        using (doc)
        {
            var root = doc.RootElement;
            // A root that is an array, string or number is rejected rather than searched.
            if (root.ValueKind != JsonValueKind.Object) return null;

            if (!root.TryGetProperty("schema", out var schemaEl)
                || !TryInt(schemaEl, out var schema) || schema != Schema)
                return null;

            if (!root.TryGetProperty("build", out var buildEl)
                || !TryInt(buildEl, out var build))
                return null;

            // Equal builds count as current: with currentBuild 42, builds 41 and 42 give null and
            // 43 proceeds.
            if (build <= currentBuild) return null;

            // The version is optional. An absent or non-string version stays null without
            // rejecting the manifest.
            string? version = null;
            if (root.TryGetProperty("version", out var versionEl)
                && versionEl.ValueKind == JsonValueKind.String)
                version = versionEl.GetString();

            if (!root.TryGetProperty("platforms", out var plat)
                || plat.ValueKind != JsonValueKind.Object)
                return null;
            if (!plat.TryGetProperty("windows", out var win)
                || win.ValueKind != JsonValueKind.Object)
                return null;
            if (!win.TryGetProperty("installer", out var inst)
                || inst.ValueKind != JsonValueKind.Object)
                return null;
            if (!inst.TryGetProperty("url", out var urlEl)
                || urlEl.ValueKind != JsonValueKind.String)
                return null;

            var url = urlEl.GetString();
            if (string.IsNullOrEmpty(url) || !IsAllowedDownloadUrl(url, allowedHosts))
                return null;

            return new Available(build, version, url);
        }
    }

    /// <summary>下载 URL 判据：绝对 https、主机在白名单内、不带用户信息。</summary>
    public static bool IsAllowedDownloadUrl(string url, IReadOnlyList<string>? allowedHosts = null)
    {
        allowedHosts ??= AppConfig.DownloadHosts;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps) return false;
        // The host must equal a list entry by ordinal comparison. There is no suffix or subdomain
        // matching.
        if (!allowedHosts.Any(h => string.Equals(u.Host, h, StringComparison.Ordinal)))
            return false;
        if (!string.IsNullOrEmpty(u.UserInfo)) return false;
        return true;
    }

    /// <summary>取 manifest 并解析。失败 / 网络问题 → null。</summary>
    public static async Task<Available?> FetchAndDecideAsync(
        int currentBuild,
        HttpClient? http = null,
        string? manifestUrl = null,
        CancellationToken ct = default)
    {
        // own records whether this method created the client, so only that client is disposed and
        // a caller's client stays open.
        var own = http is null;
        http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        try
        {
            using var resp = await http
                .GetAsync(manifestUrl ?? AppConfig.UpdateManifestUrl, ct)
                .ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // No host list is passed here, so the default download hosts apply.
            return Decide(json, currentBuild);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    private static bool TryInt(JsonElement el, out int value)
    {
        value = 0;
        // A fractional value or one outside the int range fails TryGetInt32, so "build": 1.5
        // rejects the manifest.
        return el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value);
    }

    /// <summary>一个可用更新：安装器的解析结果。</summary>
    public sealed record Available(int Build, string? Version, string Url);
}
