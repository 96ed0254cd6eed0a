using System.Net;
using Obvitia.Relay;

namespace Obvitia.Tests.Relay;

public class RelayEndpointTests
{
    [Theory]
    [InlineData("https://eu.relaynet.example/", true)]
    [InlineData("https://EU.RelayNet.Example./x", true)]
    [InlineData("http://eu.relaynet.example", false)]
    [InlineData("https://relaynet.example", false)]
    [InlineData("https://evilrelaynet.example", false)]
    [InlineData("https://u:p@eu.relaynet.example", false)]
    [InlineData("not a uri", false)]
    public void Allowlist_takes_https_subdomains_without_credentials(string raw, bool allowed)
        => Assert.Equal(allowed, RelayEndpointAllowlist.IsAllowed(raw));

    [Fact]
    public void Table_accepts_only_sanitized_canonical_endpoints_and_resets()
    {
        var accepted = RelayEndpointTable.Accept(
            [" https://A.relaynet.example:443/path?q ", "http://b.relaynet.example", "https://c.relaynet.example:8443/"]);
        Assert.Equal(["https://a.relaynet.example", "https://c.relaynet.example:8443"], accepted);
        Assert.Same(accepted, RelayEndpointTable.Current);
        RelayEndpointTable.Reset();
        Assert.Empty(RelayEndpointTable.Current);
    }

    [Fact]
    public void Ordering_puts_healthy_by_latency_then_the_rest_in_table_order()
    {
        var results = new Dictionary<string, ProbeResult>
        {
            ["a"] = ProbeResult.Responded(500, 1),
            ["b"] = ProbeResult.Responded(204, 90),
            ["c"] = ProbeResult.Responded(200, 10),
            ["d"] = ProbeResult.Timeout(2000),
        };
        Assert.Equal(["c", "b", "a", "d", "e"], EndpointProbeOrdering.Order(["a", "b", "c", "d", "e"], results, ["e"]));
        Assert.True(EndpointProbeOrdering.AnyHealthy(results));
    }

    [Fact]
    public void Ordering_without_a_healthy_endpoint_falls_back_to_the_cache_then_the_table()
    {
        var none = new Dictionary<string, ProbeResult> { ["a"] = ProbeResult.Failed(3) };
        Assert.Equal(["c", "a", "b"], EndpointProbeOrdering.Order(["a", "b", "c"], none, ["c", "x", "a", "c"]));
        Assert.Equal(["a", "b"], EndpointProbeOrdering.Order(["a", "b"], none, null));
        Assert.False(EndpointProbeOrdering.AnyHealthy(none));
    }

    sealed class HostHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            Assert.Equal(RelayEndpointProber.HealthzPath, r.RequestUri!.AbsolutePath);
            return r.RequestUri.Host switch
            {
                "up.test" => new HttpResponseMessage(HttpStatusCode.OK),
                "sick.test" => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
                "slow.test" => await Task.Delay(Timeout.Infinite, ct).ContinueWith(_ => new HttpResponseMessage(), ct),
                _ => throw new HttpRequestException("dns"),
            };
        }
    }

    [Fact]
    public async Task Prober_reports_status_timeout_and_failure_per_endpoint()
    {
        using var prober = new RelayEndpointProber(new HostHandler(), TimeSpan.FromMilliseconds(200));
        var r = await prober.ProbeAllAsync(["https://up.test", "https://sick.test", "https://slow.test", "https://gone.test", "::"]);
        Assert.True(r["https://up.test"].IsHealthy);
        Assert.Equal(503, r["https://sick.test"].Status);
        Assert.False(r["https://sick.test"].IsHealthy);
        Assert.True(r["https://slow.test"].TimedOut);
        Assert.Equal(ProbeResult.Failed(0) with { LatencyMs = r["https://gone.test"].LatencyMs }, r["https://gone.test"]);
        Assert.Equal(ProbeResult.Failed(0), r["::"]);
    }

    [Fact]
    public void Prompt_card_model_is_fixed_by_upstream_else_the_selection()
    {
        Assert.Equal("gpt-5.6-luna", PromptCardModel.Resolve(" OpenAI ", "mine"));
        Assert.Equal("claude-haiku-4-5", PromptCardModel.Resolve("anthropic", null));
        Assert.Equal("mine", PromptCardModel.Resolve("other", "mine"));
        Assert.Null(PromptCardModel.Resolve(null, "  "));
        Assert.Equal("max_completion_tokens", PromptCardModel.TokenLimitKey("OPENAI"));
        Assert.Equal("max_tokens", PromptCardModel.TokenLimitKey("deepseek"));
    }
}
