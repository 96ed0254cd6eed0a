/*
 * Covers local settings and consent, plus the rendering of a transcript export. Each file-backed
 * test first sends the user folders to a new temporary directory, so its config and consent files
 * begin absent and nothing outside that directory is read or written. The config test saves a code
 * into a file written by hand, and the consent test rewrites the consent file, to check how stale
 * or broken content is read back. The tests also check that the bundled consent text loads in both
 * languages and that exported text places turns and prompt cards.
 */
using Obvitia.Session;
using Obvitia.Session.Localization;
using Obvitia.Stt;

namespace Obvitia.Tests.Session;

/// <summary>
/// Every class marked with this collection runs serially, because they share process-wide
/// environment variables and folder redirection.
/// </summary>
[CollectionDefinition("environment", DisableParallelization = true)]
public class EnvironmentCollection;

[Collection("environment")]
public class SettingsAndConsentTests
{
    internal static string TempRoot()
    {
        // A fresh GUID per call keeps each test's files apart from earlier runs and from other
        // tests.
        var root = Path.Combine(Path.GetTempPath(), "obvitia-" + Guid.NewGuid().ToString("N"));
        UserFolders.RedirectForTests(root);
        return root;
    }

    [Fact]
    public void Config_is_missing_until_a_code_is_saved_and_saving_keeps_the_settings()
    {
        TempRoot();
        Assert.IsType<AppConfig.Missing>(AppConfig.Load());
        Assert.Equal(AppConfig.DefaultSonioxEndpoint, AppConfig.SonioxStreamingEndpoint);
        Directory.CreateDirectory(Path.GetDirectoryName(AppConfig.FilePath)!);
        File.WriteAllText(AppConfig.FilePath, """{"relay_base_url":"http://127.0.0.1:8787/","soniox_endpoint":"ws://127.0.0.1:8787/transcribe-websocket","relay_fallback_url":"not a url"}""");
        // A file with endpoints but no subscription token still loads as Missing.
        Assert.IsType<AppConfig.Missing>(AppConfig.Load());

        AppConfig.SaveSubscriptionToken("code-9");
        var cfg = AppConfig.Load();
        Assert.IsNotType<AppConfig.Missing>(cfg);
        // Saving the token keeps the relay URL from the file, and the invalid fallback URL reads
        // back as null instead of failing the load.
        Assert.Equal(("code-9", "http://127.0.0.1:8787/", null), (cfg.SubscriptionToken, cfg.RelayBaseUrl.ToString(), cfg.RelayFallbackUrl));
        Assert.Equal("ws://127.0.0.1:8787/transcribe-websocket", AppConfig.SonioxStreamingEndpoint.ToString());
        // Malformed JSON also reads as Missing rather than throwing.
        File.WriteAllText(AppConfig.FilePath, "{broken");
        Assert.IsType<AppConfig.Missing>(AppConfig.Load());
    }

    [Fact]
    public void Consent_counts_only_for_the_current_version()
    {
        var path = Path.Combine(TempRoot(), "consent.json");
        var gate = new UserConsentGate(path);
        CloudService[] all = [CloudService.ObvitiaRelay, CloudService.Soniox];
        // False means no consent is on record, as distinct from null, which means the file could
        // not be read.
        Assert.Equal(false, gate.ReadConsentState(all));
        gate.Grant();
        Assert.True(gate.IsConsentGiven(all));
        Assert.Equal(ConsentCorpus.Shared.Version, gate.CurrentVersion);
        // Consent recorded for any version other than the current corpus version counts as not
        // given.
        File.WriteAllText(path, """{"version":"1999-1"}""");
        Assert.False(gate.IsConsentGiven(all));
        File.WriteAllText(path, "garbage");
        Assert.Null(gate.ReadConsentState(all));
        Assert.False(gate.IsConsentGiven(all));
    }

    [Fact]
    public void Consent_text_loads_in_both_languages_and_names_what_goes_where()
    {
        var c = ConsentCorpus.Shared;
        Assert.NotEqual(c.Headline.Zh, c.Headline.En);
        Assert.Equal(c.Lede.En, c.Lede[AppLanguage.En]);
        Assert.Equal("en", AppLanguage.En.Wire());
        // Titles and lines of every item are joined in English, so the checks find the named
        // service and mention of other participants anywhere in the text.
        var all = string.Join("\n", c.Items.SelectMany(i => i.Lines.Prepend(i.Title)).Select(l => l.En));
        Assert.Contains("Soniox", all);
        Assert.Contains("other participants", all);
        Assert.All(c.Items, i => Assert.NotEmpty(i.Lines));
        // A text holding only the version row is rejected as invalid data.
        Assert.Throws<InvalidDataException>(() => ConsentCorpus.Parse("_obvitia_consent.version\t1\t1"));
    }

    [Fact]
    public void Exported_transcript_lists_rows_and_reviews_cards()
    {
        var lines = new[]
        {
            new SubtitleLine { Text = "Why us?", IsFinal = true, Origin = "对方", StartMs = 1000, Translation = "为什么是我们？" },
            new SubtitleLine { Text = "Because of the team.", IsFinal = true, Origin = "我", StartMs = 5000 },
        };
        var start = new DateTimeOffset(2026, 12, 14, 9, 30, 0, TimeSpan.FromHours(8));
        var plain = TranscriptExporter.Text(lines, start, MeetingMode.OnlineMeeting);
        // StartMs 1000 renders as the minute:second stamp 00:01, followed by the origin label and
        // the text, with the translation on a marked line of its own.
        Assert.Contains("[00:01] 对方：Why us?", plain);
        Assert.Contains("（译）为什么是我们？", plain);
        // An empty card list renders exactly as no list.
        Assert.Equal(plain, TranscriptExporter.Text(lines, start, MeetingMode.OnlineMeeting, []));
        // A card at 1000 ms, the start of the remote question, adds a review section pairing that
        // question with the following answer and the card's text.
        var withCards = TranscriptExporter.Text(lines, start, MeetingMode.OnlineMeeting,
            [new TranscriptExporter.CardRecord(1000, [("Our team ships.", "我们的团队能交付")], ["团队"])]);
        Assert.Contains("逐题复盘", withCards);
        Assert.Contains("[00:01] 问：Why us?", withCards);
        Assert.Contains("回答：Because of the team.", withCards);
        Assert.Contains("Our team ships.", withCards);
        // A card starting at 5000 ms, during the local answer, cannot be paired with a question
        // and is listed as unaligned with its prompt text.
        var offTurn = TranscriptExporter.Text(lines, start, MeetingMode.OnlineMeeting,
            [new TranscriptExporter.CardRecord(5000, [("Said during my answer.", "")], [])]);
        Assert.Contains("未能对齐", offTurn);
        Assert.Contains("提示：Said during my answer.", offTurn);
    }
}
