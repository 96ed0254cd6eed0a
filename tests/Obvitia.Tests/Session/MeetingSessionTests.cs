/*
 * Checks that a meeting session turns fake WAV captures into finalized, attributed and translated
 * subtitle lines, with failures reported per track. Each test writes WAV files, points the session
 * at them through two environment variables, starts the session against the relay and speech
 * stubs, and then waits on TranscriptChanged until the lines it needs have arrived. The tests
 * cover two-track and single-microphone modes, refused consent, one failing track out of two, and
 * a relay error that reaches the caller.
 */
using Obvitia.Relay;
using Obvitia.Session;
using Obvitia.Stt;
using Obvitia.Tests.Audio;
using Obvitia.Tests.Stubs;

namespace Obvitia.Tests.Session;

/// <summary>Consent decided by the test.</summary>
sealed class FixedConsent(bool given) : IConsentGate
{
    /// <summary>
    /// Returns the constructor flag for any set of destinations, so one instance makes every start
    /// either pass or fail the consent check; CurrentVersion is the value the refused-consent test
    /// expects to find on the thrown exception.
    /// </summary>
    public bool IsConsentGiven(IReadOnlyCollection<CloudService> destinations) => given;
    public string CurrentVersion => "v-test";
}

/// <summary>
/// These tests set process-wide environment variables, so they join the collection that runs with
/// parallelization disabled. Without it, two tests could swap each other's fake WAV paths.
/// </summary>
[Collection("environment")]
public class MeetingSessionTests(StubsFixture stubs) : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Builds a mono 48 kHz float WAV of 0.2 s silence, a voiced burst of the given length and 0.6
    /// s silence. The burst length shows up in the transcript, so bursts of 0.5 s and 0.9 s tell
    /// the two tracks apart.
    /// </summary>
    static string Speech(double voicedSeconds) => Wav.Write(Wav.Bursts((0.2, false), (voicedSeconds, true), (0.6, false)), 48000, 1, asFloat: true);

    MeetingSession Session(bool consent = true) =>
        new(new RelayClient(stubs.BaseUrl, StubsFixture.InviteCode), () => stubs.SonioxEndpoint, new FixedConsent(consent));

    static async Task<IReadOnlyList<SubtitleLine>> WaitFor(MeetingSession session, Func<IReadOnlyList<SubtitleLine>, bool> done)
    {
        var changed = new SemaphoreSlim(0);
        session.TranscriptChanged += () => changed.Release();
        // Each wait lasts at most 200 ms, so a change raised between the check and the wait only
        // delays the recheck. After 15 s the loop gives up and returns whatever is finalized, so
        // the assertions fail on real content instead of hanging.
        var until = DateTime.UtcNow.AddSeconds(15);
        while (!done(session.Finalized) && DateTime.UtcNow < until) await changed.WaitAsync(TimeSpan.FromMilliseconds(200));
        return session.Finalized;
    }

    /// <summary>
    /// Passing null removes the variable, which leaves that track without a fake WAV; the
    /// single-microphone tests rely on this for the remote side.
    /// </summary>
    static void Fake(string? local, string? remote)
    {
        Environment.SetEnvironmentVariable("OBVITIA_FAKE_LOCAL_WAV", local);
        Environment.SetEnvironmentVariable("OBVITIA_FAKE_REMOTE_WAV", remote);
    }

    [Fact]
    public async Task A_two_track_meeting_turns_both_wav_files_into_finalized_lines_with_late_translations()
    {
        Fake(Speech(0.5), Speech(0.9));
        await using var session = Session();
        // An online meeting opens one track per WAV, and the one-way translation into zh arrives
        // after the line itself, so the wait lasts until every line carries a translation.
        await session.StartAsync(MeetingMode.OnlineMeeting, new SonioxTranslationMode.OneWay("zh"), diarization: false);
        var lines = await WaitFor(session, l => l.Count >= 2 && l.All(x => x.Translation is not null));

        // Order sorts the origins, so the check does not depend on which track finalizes first; 对方
        // is the remote track's label, the one fed the 0.9 s burst.
        Assert.Equal(["对方", "我"], lines.Select(l => l.Origin).Order());
        Assert.Contains("speech 0.9", lines.Single(l => l.Origin == "对方").Text);
        Assert.All(lines, l => Assert.StartsWith("[zh] speech", l.Translation));
        var d = session.Diagnostics();
        Assert.Equal(2, d.Tracks.Count);
        Assert.All(d.Tracks, t => Assert.True(t.DeviceFrames > 0 && t.AudioBytesSent > 0 && t.TokensReceived > 0 && t.FailureReason is null));
        Assert.True(d.SystemPeak is >= 0 and <= 1);
    }

    [Fact]
    public async Task A_single_mic_meeting_tells_a_low_voice_from_a_high_one_and_calibrates_the_low_one_as_me()
    {
        static float[] Quiet(double seconds) => new float[(int)(48000 * seconds)];
        // Each low segment is a tone followed by 0.45 s of silence; the test expects four lines,
        // three from these segments and one from the closing tone.
        float[] Low() => [.. Wav.Tone(120, 0.7, 0.5f), .. Quiet(0.45)];
        Fake(Wav.Write([.. Quiet(1.1), .. Low(), .. Low(), .. Low(), .. Wav.Tone(300, 0.5, 0.5f), .. Quiet(0.5)], 48000, 1, asFloat: true), null);
        await using var session = Session();
        await session.StartAsync(MeetingMode.FaceToFace, new SonioxTranslationMode.None(), diarization: true);
        var lines = await WaitFor(session, l => l.Count >= 4);

        // Calibration is replayed from the finalized lines, with text length as the amount of
        // speech and a missing start counted as 0 ms; the speaker heard three times must come out
        // as self.
        var attribution = new SpeakerAttribution(true, new SpeakerCalibration());
        foreach (var line in lines) attribution.Calibration.Ingest(line.Speaker, line.Text.Length, line.StartMs ?? 0);
        Assert.Equal(SpeakerCalibration.ProgressState.Ready, attribution.Calibration.Progress(lines[^1].StartMs ?? 0, 2000));
        Assert.Equal("1", attribution.Calibration.Finish().Speaker);
        // With one track the track flag is always false, so only calibration decides, and only the
        // last, different voice is judged remote.
        Assert.Equal([false, false, false, true], lines.Select(l => attribution.IsRemote(false, l.Speaker!)));
    }

    [Fact]
    public async Task Refused_consent_opens_nothing_and_a_later_start_may_retry()
    {
        Fake(Speech(0.3), null);
        await using var session = Session(consent: false);
        var ex = await Assert.ThrowsAsync<ConsentNotGivenException>(() => session.StartAsync(MeetingMode.FaceToFace, new SonioxTranslationMode.None(), true));
        Assert.Equal("v-test", ex.ConsentVersion);
        Assert.Empty(session.Diagnostics().Tracks);
        // Refusal must come before any speech key is requested: the relay's issuance count read
        // before a second refused start must equal the count after it.
        var before = (await new RelayClient(stubs.BaseUrl, StubsFixture.InviteCode).GetEntitlementAsync()).Quota.SttKeyIssuancesThisPeriod;
        await Assert.ThrowsAsync<ConsentNotGivenException>(() => session.StartAsync(MeetingMode.FaceToFace, new SonioxTranslationMode.None(), true));
        Assert.Equal(before, (await new RelayClient(stubs.BaseUrl, StubsFixture.InviteCode).GetEntitlementAsync()).Quota.SttKeyIssuancesThisPeriod);
    }

    [Fact]
    public async Task One_failing_track_of_two_is_reported_and_the_other_runs()
    {
        var broken = Path.GetTempFileName();
        // Content that is not a WAV, so opening the remote capture fails while the local one
        // works.
        File.WriteAllText(broken, "not a wav");
        Fake(Speech(0.4), broken);
        await using var session = Session();
        await session.StartAsync(MeetingMode.OnlineMeeting, new SonioxTranslationMode.None(), false);
        // In a two-track meeting the failing track is recorded in diagnostics instead of aborting
        // the start, so the local line still arrives.
        var lines = await WaitFor(session, l => l.Count >= 1);
        Assert.Equal("我", Assert.Single(lines).Origin);
        var remote = session.Diagnostics().Tracks.Single(t => t.Label == "对方");
        Assert.StartsWith("InvalidDataException", remote.FailureReason);
        Assert.Equal(0, remote.DeviceFrames);
    }

    [Fact]
    public async Task A_single_track_failure_reaches_the_caller()
    {
        Fake(Speech(0.4), null);
        await using var session = new MeetingSession(new RelayClient(stubs.BaseUrl, "unknown-code"), () => stubs.SonioxEndpoint, new FixedConsent(true));
        // The relay stub rejects the unknown invite code with 401, and with only one track the
        // RelayException comes out of StartAsync rather than being recorded as a track failure as
        // in the two-track test.
        var ex = await Assert.ThrowsAsync<RelayException>(() => session.StartAsync(MeetingMode.FaceToFace, new SonioxTranslationMode.None(), true));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
    }
}
