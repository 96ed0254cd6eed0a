using Obvitia.Cards;

namespace Obvitia.Tests.Cards;

public class TriggerTests
{
    [Fact]
    public void Driver_waits_for_quiet_then_fires_once_per_remote_segment()
    {
        var d = new PromptCardTriggerDriver();
        d.IngestFinal("a", "Tell me about your last project", isRemote: true, 0);
        // The repeated id "a" neither replaces the pending text nor restarts the quiet timer.
        d.IngestFinal("a", "again", isRemote: true, 100);
        // Local and unknown-origin lines do not hold off the trigger either.
        d.IngestFinal("b", "my own words", isRemote: false, 200);
        d.IngestFinal("c", "and the team", isRemote: null, 300);
        Assert.Equal(TriggerOutcome.Waiting, d.Poll(2999));
        Assert.Equal("Tell me about your last project", d.PendingText);
        // The quiet period is 3,000 ms from the first ingest: 2,999 waits and 3,000 fires.
        Assert.Equal(TriggerOutcome.Fire, d.Poll(3000));
        // Once fired, later polls with nothing new return null.
        Assert.Null(d.Poll(9000));
        Assert.Equal(TriggerOutcome.Fire, d.LastOutcome);
    }

    [Fact]
    public void Driver_takes_the_fast_path_for_questions_and_filters_noise()
    {
        var d = new PromptCardTriggerDriver();
        d.IngestFinal("a", "why?", true, 0);
        // A question fires after 1,000 ms instead of waiting out the full quiet period.
        Assert.Equal(TriggerOutcome.Fire, d.Poll(1000));
        d.IngestFinal("b", "Okay, got it.", true, 2000);
        Assert.Equal(TriggerOutcome.FilteredAsNoise, d.Poll(5000));
        d.IngestFinal("c", "嗯 好的", true, 5000);
        Assert.Equal(TriggerOutcome.FilteredAsNoise, d.Poll(8000));
    }

    [Fact]
    public void Driver_rate_limits_new_cards_and_reset_forgets_seen_ids()
    {
        var d = new PromptCardTriggerDriver();
        d.IngestFinal("a", "We need the numbers for the third quarter", true, 0);
        Assert.Equal(TriggerOutcome.Fire, d.Poll(3000));
        d.IngestFinal("b", "and the plan for the next one as well", true, 3000);
        // Only 3,000 ms after the last card, a statement is held back.
        Assert.Equal(TriggerOutcome.RateLimited, d.Poll(6000));
        d.IngestFinal("c", "what is the plan?", true, 6000);
        // A question gets through within the same window.
        Assert.Equal(TriggerOutcome.Fire, d.Poll(7000));
        d.Reset();
        Assert.Null(d.LastOutcome);
        d.IngestFinal("a", "We need the numbers for the third quarter", true, 10_000);
        // After Reset, the already-fired id "a" is treated as new.
        Assert.Equal(TriggerOutcome.Fire, d.Poll(13_000));
    }

    [Fact]
    public void Noise_filter_rules()
    {
        Assert.True(AutoTriggerNoiseFilter.IsBackchannel("No worries at all. Sounds good!"));
        Assert.False(AutoTriggerNoiseFilter.IsBackchannel("ok but how"));
        Assert.True(AutoTriggerNoiseFilter.IsBackchannel("..."));
        // A question mark does not rescue a backchannel.
        Assert.False(AutoTriggerNoiseFilter.ShouldSuggest("ok?"));
        Assert.True(AutoTriggerNoiseFilter.ShouldSuggest("价格呢？"));
        Assert.True(AutoTriggerNoiseFilter.ShouldSuggest("send it"));
        Assert.False(AutoTriggerNoiseFilter.ShouldSuggest("thank you"));
        // A full-width question mark counts, and trailing spaces are ignored.
        Assert.True(AutoTriggerNoiseFilter.ShouldSkipQuietPeriod("really？  "));
        Assert.True(AutoTriggerNoiseFilter.RateLimitAllows("x", null));
        Assert.False(AutoTriggerNoiseFilter.RateLimitAllows("a statement", 3500));
        Assert.True(AutoTriggerNoiseFilter.RateLimitAllows("a question?", 3500));
        // A skin-tone modifier joins its emoji into one grapheme.
        Assert.Equal(1, AutoTriggerNoiseFilter.GraphemeCount("👍🏽"));
    }

    [Fact]
    public void Clock_reanchors_only_on_new_finals()
    {
        var c = new TriggerClock();
        c.Reset(100_000);
        c.OnTranscript(1, 5000, 100_000);
        // Anchored at stream 5,000 at wall 100,000: 5,000 + 2,500 = 7,500.
        Assert.Equal(7500, c.Now(102_500));
        c.OnTranscript(1, 9000, 103_000);
        // Final count 1 is not new, so its 9,000 is ignored: 5,000 + 3,000 = 8,000.
        Assert.Equal(8000, c.Now(103_000));
        c.OnTranscript(2, null, 104_000);
        // A new final without a stream time keeps the projection continuous: 5,000 + 5,000 =
        // 10,000.
        Assert.Equal(10_000, c.Now(105_000));
        Assert.Equal(42, c.StreamTimeFor(42, 0));
    }
}
