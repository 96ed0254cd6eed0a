/*
 * Models an analyst profile loaded from JSON, with a long-lived person block and a per-session
 * block, and bounds its size by Unicode grapheme clusters. The merged properties join matching
 * person and session fields into one value each time they are read, with person content first. The
 * expected order is deserialize, then NormalizeNulls, then ProfileBounds.Bounded, because Bounded
 * reads every string and list without null checks. Bounded returns a fresh capped copy: lists are
 * cut to a maximum item count, and each string is cut to a grapheme prefix so no emoji or
 * combining mark is split.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Cards;

/// <summary>
/// Serialized with snake_case and camelCase keys mixed exactly as the JsonPropertyName attributes
/// give them, so the attribute strings, not the property names, define the wire format.
/// </summary>
public sealed class AnalystProfile
{
    [JsonPropertyName("memory_note")]
    public string? MemoryNote { get; set; }

    [JsonPropertyName("person")]
    public PersonBlock Person { get; set; } = new();

    [JsonPropertyName("session")]
    public SessionBlock Session { get; set; } = new();

    /// <summary>
    /// These views return the same Person lists typed as read-only, not copies, so later changes to
    /// Person show through them.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Roles => Person.Roles;
    [JsonIgnore]
    public IReadOnlyList<string> Domains => Person.Domains;
    [JsonIgnore]
    public IReadOnlyList<Story> Stories => Person.Stories;
    /// <summary>
    /// Builds a new list on every read, with person goals before session goals and duplicates kept:
    /// ["a"] plus ["a","b"] gives ["a","a","b"].
    /// </summary>
    [JsonIgnore]
    public List<string> GoalsMerged => Person.Goals.Concat(Session.Goals).ToList();
    [JsonIgnore]
    public List<PreparedAnswer> PreparedMerged =>
        Person.PreparedAnswers.Concat(Session.PreparedAnswers).ToList();
    /// <summary>
    /// Blank parts are dropped before joining, so an empty Background with Positioning "X" gives
    /// "X" without leading blank lines, and two blank parts give "".
    /// </summary>
    [JsonIgnore]
    public string BackgroundMerged => string.Join("\n\n",
        new[] { Person.Background, Session.Positioning }.Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// Same rule as BackgroundMerged, but the parts are joined by a single newline instead of a
    /// blank line.
    /// </summary>
    [JsonIgnore]
    public string AnswerBiasMerged => string.Join("\n",
        new[] { Person.AnswerStyle, Session.AnswerBias }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public sealed class PersonBlock
    {
        [JsonPropertyName("roles")]
        public List<string> Roles { get; set; } = new();
        [JsonPropertyName("domains")]
        public List<string> Domains { get; set; } = new();
        [JsonPropertyName("background")]
        public string Background { get; set; } = "";
        [JsonPropertyName("answerStyle")]
        public string AnswerStyle { get; set; } = "";
        [JsonPropertyName("stories")]
        public List<Story> Stories { get; set; } = new();
        [JsonPropertyName("goals")]
        public List<string> Goals { get; set; } = new();
        [JsonPropertyName("preparedAnswers")]
        public List<PreparedAnswer> PreparedAnswers { get; set; } = new();
    }

    public sealed class SessionBlock
    {
        [JsonPropertyName("jd")]
        public string Jd { get; set; } = "";
        [JsonPropertyName("positioning")]
        public string Positioning { get; set; } = "";
        [JsonPropertyName("goals")]
        public List<string> Goals { get; set; } = new();
        [JsonPropertyName("answerBias")]
        public string AnswerBias { get; set; } = "";
        [JsonPropertyName("preparedAnswers")]
        public List<PreparedAnswer> PreparedAnswers { get; set; } = new();
        [JsonPropertyName("gaps")]
        public List<Gap> Gaps { get; set; } = new();
    }

    public sealed class Story
    {
        [JsonPropertyName("title")]
        public string Title { get; set; } = "";
        [JsonPropertyName("tags")]
        public List<string> Tags { get; set; } = new();
        [JsonPropertyName("situation")]
        public string Situation { get; set; } = "";
        [JsonPropertyName("task")]
        public string Task { get; set; } = "";
        [JsonPropertyName("action")]
        public string Action { get; set; } = "";
        [JsonPropertyName("result")]
        public string Result { get; set; } = "";
    }

    public sealed class PreparedAnswer
    {
        [JsonPropertyName("topic")]
        public string Topic { get; set; } = "";
        [JsonPropertyName("answer")]
        public string Answer { get; set; } = "";
    }

    public sealed class Gap
    {
        [JsonPropertyName("requirement")]
        public string Requirement { get; set; } = "";
        /// <summary>
        /// Carried through ProfileBounds.Bounded unchanged; only the two strings beside it are
        /// truncated.
        /// </summary>
        [JsonPropertyName("has_story")]
        public bool HasStory { get; set; }
        [JsonPropertyName("hint")]
        public string Hint { get; set; } = "";
    }

    /// <summary>
    /// Replace any null string/list/object that slipped past the type defaults
    /// (e.g. an explicit JSON null for an optional field). Call once after load.
    /// </summary>
    public void NormalizeNulls()
    {
        // The blocks are replaced first because every later line dereferences them; an explicit
        // JSON null for "person" or "session" would otherwise throw on the next statement.
        Person ??= new PersonBlock();
        Session ??= new SessionBlock();

        Person.Roles ??= new();
        Person.Domains ??= new();
        Person.Background ??= "";
        Person.AnswerStyle ??= "";
        Person.Stories ??= new();
        Person.Goals ??= new();
        Person.PreparedAnswers ??= new();

        Session.Jd ??= "";
        Session.Positioning ??= "";
        Session.Goals ??= new();
        Session.AnswerBias ??= "";
        Session.PreparedAnswers ??= new();
        Session.Gaps ??= new();

        // Runs only after Stories has been made non-null above, so the loop itself cannot fail on
        // a null list.
        foreach (var s in Person.Stories)
        {
            s.Title ??= ""; s.Tags ??= new(); s.Situation ??= ""; s.Task ??= "";
            s.Action ??= ""; s.Result ??= "";
        }

        // One pass over both answer lists, chained with Concat, since the person and session
        // blocks share the PreparedAnswer type.
        foreach (var a in Person.PreparedAnswers.Concat(Session.PreparedAnswers))
        {
            a.Topic ??= ""; a.Answer ??= "";
        }

        foreach (var g in Session.Gaps)
        {
            g.Requirement ??= ""; g.Hint ??= "";
        }
    }
}

/// <summary>
/// Length bounds for the analyst profile. Swift uses Character (grapheme
/// clusters); .NET string indexing is UTF-16 code units. A naive Substring(0,n)
/// can cut mid-emoji/combining-mark, so this uses StringInfo grapheme iteration.
/// </summary>
public static class ProfileBounds
{
    /// <summary>
    /// Every length limit here counts grapheme clusters, as GraphemePrefix applies them, not UTF-16
    /// units.
    /// </summary>
    public const int MaxListItems = 6;
    public const int MaxShortField = 40;
    public const int MaxGoalCharacters = 200;
    public const int MaxStories = 8;
    public const int MaxStoryAction = 400;
    public const int MaxTopicCharacters = 80;
    public const int MaxBackgroundCharacters = 15_000;

    /// <summary>
    /// Allocates a StringInfo per call; a null string is not handled and relies on NormalizeNulls
    /// having run.
    /// </summary>
    public static int GraphemeCount(string s) => new StringInfo(s).LengthInTextElements;

    public static string GraphemePrefix(string s, int n)
    {
        if (s.Length <= n) return s; // s.Length >= grapheme count, so safe fast path

        var enumerator = StringInfo.GetTextElementEnumerator(s);
        int count = 0;
        while (enumerator.MoveNext())
        {
            count++;
            if (count == n)
            {
                int endIndex = enumerator.ElementIndex + enumerator.GetTextElement().Length;
                return s.Substring(0, endIndex);
            }
        }
        // Reached when the string has more UTF-16 units than n but no more than n graphemes, for
        // example an emoji-only string, and it is then returned whole.
        return s;
    }

    /// <summary>
    /// Builds a new profile and leaves the given one untouched. It reads every list and string directly,
    /// so it expects the non-null state NormalizeNulls leaves behind.
    /// </summary>
    public static AnalystProfile Bounded(AnalystProfile profile) => new()
    {
        MemoryNote = profile.MemoryNote is null ? null : GraphemePrefix(profile.MemoryNote, MaxBackgroundCharacters),
        Person = new()
        {
            Roles = Cap(profile.Person.Roles, MaxListItems, MaxShortField),
            Domains = Cap(profile.Person.Domains, MaxListItems, MaxShortField),
            Goals = Cap(profile.Person.Goals, MaxListItems, MaxGoalCharacters),
            AnswerStyle = GraphemePrefix(profile.Person.AnswerStyle, MaxGoalCharacters),
            Background = GraphemePrefix(profile.Person.Background, MaxBackgroundCharacters),
            Stories = profile.Person.Stories.Take(MaxStories).Select(s => new AnalystProfile.Story
            {
                Title = GraphemePrefix(s.Title, MaxShortField),
                Tags = Cap(s.Tags, MaxListItems, MaxShortField),
                Situation = GraphemePrefix(s.Situation, MaxGoalCharacters),
                Task = GraphemePrefix(s.Task, MaxGoalCharacters),
                Action = GraphemePrefix(s.Action, MaxStoryAction),
                Result = GraphemePrefix(s.Result, MaxGoalCharacters),
            }).ToList(),
            PreparedAnswers = BoundAnswers(profile.Person.PreparedAnswers),
        },
        Session = new()
        {
            Goals = Cap(profile.Session.Goals, MaxListItems, MaxGoalCharacters),
            AnswerBias = GraphemePrefix(profile.Session.AnswerBias, MaxGoalCharacters),
            Positioning = GraphemePrefix(profile.Session.Positioning, 1200),
            Jd = GraphemePrefix(profile.Session.Jd, 1200),
            Gaps = profile.Session.Gaps.Take(MaxListItems).Select(g => new AnalystProfile.Gap
            {
                Requirement = GraphemePrefix(g.Requirement, MaxShortField),
                HasStory = g.HasStory,
                Hint = GraphemePrefix(g.Hint, MaxGoalCharacters),
            }).ToList(),
            PreparedAnswers = BoundAnswers(profile.Session.PreparedAnswers),
        },
    };

    /// <summary>
    /// Keeps the first maxItems entries in their original order and truncates each one; empty
    /// strings are kept and count toward the limit.
    /// </summary>
    static List<string> Cap(List<string> items, int maxItems, int maxLen) =>
        items.Take(maxItems).Select(s => GraphemePrefix(s, maxLen)).ToList();

    /// <summary>
    /// Blank answers are filtered out before Take, so they do not use up slots: eight answers with
    /// two blank keep the first six non-blank ones, and an entry with a topic but no answer is
    /// dropped.
    /// </summary>
    static List<AnalystProfile.PreparedAnswer> BoundAnswers(List<AnalystProfile.PreparedAnswer> answers) =>
        answers.Where(a => !string.IsNullOrWhiteSpace(a.Answer)).Take(MaxListItems)
            .Select(a => new AnalystProfile.PreparedAnswer
            {
                Topic = GraphemePrefix(a.Topic, MaxTopicCharacters),
                Answer = GraphemePrefix(a.Answer, MaxGoalCharacters),
            }).ToList();
}
