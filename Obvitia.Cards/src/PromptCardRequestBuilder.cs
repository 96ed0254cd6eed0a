using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obvitia.Stt;

namespace Obvitia.Cards;

/// <summary>
/// One <see cref="SubtitleLine"/> projected to the rich-transcript wire shape the DeerAPI
/// card path encodes. Kept as its own shape (rather than serializing SubtitleLine) so the request
/// body stays stable as SubtitleLine grows new fields for unrelated consumers. Mirrors Swift's
/// WireSegment (an Encodable struct).
///
/// Wire order is the declaration order below.
/// </summary>
public sealed record WireSegment
{
    [JsonPropertyName("speaker")]
    public string Speaker { get; init; } = "";

    [JsonPropertyName("start_ms")]
    public int StartMs { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = "";

    [JsonPropertyName("track")]
    public string Track { get; init; } = "";
}

/// <summary>
/// Builds HTTP bodies for the DeerAPI card path. The system message carries
/// the shared scenario text, then the stable per-session context, then the
/// schema, all ahead of the differing user turn, so the upstream prefix cache
/// hits on the longest byte-identical prefix.
/// </summary>
public static class PromptCardRequestBuilder
{
    /// <summary>
    /// Fragments starting at 1000 ms and 14000 ms are 13000 ms apart, so they are treated as
    /// separate questions.
    /// </summary>
    public const int SameQuestionJoinGapMs = 12000;

    /// <summary>
    /// 16 random bytes make 32 lowercase hex characters. A fresh nonce means a fence tag inside the
    /// body would have to repeat it.
    /// </summary>
    public static string NewNonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Project the capped SubtitleLine buffer to its wire shape. Kept here (not on
    /// SubtitleLine itself) so the deliberate 4-field pronoun-free JSON contract lives in
    /// one place.
    /// </summary>
    public static List<WireSegment> ToWireSegments(IEnumerable<SubtitleLine> lines) =>
        lines.Select(l => new WireSegment
        {
            Speaker = l.Origin == "我" ? "spk_2" : "spk_1",
            StartMs = l.StartMs ?? 0,
            Text = l.Text.Trim(),
            Track = l.Origin == "我" ? "local" : "remote",
        }).ToList();

    static readonly JsonSerializerOptions SegmentOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <param name="previousQuestion">
    /// The interviewer's immediately preceding COMPLETE question (the wire
    /// object set, segment-joined — not the overlay's 260-char prefix), or the
    /// empty string for a first/standalone question.
    /// </param>
    public static string BuildUserTurn(
        IReadOnlyList<WireSegment> segments,
        string trigger,
        string previousQuestion,
        string nonce)
    {
        string transcriptJson = JsonSerializer.Serialize(segments, SegmentOpts);
        var sb = new StringBuilder();
        sb.Append("Trigger: ").Append(trigger).Append('\n');
        AppendFenced(sb, "TRANSCRIPT_DATA", nonce, transcriptJson);
        // A null or empty previousQuestion leaves out the block entirely instead of emitting an
        // empty fence.
        if (!string.IsNullOrEmpty(previousQuestion))
        {
            sb.Append('\n');
            AppendFenced(sb, "PREVIOUS_QUESTION", nonce, previousQuestion);
        }
        // A separate fenced block for the trailing remote run, never merged
        // into TRANSCRIPT_DATA.
        string? currentQuestion = TrailingRemoteRun(segments);
        // Null when the last segment is local.
        if (currentQuestion != null)
        {
            sb.Append('\n');
            AppendFenced(sb, "CURRENT_QUESTION", nonce, currentQuestion);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Join the contiguous remote-track segments at the tail of `segments` into one question
    /// (the spoken sentence, as opposed to each fragment separately), walking backwards until
    /// hitting a non-remote segment or a start_ms gap > SameQuestionJoinGapMs (a pause
    /// that wide between two remote-track fragments means a new sentence, not a
    /// continuation). Returns null with no trailing remote run at all.
    /// </summary>
    public static string? TrailingRemoteRun(IReadOnlyList<WireSegment> segments)
    {
        var kept = new List<string>();
        long? lastStart = null;
        for (int i = segments.Count - 1; i >= 0; i--)
        {
            var seg = segments[i];
            if (seg.Track != "remote") break;
            // The gap is measured between neighbouring kept segments, which assumes start_ms does
            // not decrease. Starts of 1000, 5000 and 20000 keep only the last one, because 20000 −
            // 5000 = 15000.
            if (lastStart is long last && last - seg.StartMs > SameQuestionJoinGapMs) break;
            // Inserting at the front restores chronological order while the loop walks backwards.
            kept.Insert(0, seg.Text);
            lastStart = seg.StartMs;
        }
        return kept.Count > 0 ? string.Join(" ", kept) : null;
    }

    static void AppendFenced(StringBuilder sb, string name, string nonce, string body)
    {
        // The opening and closing tags both carry the nonce, so a block is closed only by its own
        // matching tag.
        sb.Append('<').Append(name).Append(" nonce=").Append(nonce).Append(">\n")
            .Append(body)
            .Append("\n</").Append(name).Append(" nonce=").Append(nonce).Append('>');
    }

    /// <summary>
    /// Single throws when the suffix matches no resource, or more than one.
    /// </summary>
    static string LoadResource(string name)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Match by suffix, not leaf name: names inside a pack carry their
        // folder path (config/prompt-card-system.txt).
        string resource = assembly.GetManifestResourceNames()
            .Single(n => n.EndsWith(name, StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    [Obsolete("用 PromptScenarioText.Directive() + StableContextLines 代替")]
    public static readonly string SystemText = LoadResource("prompt-card-system.txt");
    public static readonly string SchemaJson = LoadResource("prompt-card-schema.json");

    /// <summary>
    /// Interview-scenario body with no profile context and the default
    /// authoring languages.
    /// </summary>
    public static string BuildChatCompletionsBody(string model, string userTurn) =>
        BuildChatCompletionsBody(model, userTurn, "", PromptScenario.Interview, "zh", "en");

    /// <summary>
    /// System message = scenario directive + stable profile/language context +
    /// schema instruction. Everything request-independent lives in this one
    /// system message ahead of the per-request user turn, so same-profile,
    /// same-scenario requests share a long byte-identical prefix.
    /// </summary>
    /// <param name="profileContext">The already bounded profile block, shared
    /// with the context key; rendered into the stable context.</param>
    public static string BuildChatCompletionsBody(
        string model,
        string userTurn,
        string profileContext = "",
        PromptScenario scenario = PromptScenario.Interview,
        // Authoring languages. Byte-stable across requests — they ride the
        // stable context in the system message (StableContextLines), together
        // with the profile body, never the per-question user turn.
        string pointsLanguage = "zh",
        string keySentenceLanguage = "en")
    {
        // The stable context is co-rendered from the SAME two inputs the
        // context key was computed from, so the cache block is exactly what
        // the key promises.
        string profileName = StableContextLines.HasContent(profileContext) ? "interview-profile" : "";
        // The order is directive, then stable context, then schema. Reordering these or changing
        // their whitespace alters the shared prefix and loses cache hits between requests.
        string systemMessage = PromptScenarioText.Directive(scenario) + "\n\n"
            + StableContextLines.Render(profileName, profileContext, pointsLanguage, keySentenceLanguage)
            + "\n\nReturn ONLY a json object conforming EXACTLY to this JSON Schema. Every required field must be present; do not add, rename, flatten or omit any field:\n"
            + SchemaJson;
        // Anonymous property names are serialized exactly as written, so snake_case wire names
        // such as max_completion_tokens must be spelled that way here.
        string body = JsonSerializer.Serialize(new
        {
            model,
            max_completion_tokens = 1024,
            messages = new object[]
            {
                new { role = "system", content = systemMessage },
                new { role = "user", content = userTurn },
            },
            response_format = new { type = "json_object" },
            reasoning_effort = "none",
        });
        return body;
    }
}
