/*
 * Builds the stub app with one invite code, a chat upstream and a token limit, binds it to
 * loopback port 0 and, after start, reads the actual address back from Urls into BaseUrl.
 */
using Microsoft.AspNetCore.Builder;
using Obvitia.Stubs;

namespace Obvitia.Tests.Stubs;

/// <summary>The stubs app, started in-process on a free loopback port, shared by a test class.</summary>
public sealed class StubsFixture : IAsyncLifetime
{
    public const string InviteCode = "test-invite";
    WebApplication? _app;
    public Uri BaseUrl { get; private set; } = null!;
    /// <summary>
    /// Swaps the scheme to ws and appends SonioxPath; it only works once InitializeAsync has set
    /// BaseUrl.
    /// </summary>
    public Uri SonioxEndpoint => new(BaseUrl.ToString().Replace("http://", "ws://").TrimEnd('/') + StubServer.SonioxPath);

    public async Task InitializeAsync()
    {
        _app = StubServer.Build([], new Dictionary<string, string?>
        {
            ["Stubs:InviteCodes:0"] = InviteCode,
            ["Stubs:ChatUpstream"] = "deepseek",
            ["Stubs:TokenLimit"] = "5000",
        });
        _app.Urls.Add("http://127.0.0.1:0");
        await _app.StartAsync();
        // The trailing slash lets relative request paths resolve under the base address.
        BaseUrl = new Uri(_app.Urls.First() + "/");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
