/*
 * Pins down the pure decision rules around a session: invite-link parsing and launch hand-off, and
 * invite and start-failure classification by status, error code and expiry. It also covers
 * update-manifest acceptance, reconnect backoff and rebuild streaks, window and card layout
 * choices, relay endpoint failover, and the capped self-heal after prompt-card failures. Every
 * rule is fed fixed inputs and a fixed clock, and the async runners get lambdas instead of a
 * relay. As a result the outcomes are deterministic and none of the tests need a network or a
 * file.
 */
using System.Net;
using Obvitia.Relay;
using Obvitia.Session;
using Obvitia.Session.Archive;

namespace Obvitia.Tests.Session;

public class SessionRulesTests
{
    /// <summary>
    /// Only the upstream, model and expiry vary; the remaining fields are fixed filler that none of
    /// these rules inspects in the shown assertions.
    /// </summary>
    static Entitlement Ent(string upstream, string model = "", string? expires = null) =>
        new("s", "p", model, upstream, false, new QuotaInfo(0, new TokenQuota(1, 0, 1), 0, 0), expires);

    [Fact]
    public void Invite_links_carry_a_normalized_code()
    {
        const string code = "reltok_abcdefghijklm";
        Assert.Equal(code, InviteDeepLink.CodeFrom(InviteDeepLink.LinkFor(code)));
        // Scheme and host match regardless of case, other query parameters are ignored, and
        // percent-encoded spaces around the code are trimmed away.
        Assert.Equal(code, InviteDeepLink.CodeFrom($"OBVITIA://INVITE?x=1&code=%20{code}%20"));
        // A code shorter than the full length is rejected, as is a link with a different scheme or
        // a code parameter without a value.
        Assert.Null(InviteDeepLink.CodeFrom("obvitia://invite?code=reltok_short"));
        Assert.Null(InviteDeepLink.CodeFrom($"https://invite?code={code}"));
        Assert.Null(InviteDeepLink.CodeFrom("obvitia://invite?code"));
        // A space inside the code cannot be trimmed, so normalization returns null.
        Assert.Null(InviteDeepLink.NormalizeCode("reltok_abc defghijklm"));
        // A valid code while another instance is running is handed off to it; with no code the
        // launch proceeds normally even if an instance runs.
        Assert.Equal(DeepLinkLaunchAction.HandOffToRunningInstance, DeepLinkLaunch.Decide(code, true));
        Assert.Equal(DeepLinkLaunchAction.Normal, DeepLinkLaunch.Decide(null, true));
    }

    [Fact]
    public async Task Invite_probe_judges_expiry_and_relay_failures()
    {
        var now = new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);
        Assert.Equal(InviteProbe.Verdict.Ok, InviteProbe.Decide(200, null, null, now));
        // An expiry whose offset converts to exactly the current instant already counts as
        // expired, while one 1.5 s later is still Ok.
        Assert.Equal(InviteProbe.Verdict.Expired, InviteProbe.Decide(200, null, "2026-12-14T10:00:00+02:00", now));
        Assert.Equal(InviteProbe.Verdict.Ok, InviteProbe.Decide(200, null, "2026-12-14T08:00:01.5Z", now));
        // An expiry that does not parse gives Unknown instead of guessing.
        Assert.Equal(InviteProbe.Verdict.Unknown, InviteProbe.Decide(200, null, "tomorrow", now));
        Assert.Equal(InviteProbe.Verdict.Invalid, InviteProbe.Decide(401, null, null, now));
        // A 403 counts as expiry when its error code says so; a 503 stays Unknown because the
        // invite itself was not judged.
        Assert.Equal(InviteProbe.Verdict.Expired, InviteProbe.Decide(403, "invite_code_expired", null, now));
        Assert.Equal(InviteProbe.Verdict.Unknown, InviteProbe.Decide(503, null, null, now));
        // RunAsync maps an entitlement with a past expiry to Expired, a 401 RelayException to
        // Invalid and a transport exception to Unknown.
        Assert.Equal(InviteProbe.Verdict.Expired, await InviteProbe.RunAsync(() => Task.FromResult(Ent("x", expires: "2026-01-01T00:00:00Z")), now));
        Assert.Equal(InviteProbe.Verdict.Invalid, await InviteProbe.RunAsync(() => throw new RelayException(HttpStatusCode.Unauthorized, "invite_code_invalid", "no"), now));
        Assert.Equal(InviteProbe.Verdict.Unknown, await InviteProbe.RunAsync(() => throw new HttpRequestException(), now));
        // Unlike the probe, validation stores a code that gets 200 even with an unreadable expiry;
        // status 0 leaves it undecided.
        Assert.Equal(InviteCodeValidation.Outcome.Store, InviteCodeValidation.Judge(200, null, "bad", now));
        Assert.Equal(InviteCodeValidation.Outcome.Undecided, InviteCodeValidation.Judge(0, null, null, now));
        Assert.Equal(InviteCodeValidation.Outcome.RejectInvalid, InviteCodeValidation.Judge(401, null, null, now));
        Assert.Equal(StartFailureKind.ServerError, StartFailureMessage.Classify(502, null, false));
        // With no status and the flag set, the failure is classified as transport even though the
        // error code names an invalid invite.
        Assert.Equal(StartFailureKind.Transport, StartFailureMessage.Classify(null, "invite_code_invalid", true));
    }

    [Fact]
    public void Update_check_takes_only_newer_https_builds_from_allowed_hosts()
    {
        // Five dollar signs make single, double, triple and quadruple braces literal JSON, so only
        // the quintuple-braced holes are interpolated.
        static string Manifest(int build, string url, int schema = 1) =>
            $$$$$"""{"schema":{{{{{schema}}}}},"build":{{{{{build}}}}},"version":"1.2","platforms":{"windows":{"installer":{"url":"{{{{{url}}}}}"}}}}""";
        // Accepted only when the manifest build exceeds the running build (5 over 4), schema is 1,
        // and the installer URL is https on an allowed host.
        Assert.Equal(new UpdateCheck.Available(5, "1.2", "https://download.relaynet.example/a.exe"),
            UpdateCheck.Decide(Manifest(5, "https://download.relaynet.example/a.exe"), 4));
        // An equal build, plain http, a foreign host, schema 2 or unparseable JSON each yield null
        // instead of an exception.
        Assert.Null(UpdateCheck.Decide(Manifest(4, "https://download.relaynet.example/a.exe"), 4));
        Assert.Null(UpdateCheck.Decide(Manifest(5, "http://download.relaynet.example/a.exe"), 4));
        Assert.Null(UpdateCheck.Decide(Manifest(5, "https://evil.example/a.exe"), 4));
        Assert.Null(UpdateCheck.Decide(Manifest(5, "https://download.relaynet.example/a.exe", schema: 2), 4));
        Assert.Null(UpdateCheck.Decide("{", 4));
        // Credentials in the URL disqualify it even on the allowed host, and a caller-supplied
        // host list can allow another host.
        Assert.False(UpdateCheck.IsAllowedDownloadUrl("https://u:p@download.relaynet.example/a.exe"));
        Assert.True(UpdateCheck.IsAllowedDownloadUrl("https://mine.test/a", ["mine.test"]));
    }

    [Fact]
    public async Task Backoff_grows_to_the_cap_and_retries_up_to_the_limit()
    {
        // An identity jitter makes the delays exact so they can be compared.
        var b = new ReconnectBackoff(jitter: ms => ms);
        // Delays double from 1000 ms and stop at the 4000 ms cap; attempt 5000 still yields 4000
        // ms.
        Assert.Equal([1000L, 2000L, 4000L, 4000L], Enumerable.Range(0, 4).Select(b.DelayMs));
        Assert.Equal(4000, b.DelayMs(5000));
        var waits = new List<long>();
        var calls = 0;
        // Two failures then a success: the sleeps are 1000 and 2000 ms, and the result comes back
        // with three calls made.
        var ok = await b.RunAsync(() => ++calls < 3 ? throw new IOException() : Task.FromResult("up"), sleep: ms => { waits.Add(ms); return Task.CompletedTask; });
        Assert.Equal(("up", 3), (ok, calls));
        Assert.Equal([1000L, 2000L], waits);
        var failures = new List<(int, bool)>();
        await Assert.ThrowsAsync<IOException>(() => b.RunAsync<int>(() => throw new IOException(), onFailure: (n, _, retry) => failures.Add((n, retry)), sleep: _ => Task.CompletedTask));
        // With every call failing, the callback reports each attempt and whether another follows;
        // the third reports no retry and its exception is rethrown.
        Assert.Equal([(1, true), (2, true), (3, false)], failures);
        Assert.Throws<ArgumentOutOfRangeException>(() => new ReconnectBackoff(maxAttempts: 0));

        var streak = new ReconnectStreak(b);
        Assert.True(streak.NoteRebuildStarting(0));
        streak.NoteRebuilt(100);
        Assert.True(streak.NoteRebuildStarting(200));
        Assert.True(streak.NoteRebuildStarting(300));
        // Rebuilds close together keep counting even after NoteRebuilt, so the fourth in the run
        // is refused; one after a long gap starts a new streak of one.
        Assert.False(streak.NoteRebuildStarting(400));
        Assert.True(streak.NoteRebuildStarting(10_000));
        Assert.Equal(1, streak.Streak);
    }

    [Fact]
    public void Window_policy_pane_style_and_cards_layout()
    {
        // The policy applies only while in a meeting; outside one it is None whatever the flags.
        Assert.Equal(new WindowPolicy(true, true), WindowPolicy.For(true, true, inMeeting: true));
        Assert.Equal(WindowPolicy.None, WindowPolicy.For(true, true, inMeeting: false));
        Assert.False(ScreenCaptureExclusion.ShouldExclude(false, true));
        // Wire values are trimmed and matched without case, null falls back to Window, and writing
        // gives lowercase.
        Assert.Equal(FloatingPaneStyle.Off, FloatingPaneStyleExtensions.FromWire(" OFF "));
        Assert.Equal(FloatingPaneStyle.Window, FloatingPaneStyleExtensions.FromWire(null));
        Assert.Equal("off", FloatingPaneStyle.Off.Wire());
        // With cards off: not ready but floating gives Share, ready and docked gives Strip, ready
        // and floating gives None.
        Assert.Equal(CardsSlot.Share, CardsOffLayout.Slot(cardsOn: false, cardsReady: false, cardsFloating: true));
        Assert.Equal(CardsSlot.Strip, CardsOffLayout.Slot(false, true, false));
        Assert.Equal(CardsSlot.None, CardsOffLayout.Slot(false, true, true));
        // The divider moves only in the Share slot with no pane maximized; a null maximization is
        // an argument error.
        Assert.True(CardsOffLayout.DividerDraggable(CardsSlot.Share, new PaneMaximization.None()));
        Assert.False(CardsOffLayout.DividerDraggable(CardsSlot.Share, new PaneMaximization.Cards()));
        Assert.False(CardsOffLayout.DividerDraggable(CardsSlot.Strip, new PaneMaximization.None()));
        Assert.Throws<ArgumentNullException>(() => CardsOffLayout.DividerDraggable(CardsSlot.Share, null!));
    }

    [Fact]
    public void Relay_rotation_switches_after_two_transport_failures()
    {
        var rotation = new RelayEndpointRotation(new Uri("https://a.test/"), new Uri("https://b.test/"));
        var decider = new EndpointFailoverDecider();
        // Transport failures count toward a switch: InvalidOperationException neither counts nor
        // resets, so the TaskCanceledException that follows is the second failure.
        Assert.False(decider.Note(new HttpRequestException()));
        Assert.False(decider.Note(new InvalidOperationException()));
        Assert.True(decider.Note(new TaskCanceledException()));
        Assert.True(rotation.Advance());
        Assert.Equal(("https://b.test/", false), (rotation.Current.ToString(), rotation.IsOnPrimary));
        decider.Note(new HttpRequestException());
        // Success clears the count, so the next transport failure starts over and does not switch.
        decider.NoteSuccess();
        Assert.False(decider.Note(new HttpRequestException()));
        // A rotation with a single endpoint has nowhere to advance.
        Assert.False(new RelayEndpointRotation(new Uri("https://a.test/")).Advance());
    }

    [Fact]
    public async Task Card_failures_heal_upstream_drift_at_most_three_times()
    {
        // The upstream marker is appended for the 502 case, while 404 gives the plain code even
        // when upstream is passed.
        Assert.Equal("http-502-upstream", PromptCardFailureCode.Of(new RelayException(HttpStatusCode.BadGateway, "x", "m", "upstream")));
        Assert.Equal("http-404", PromptCardFailureCode.Http(404, "upstream"));
        var runner = new UpstreamDriftHealRunner();
        var current = PromptCardModel.Resolve(Ent("openai")).Routing;
        var adopted = 0;
        // A 500 does not start a heal; a 404 whose fetched upstream matches the current one, or
        // names an unknown upstream, leaves routing unchanged, and a failed fetch is reported
        // without adopting anything.
        Assert.Equal(UpstreamDriftHealRunner.Outcome.NotStarted, await runner.OnCardFailureAsync("http-500", () => current, () => Task.FromResult(Ent("deepseek")), _ => adopted++));
        Assert.Equal(UpstreamDriftHealRunner.Outcome.Unchanged, await runner.OnCardFailureAsync("http-404", () => current, () => Task.FromResult(Ent("openai")), _ => adopted++));
        Assert.Equal(UpstreamDriftHealRunner.Outcome.Unchanged, await runner.OnCardFailureAsync("http-404", () => current, () => Task.FromResult(Ent("other")), _ => adopted++));
        Assert.Equal(UpstreamDriftHealRunner.Outcome.FetchFailed, await runner.OnCardFailureAsync("http-404", () => current, () => throw new HttpRequestException(), _ => adopted++));
        // The current routing never changes here, so each 404 still sees drift; three rebuilds
        // adopt the new entitlement, and the fourth is not started, leaving the adopt count at 3.
        for (var i = 0; i < 3; i++)
            Assert.Equal(UpstreamDriftHealRunner.Outcome.Rebuilt, await runner.OnCardFailureAsync("http-404", () => current, () => Task.FromResult(Ent("deepseek")), _ => adopted++));
        Assert.Equal(UpstreamDriftHealRunner.Outcome.NotStarted, await runner.OnCardFailureAsync("http-404", () => current, () => Task.FromResult(Ent("anthropic")), _ => adopted++));
        Assert.Equal(3, adopted);
        Assert.Equal(new PromptCardModel.ChatRouting("deepseek", "deepseek-v4-flash", "max_tokens"), PromptCardModel.Resolve(Ent("deepseek")).Routing);
    }
}
