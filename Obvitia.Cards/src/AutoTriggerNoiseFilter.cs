using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Obvitia.Cards;

/// <summary>
/// Noise filtering for auto-triggered prompt cards.
///
/// The analyst generates user-visible output for every trigger, so without
/// filtering the overlay fills with suggestions for backchannels ("嗯", "好的"),
/// acknowledgements ("got it"), and partial utterances.
///
/// The lexical data lives in resources/auto-trigger-wordsets.json — data, not
/// code — and is shared with the Swift client.
/// </summary>
public static class AutoTriggerNoiseFilter
{
    /// <summary>
    /// Measured in grapheme clusters through GraphemeCount, not UTF-16 units, so an emoji or a
    /// combining mark counts as one toward the 15.
    /// </summary>
    public const int ShortTextThreshold = 15;
    public const int BackchannelMaxWordsPerSentence = 4;

    /// <summary>
    /// Wait until this much remote silence has elapsed before suggesting.
    /// Short fragments on their way in get extended and replaced rather than
    /// each generating its own card. Tunable.
    /// </summary>
    public const int QuietPeriodMs = 3000;

    /// <summary>A question ends the quiet period early: there is nothing left to wait for.</summary>
    public const int FastPathQuietPeriodMs = 1000;

    /// <summary>
    /// Applies only to brand-new cards. With 3500 ms since the last card, a question passes (it
    /// needs 3000) and a statement is held back (it needs 4000).
    /// </summary>
    public const int MinimumIntervalMs = 4000;

    /// <summary>Questions bypass the full minimum interval: a pointed probe should not be rate-limited away.</summary>
    public const int QuestionIntervalMs = 3000;

    /// <summary>
    /// "Wait and see" only helps when more speech is coming. If the
    /// accumulated transcript already ends in a question mark, the sentence
    /// is complete and no further fragments will arrive to extend it — so
    /// the quiet period is pure added latency. Skip it.
    /// </summary>
    public static bool ShouldSkipQuietPeriod(string accumulatedRemoteText)
    {
        // Trimming first means "why? " with trailing spaces still counts as ending in a question
        // mark. Whitespace-only text never skips the wait.
        string trimmed = accumulatedRemoteText.Trim();
        if (trimmed.Length == 0) return false;
        char last = trimmed[trimmed.Length - 1];
        // Both the ASCII '?' and the fullwidth '？' used in Chinese text end a question.
        return last == '?' || last == '\uff1f';
    }

    /// <summary>
    /// Whether a brand-new card is worth spending on. A same-group update
    /// never calls this — it is never suppressed — so the only thing
    /// rate-limited here is genuinely new content. Questions get a shorter
    /// window: a fast follow-up probe is exactly when a card should not be
    /// suppressed away.
    /// </summary>
    public static bool RateLimitAllows(string newRemoteText, long? msSinceLastCard)
    {
        // Null means no card has been shown yet, so the first new card is never rate-limited.
        if (msSinceLastCard is not { } elapsed) return true;

        // A question mark anywhere in the text earns the shorter window, not only one at the end.
        bool isQuestion = newRemoteText.Contains('?') || newRemoteText.Contains('\uff1f');
        return elapsed >= (isQuestion ? QuestionIntervalMs : MinimumIntervalMs);
    }

    static readonly char[] SentenceSeparators = { '.', '?', '!', '。', '？', '！', '\n' };

    /// <summary>
    /// Static initializers run in textual order, so this must stay above the sets that index it. A
    /// missing key fails the type initializer on first use.
    /// </summary>
    static readonly Dictionary<string, string[]> WordSets = LoadWordSets();

    public static readonly IReadOnlySet<string> AcknowledgementPhrases =
        new HashSet<string>(WordSets["acknowledgement_phrases"]);

    public static readonly IReadOnlySet<string> ContrastOrInterrogativeWords =
        new HashSet<string>(WordSets["contrast_or_interrogative_words"]);

    /// <summary>
    /// Only the first space-separated token of each phrase is taken. "no worries at all"
    /// contributes "no", and a phrase with no spaces contributes itself whole.
    /// </summary>
    public static readonly IReadOnlySet<string> AcknowledgementLeadWords =
        new HashSet<string>(
            AcknowledgementPhrases.Select(p => p.Split(' ')[0])
                .Concat(WordSets["lead_word_extras"]));

    /// <summary>
    /// Whether a piece of newly arrived incoming text deserves an auto-card.
    /// </summary>
    public static bool ShouldSuggest(string newRemoteText)
    {
        string trimmed = newRemoteText.Trim();
        if (trimmed.Length == 0) return false;

        // Runs before the question check, so a lone "ok?" is still dropped. The split on '?'
        // leaves just "ok", which is a backchannel.
        if (IsBackchannel(trimmed)) return false;

        // Questions always trigger.
        if (trimmed.Contains('?') || trimmed.Contains('\uff1f')) return true;

        // Long enough to carry a request or a specific ask.
        if (GraphemeCount(trimmed) >= ShortTextThreshold) return true;

        // Short but not pure acknowledgement ("fair enough", "got it")
        // may still carry a request.
        return !AcknowledgementPhrases.Contains(Normalize(trimmed));
    }

    /// <summary>
    /// True when every sentence is a short acknowledgement of at most
    /// BackchannelMaxWordsPerSentence words that starts with an
    /// acknowledgement lead word. Multi-word ack sentences such as "No
    /// worries at all" or "Fair enough then" also count. A contrastive or
    /// interrogative word ("but", "how", etc.) disqualifies a sentence so
    /// real objections and actionable asks still trigger normally.
    /// </summary>
    public static bool IsBackchannel(string text)
    {
        List<string> sentences = text.Split(SentenceSeparators)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // Text made only of separators, such as "...", counts as a backchannel.
        if (sentences.Count == 0) return true;

        return sentences.All(sentence =>
        {
            // Splits on ASCII spaces only, after lowercasing. Each word is trimmed of punctuation,
            // so "okay," matches "okay".
            List<string> words = Normalize(sentence).Split(' ')
                .Select(TrimNonAlphanumeric).Where(w => w.Length > 0).ToList();
            if (words.Count == 0 || words.Count > BackchannelMaxWordsPerSentence)
                return false;
            if (!AcknowledgementLeadWords.Contains(words[0])) return false;
            // A contrast or interrogative word in any position disqualifies the sentence, not only
            // in the lead position.
            return !words.Any(ContrastOrInterrogativeWords.Contains);
        });
    }

    public static string Normalize(string text)
    {
        string lowered = text.ToLowerInvariant();
        return TrimNonAlphanumeric(lowered);
    }

    static string TrimNonAlphanumeric(string s)
    {
        int start = 0, end = s.Length - 1;
        while (start <= end && !char.IsLetterOrDigit(s[start])) start++;
        while (end >= start && !char.IsLetterOrDigit(s[end])) end--;
        // An empty string or an all-punctuation string comes back as "".
        return start <= end ? s[start..(end + 1)] : "";
    }

    public static int GraphemeCount(string text)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        int count = 0;
        while (enumerator.MoveNext()) count++;
        return count;
    }

    /// <summary>
    /// Single throws when no resource, or more than one, ends with the file name.
    /// </summary>
    static Dictionary<string, string[]> LoadWordSets()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Match by suffix, not leaf name: names inside a pack carry their
        // folder path (config/auto-trigger-wordsets.json).
        string resource = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith("auto-trigger-wordsets.json", StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(reader.ReadToEnd())!;
    }
}
