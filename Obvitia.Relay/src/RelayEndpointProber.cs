using System.Diagnostics;

namespace Obvitia.Relay;

/// <summary>
/// Outcome of probing one relay endpoint.
/// </summary>
/// <param name="Status">HTTP status code when the endpoint responded (any code, not just 2xx).</param>
/// <param name="LatencyMs">Wall-clock ms of the request that produced this result; on timeout, the ms waited.</param>
/// <param name="TimedOut">True when the endpoint did not respond within the budget (treated as dead).</param>
public readonly record struct ProbeResult(int? Status, long LatencyMs, bool TimedOut)
{
    public static ProbeResult Responded(int status, long latencyMs) => new(status, latencyMs, false);
    public static ProbeResult Timeout(long waitedMs) => new(null, waitedMs, true);
    public static ProbeResult Failed(long latencyMs) => new(null, latencyMs, false);

    /// <summary>Healthy = responded with a 2xx status within the timeout.</summary>
    public bool IsHealthy => !TimedOut && Status is int s && s is >= 200 and <= 299;
}

/// <summary>
/// Order relay endpoints for the login attempt by measured health, instead of
/// trusting the first one. Pure ordering logic (unit-testable); see
/// <see cref="RelayEndpointProber"/> for the network.
/// </summary>
public static class EndpointProbeOrdering
{
    /// <summary>
    /// Healthy endpoints (by ascending latency) first, then the unhealthy ones
    /// in their original table order as a last resort. If nothing measured
    /// healthy and a previous order is cached, fall back to that cache;
    /// otherwise return the table order unchanged.
    /// </summary>
    public static IReadOnlyList<string> Order(
        IReadOnlyList<string> table,
        IReadOnlyDictionary<string, ProbeResult> results,
        IReadOnlyList<string>? cachedOrder)
    {
        var healthy = new List<(string Endpoint, long LatencyMs)>();
        var unhealthy = new List<string>();
        foreach (var endpoint in table)
        {
            // An endpoint with no result is treated as unhealthy, the same as one that failed or
            // timed out.
            if (results.TryGetValue(endpoint, out var r) && r.IsHealthy)
            {
                healthy.Add((endpoint, r.LatencyMs));
            }
            else
            {
                unhealthy.Add(endpoint);
            }
        }

        if (healthy.Count > 0)
        {
            // OrderBy is stable, so healthy endpoints with equal latency keep their table order;
            // unhealthy ones follow in table order.
            return healthy.OrderBy(static h => h.LatencyMs).Select(static h => h.Endpoint).Concat(unhealthy).ToList();
        }

        // The cache is consulted only when nothing measured healthy, so one healthy probe always
        // overrides the cached order.
        return FromCache(table, cachedOrder);
    }

    /// <summary>True when at least one endpoint probed healthy (drives whether to persist the cache).</summary>
    public static bool AnyHealthy(IReadOnlyDictionary<string, ProbeResult> results) =>
        results.Values.Any(static r => r.IsHealthy);

    private static IReadOnlyList<string> FromCache(IReadOnlyList<string> table, IReadOnlyList<string>? cachedOrder)
    {
        if (cachedOrder == null || cachedOrder.Count == 0)
        {
            return table.ToList();
        }

        // Trust the cache only for endpoints still present in the canonical
        // table, then append any the cache missed so a new region is not dropped.
        var tableSet = new HashSet<string>(table, StringComparer.Ordinal);
        var ordered = new List<string>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var endpoint in cachedOrder)
        {
            // Cached entries not in the current table are dropped, and duplicates in the cache are
            // placed once.
            if (tableSet.Contains(endpoint) && placed.Add(endpoint))
            {
                ordered.Add(endpoint);
            }
        }

        // Example: table [a,b,c] with cache [c,x,a] gives [c,a,b].
        foreach (var endpoint in table)
        {
            if (placed.Add(endpoint))
            {
                ordered.Add(endpoint);
            }
        }

        return ordered;
    }
}

/// <summary>
/// Active health-check for relay endpoints: GET the per-endpoint
/// <c>/healthz</c> in parallel, cap each request at a hard timeout, and treat
/// a 2xx reply as healthy.
/// </summary>
public sealed class RelayEndpointProber : IDisposable
{
    public const string HealthzPath = "/healthz";

    /// <summary>Budget per endpoint.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMilliseconds(2000);

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    /// <summary>
    /// Build the handler used for probing. Redirects are not followed.
    /// </summary>
    public static HttpClientHandler DefaultHandler() => new()
    {
        AllowAutoRedirect = false,
    };

    /// <param name="handler">Optional handler (test seam); defaults to <see cref="DefaultHandler"/>.</param>
    public RelayEndpointProber(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        _http = new HttpClient(handler ?? DefaultHandler());
        // Per-request timeouts come from the linked token, not the client, so
        // the shared HttpClient can stay long-lived without a global timeout.
        _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>
    /// Probe every endpoint concurrently. Returns a map keyed by endpoint with
    /// its outcome; cancellation is honored per request.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ProbeResult>> ProbeAllAsync(
        IReadOnlyList<string> endpoints, CancellationToken ct = default)
    {
        // All probes start before any is awaited, so the total wait is about the slowest probe, at
        // most around _timeout, not the sum.
        var tasks = endpoints.Select(e => ProbeOneAsync(e, ct)).ToArray();
        var probed = await Task.WhenAll(tasks);

        var map = new Dictionary<string, ProbeResult>(StringComparer.Ordinal);
        // Task.WhenAll keeps input order, so probed[i] belongs to endpoints[i]; a duplicate
        // endpoint just overwrites its own entry.
        for (var i = 0; i < endpoints.Count; i++)
        {
            map[endpoints[i]] = probed[i];
        }

        return map;
    }

    private async Task<ProbeResult> ProbeOneAsync(string endpoint, CancellationToken outer)
    {
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var baseUri))
        {
            return ProbeResult.Failed(0);
        }

        var sw = Stopwatch.StartNew();
        // Linking to the outer token means a caller's cancellation aborts the probe as well as the
        // local timeout.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(outer);
        try
        {
            linked.CancelAfter(_timeout);
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, HealthzPath));
            // ResponseHeadersRead returns once the status line and headers arrive, so latency
            // measures time to headers and the body is never read.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, linked.Token);

            // Any HTTP status means the endpoint is reachable and serving; only
            // a 2xx counts as healthy.
            return ProbeResult.Responded((int)resp.StatusCode, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (linked.IsCancellationRequested && !outer.IsCancellationRequested)
        {
            // Our own timeout cap fired (the caller did not cancel): treat as a
            // hard failure so the endpoint drops to the unhealthy tail.
            return ProbeResult.Timeout(sw.ElapsedMilliseconds);
        }
        catch (Exception) when (!outer.IsCancellationRequested)
        {
            // Network, TLS and DNS errors all land here; the endpoint is not timed out but has no
            // status, so it ranks unhealthy. A caller's cancellation is not caught.
            return ProbeResult.Failed(sw.ElapsedMilliseconds);
        }
    }

    public void Dispose() => _http.Dispose();
}
