/*
 * Checks how speakers are told apart: calibration that finds which diarized speaker is the local
 * user, attribution that combines this with the capture track, and detection of a stalled speech
 * stream. It also covers the generation prefix on speaker ids. Calibration is fed speaker,
 * character count and millisecond time through Ingest, then asked for Progress, Finish and
 * IsRemote. Manual assignments and Restart change what Finish returns. The liveness tracker pairs
 * audio-sent times and levels with message and reconnect times to decide whether audio went
 * unanswered for too long.
 */
using Obvitia.Stt;
using static Obvitia.Stt.SpeakerCalibration;

namespace Obvitia.Tests.Stt;

public class SpeakerTests
{
    [Fact]
    public void Calibration_picks_the_dominant_speaker_inside_the_window()
    {
        var c = new SpeakerCalibration();
        c.Ingest("1", 50, 500);     // warm-up: ignored
        c.Ingest("1", 9, 2000);
        c.Ingest("2", 1, 3000);
        c.Ingest("2", 50, 20_000);  // past the deadline: ignored
        Assert.Equal(ProgressState.Collecting, c.Progress(3000, 500));
        // The same settle argument moves from Collecting at 3000 ms to Ready at 4000 ms.
        Assert.Equal(ProgressState.Ready, c.Progress(4000, 500));
        // Only the 9 characters from speaker 1 and the 1 character from speaker 2 count, so
        // speaker 1 dominates and becomes self, and every other speaker is remote.
        Assert.Equal(("1", (FailureReason?)null), c.Finish());
        Assert.Equal(false, c.IsRemote("1"));
        Assert.Equal(true, c.IsRemote("2"));
    }

    [Fact]
    public void Calibration_fails_on_little_or_shared_speech_and_reports_progress()
    {
        var c = new SpeakerCalibration();
        c.Ingest("1", 7, 2000);
        // 7 characters from one speaker are not enough; after adding 3 to speaker 1 and 6 to
        // speaker 2, the 10 against 6 split is too even to decide.
        Assert.Equal(FailureReason.NotEnoughSpeech, c.Finish().Reason);
        c.Ingest("1", 3, 2000);
        c.Ingest("2", 6, 2000);
        Assert.Equal(FailureReason.Ambiguous, c.Finish().Reason);
        // Before 1000 ms progress reports warm-up; long after the window it is Settling, then
        // Ready once the later time is reached.
        Assert.Equal(ProgressState.Warmup, c.Progress(999, 0));
        Assert.Equal(ProgressState.Settling, c.Progress(20_000, 500));
        Assert.Equal(ProgressState.Ready, c.Progress(20_500, 500));
        // While calibration has failed, IsRemote answers null rather than guessing.
        Assert.Null(c.IsRemote("1"));
    }

    [Fact]
    public void Manual_assignments_override_and_exclude()
    {
        var c = new SpeakerCalibration();
        c.Ingest("1", 20, 2000);
        c.Ingest("2", 2, 2000);
        // A self assignment wins over the speaker with more text, and marks the result as manual.
        c.AssignSelf("2");
        Assert.Equal("2", c.Finish().Speaker);
        Assert.True(c.ManuallyAssigned);
        c.AssignRemote("2");
        Assert.Equal(true, c.IsRemote("2"));
        // Marking the self speaker remote excludes it, so Finish falls back to speaker 1 with its
        // 20 characters.
        Assert.Equal("1", c.Finish().Speaker);
        c.ClearSelfAssignment();
        // After clearing the self assignment Finish reports NotEnoughSpeech, and a single
        // 9-character ingest 500 ms after a restart does too.
        Assert.Equal(FailureReason.NotEnoughSpeech, c.Finish().Reason);
        c.Restart(10_000);
        c.Ingest("1", 9, 10_500);
        Assert.Equal(FailureReason.NotEnoughSpeech, c.Finish().Reason);
    }

    [Fact]
    public void Attribution_follows_the_track_unless_single_track_then_calibration()
    {
        var c = new SpeakerCalibration();
        // With two tracks attribution follows the track flag; with one track and no calibration
        // IsRemote is null and the effective answer defaults to local.
        Assert.True(new SpeakerAttribution(false, c).EffectiveIsRemote(true, "9"));
        var single = new SpeakerAttribution(true, c);
        Assert.Null(single.IsRemote(true, "9"));
        Assert.False(single.EffectiveIsRemote(true, "9"));
        c.AssignSelf("1");
        // Once speaker 1 is self, any other speaker on the single track counts as remote.
        Assert.Equal(true, single.IsRemote(false, "9"));
    }

    [Fact]
    public void Liveness_needs_unanswered_speech_before_a_stall()
    {
        // Given the current time, the last message time and the first unanswered speech time, a
        // stall needs at least 20000 ms since that speech: 21000 against 1000 stalls, 20999 does
        // not.
        Assert.True(SttLiveness.Decide(21_000, 0, 1000));
        Assert.False(SttLiveness.Decide(20_999, 0, 1000));
        // A message after the speech answers it, and with no speech there is nothing to answer.
        Assert.False(SttLiveness.Decide(90_000, 2000, 1000));
        Assert.False(SttLiveness.Decide(90_000, 0, null));

        var t = new SttLivenessTracker(0);
        // Audio at -80 dBFS is not treated as speech, so no stall follows however long the wait.
        t.NoteAudioSent(100, -80f);
        Assert.False(t.Stalled(50_000));
        t.NoteAudioSent(1000, -20f);
        t.NoteAudioSent(5000, -20f);
        // The clock runs from the first loud chunk at 1000 ms, not the later one at 5000 ms, so
        // 21000 already stalls.
        Assert.True(t.Stalled(21_000));
        t.NoteMessage(22_000);
        Assert.False(t.Stalled(60_000));
        // A message at 22000 clears the stall, and QuietForMs counts from that message.
        Assert.Equal(1000, t.QuietForMs(23_000));
        t.NoteAudioSent(23_000, -10f);
        // A reconnect after the 23000 ms speech clears what was pending, so no stall is reported.
        t.NoteConnected(24_000);
        Assert.False(t.Stalled(60_000));
        // Two samples of magnitude 0.1 have an RMS of 0.1, which is -20 dBFS; empty input yields
        // the silence floor.
        Assert.Equal(-20f, PcmLevel.RmsDbfs([0.1f, -0.1f]), 3);
        Assert.Equal(PcmLevel.SilenceDbfs, PcmLevel.RmsDbfs([]));
    }

    [Fact]
    public void Speaker_ids_carry_a_generation_prefix()
    {
        // Generation 0 leaves the raw id untagged; a higher generation is prefixed with a bar.
        Assert.Equal("3|1", SpeakerId.Tagged("1", 3));
        Assert.Equal("1", SpeakerId.Tagged("1", 0));
        // The prefix is read up to the first bar only, so the raw part may contain more bars.
        Assert.Equal((3, "1|x"), (SpeakerId.GenerationOf("3|1|x"), SpeakerId.RawOf("3|1|x")));
        Assert.Equal((0, "a|1"), (SpeakerId.GenerationOf("a|1"), SpeakerId.RawOf("a|1")));
        // A non-numeric prefix counts as generation 0 and stays in the raw id, while a negative
        // number is stripped but also reported as 0.
        Assert.Equal((0, "1"), (SpeakerId.GenerationOf("-2|1"), SpeakerId.RawOf("-2|1")));
    }
}
