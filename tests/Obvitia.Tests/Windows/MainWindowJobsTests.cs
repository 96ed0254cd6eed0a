/*
 * Replays the main window's jobs without any UI. The first test runs a MeetingSession on a fake
 * remote WAV against the stub relay, feeds each newly finalized line into PromptCardTriggerDriver
 * through a TriggerClock until the trigger fires, then requests a prompt card and exports the
 * transcript with the card's record. The second test starts on an unusable primary relay and
 * checks that EndpointFailoverDecider and RelayEndpointRotation switch to the stub only after the
 * second network failure. The environment collection keeps these tests from running in parallel
 * with others that set the same variables.
 */
using Obvitia.Cards;
using Obvitia.Relay;
using Obvitia.Session;
using Obvitia.Stt;
using Obvitia.Tests.Audio;
using Obvitia.Tests.Session;
using Obvitia.Tests.Stubs;

namespace Obvitia.Tests.Windows;

/// <summary>The main window's jobs, through the calls it makes in the order it makes them.</summary>
[Collection("environment")]
public class MainWindowJobsTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>RequestCardAsync, from the finalized rows to a parsed card and its record.</summary>
    static async Task<(PromptCard Card, TranscriptExporter.CardRecord Record)> RequestCard(RelayClient relay, string model, IReadOnlyList<SubtitleLine> finalized)
    {
        // Keeps only the newest 40 lines; with 50 finalized lines it skips the first 10.
        var window = finalized.Skip(Math.Max(0, finalized.Count - 40)).ToList();
        var turns = PromptCardRequestBuilder.ToWireSegments(window);
        // The request needs a trailing run of remote turns, so the test asserts there is one
        // before building the prompt.
        Assert.NotNull(PromptCardRequestBuilder.TrailingRemoteRun(turns));
        var userTurn = PromptCardRequestBuilder.BuildUserTurn(turns, "auto", "", PromptCardRequestBuilder.NewNonce());
        var body = PromptCardRequestBuilder.BuildChatCompletionsBody(model, userTurn, "", PromptScenario.Interview,
            PromptCardLanguages.Points("en", "zh"), PromptCardLanguages.KeySentences("en", "zh"));
        var card = PromptCardParser.ParseChatCompletion(await relay.ChatCompletionsAsync(body));
        // Walking back from the newest line, qStart takes the StartMs of each "对方" line and stops
        // at the first other line after that run, so it ends as the start of the earliest line in
        // the latest remote run. For origins 我, 对方, 对方 it is index 1's start, and it stays null
        // when there is no 对方 line.
        int? qStart = null;
        for (var i = window.Count - 1; i >= 0; i--)
        {
            if (window[i].Origin == "对方") qStart = window[i].StartMs;
            else if (qStart is not null) break;
        }
        return (card, new TranscriptExporter.CardRecord(qStart, card.KeySentences.Select(k => (k.Text, k.Gloss)).ToList(), card.Points.ToList()));
    }

    [Fact]
    public async Task A_meeting_fires_a_card_from_the_other_side_and_saves_its_transcript_with_it()
    {
        // Only the remote fake WAV is set, which is why the local track fails in the session
        // below.
        Environment.SetEnvironmentVariable("OBVITIA_FAKE_LOCAL_WAV", null);
        Environment.SetEnvironmentVariable("OBVITIA_FAKE_REMOTE_WAV", Wav.Write(Wav.Bursts((0.2, false), (0.7, true), (0.6, false)), 48000, 1, asFloat: false));
        var relay = new RelayClient(stubs.BaseUrl, StubsFixture.InviteCode);
        var ent = await relay.GetEntitlementAsync();
        // When Resolve returns null, the entitlement's selected model is used as it is.
        var model = PromptCardModel.Resolve(ent.ChatUpstream, ent.SelectedModel) ?? ent.SelectedModel;
        var gate = new FixedConsent(true);

        var startedAt = DateTimeOffset.Now;
        var session = new MeetingSession(relay, () => stubs.SonioxEndpoint, gate);
        var trigger = new PromptCardTriggerDriver(3000, 1000);
        var clock = new TriggerClock();
        clock.Reset(0);
        var fed = 0;
        TriggerOutcome? outcome = null;
        var changed = new SemaphoreSlim(0);
        session.TranscriptChanged += () => changed.Release();
        // The local track fails (no device here); the remote one runs from the WAV file.
        await session.StartAsync(MeetingMode.OnlineMeeting, new SonioxTranslationMode.TwoWay("en", "zh"), false);
        // Simulated wall time moves forward 250 ms per pass, up to 15 s, and the loop stops as
        // soon as the trigger fires; each pass waits at most 250 ms for a TranscriptChanged
        // signal.
        for (var wall = 0L; outcome != TriggerOutcome.Fire && wall < 15_000; wall += 250)
        {
            await changed.WaitAsync(250);
            var finalized = session.Finalized;
            // fed counts the lines already ingested, so each finalized line reaches the trigger
            // only once, keyed by its index and StartMs.
            for (var i = fed; i < finalized.Count; i++)
            {
                var f = finalized[i];
                trigger.IngestFinal($"{i}@{f.StartMs}", f.Text, f.Origin == "对方", clock.StreamTimeFor(f.StartMs, wall));
            }
            // The clock is told the new line count and the last start time before Poll reads the
            // current time from it.
            clock.OnTranscript(finalized.Count, finalized.Count > 0 ? finalized[^1].StartMs : null, wall);
            fed = finalized.Count;
            outcome = trigger.Poll(clock.Now(wall));
        }
        Assert.Equal(TriggerOutcome.Fire, outcome);
        // The local track, labelled "我", must report a failure reason, and the run still fires on
        // the remote track.
        Assert.NotNull(session.Diagnostics().Tracks.Single(t => t.Label == "我").FailureReason);

        var lines = session.Finalized;
        var (card, record) = await RequestCard(relay, model, lines);
        await session.DisposeAsync();
        Assert.Contains("speech", card.KeySentences[0].Text);
        // Only remote lines exist here, so the question starts at the first line.
        Assert.Equal(lines[0].StartMs, record.QuestionStartMs);

        var saved = TranscriptExporter.Text(lines, startedAt, MeetingMode.OnlineMeeting, [record]);
        Assert.Contains("对方：" + lines[0].Text, saved);
        Assert.Contains("逐题复盘", saved);
        Assert.Contains(card.KeySentences[0].Text, saved);
    }

    [Fact]
    public async Task Card_requests_fail_over_to_the_fallback_relay_after_two_network_failures()
    {
        // The primary relay is a loopback address on a port from FreePort, which makes each
        // request there throw HttpRequestException.
        var rotation = new RelayEndpointRotation(new Uri($"http://127.0.0.1:{Relay.RelayClientTests.FreePort()}/"), stubs.BaseUrl);
        var decider = new EndpointFailoverDecider();
        var relay = new RelayClient(rotation.Current, StubsFixture.InviteCode);
        SubtitleLine[] lines = [new() { Text = "What is your plan?", IsFinal = true, Origin = "对方", StartMs = 0 }];
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => RequestCard(relay, "m", lines));
            // The relay switches only when Note returns true and Advance succeeds, which the test
            // expects on the second failure but not the first. A new RelayClient is then built,
            // because each client is tied to one base URL.
            var switched = decider.Note(ex) && rotation.Advance();
            Assert.Equal(attempt == 2, switched);
            if (switched) relay = new RelayClient(rotation.Current, StubsFixture.InviteCode);
        }
        var (card, _) = await RequestCard(relay, "m", lines);
        decider.NoteSuccess();
        Assert.Equal("What is your plan?", card.KeySentences[0].Text);
        // Once on the fallback, the rotation stays there after a successful request.
        Assert.False(rotation.IsOnPrimary);
    }
}
