using System.Text.Json;

namespace Obvitia.Relay;

/// <summary>
/// Allowlist for relay endpoints. Anything coming back from the desktop login
/// response gets filtered before it is used.
/// </summary>
public static class RelayEndpointAllowlist
{
    public static readonly IReadOnlyList<string> AllowedHostSuffixes = [".relaynet.example"];

    /// <summary>Suffix match only, on the lower-cased host with any trailing dot
    /// removed. The suffixes carry a leading dot, so the bare apex domain is
    /// not accepted.</summary>
    public static bool HostMatches(string raw)
    {
        // Lower-casing before the ordinal suffix test makes the match case-insensitive; trailing
        // dots are stripped so "a.relaynet.example." matches too.
        var host = raw.ToLowerInvariant().TrimEnd('.');
        if (host.Length == 0)
        {
            return false;
        }
        // The suffixes begin with a dot, so "evilrelaynet.example" fails, and so does
        // "relaynet.example" itself.
        return AllowedHostSuffixes.Any(s => host.EndsWith(s, StringComparison.Ordinal));
    }

    public static bool IsAllowed(string raw)
    {
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        // A URI carrying `user:pass@` credentials is never accepted.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }
        return HostMatches(uri.Host);
    }

    /// <summary>
    /// Canonical form persisted and placed in the table: lower-cased host,
    /// no trailing slash / path / query / fragment, default port dropped.
    /// Returns <c>null</c> when the input is not a valid absolute URI.
    /// </summary>
    public static string? Canonicalized(string raw)
    {
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        var host = uri.Host.ToLowerInvariant().TrimEnd('.');
        var port = uri.IsDefaultPort ? "" : $":{uri.Port}";
        return "https://" + host + port;
    }

    /// <summary>
    /// Normalized `Host` of an absolute URI string — lower-cased, trailing-dot
    /// stripped. `null` when the input is not a valid absolute URI.
    /// </summary>
    public static string? NormalizedHost(string raw)
    {
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }
        return uri.Host.ToLowerInvariant().TrimEnd('.');
    }

    /// <summary>
    /// Keep only allowed https endpoints with a well-formed URI and coerce each
    /// entry to its canonical form, preserving order.
    /// </summary>
    public static IReadOnlyList<string> Sanitize(IEnumerable<string> raw)
    {
        // Filtering runs on the raw string and canonicalizing re-parses it, so both must apply the
        // same Trim and Uri parsing; output keeps input order and does not remove duplicates.
        return raw
            .Where(static s => IsAllowed(s))
            .Select(static s => Canonicalized(s))
            .Where(static c => c != null)
            .Select(static c => c!)
            .ToList();
    }

    public static IReadOnlyList<string> Strings(IReadOnlyList<JsonElement>? raw)
    {
        return raw == null
            ? []
            : raw.Where(static e => e.ValueKind == JsonValueKind.String).Select(static e => e.GetString()!).ToList();
    }
}
