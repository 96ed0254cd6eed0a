using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Session.Archive;

/// <summary>
/// The content of a meeting folder's <c>meeting.json</c>: the transcript lines and the question
/// cards, with absolute epoch-millisecond times.
/// </summary>
public sealed record MeetingArchive
{
    public const int CurrentSchemaVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
    };

    public required int Schema { get; init; }
    public required long StartedAtEpochMs { get; init; }
    /// <summary>Null while the meeting is still running.</summary>
    public long? DurationMs { get; init; }
    public required string Title { get; init; }
    /// <summary>"zh" or "en".</summary>
    public required string UiLanguage { get; init; }
    public required IReadOnlyList<Line> Lines { get; init; }
    public required IReadOnlyList<Card> Cards { get; init; }

    public sealed record Line
    {
        public required long StartEpochMs { get; init; }
        /// <summary>"local", "remote" or null.</summary>
        public string? Track { get; init; }
        public string? Speaker { get; init; }
        public string? Language { get; init; }
        public required string Text { get; init; }
        public string? Translation { get; init; }
        public string? TranslationLanguage { get; init; }
        public double? Confidence { get; init; }
    }

    public sealed record Card
    {
        public required long AtEpochMs { get; init; }
        public string? Question { get; init; }
        public long? QuestionStartEpochMs { get; init; }
        public required IReadOnlyList<string> Points { get; init; }
        public required IReadOnlyList<KeySentence> KeySentences { get; init; }
    }

    public sealed record KeySentence(string Text, string? Gloss);

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Throws <see cref="JsonException"/> on bad input and <see cref="NotSupportedException"/> on a newer schema.</summary>
    public static MeetingArchive Decode(string json)
    {
        var archive = JsonSerializer.Deserialize<MeetingArchive>(json, Options) ?? throw new JsonException("meeting.json is null");
        if (archive.Schema > CurrentSchemaVersion)
        {
            throw new NotSupportedException($"meeting.json schema {archive.Schema} is newer than {CurrentSchemaVersion}");
        }
        return archive;
    }

    public MeetingArchive WithTitle(string title) => this with { Title = title };
}

/// <summary>A card as the meeting recorded it; times are ms from the meeting start.</summary>
public sealed record ArchiveCardInput(
    int? QuestionStartMs,
    string? Question,
    IReadOnlyList<string> Points,
    IReadOnlyList<MeetingArchive.KeySentence> KeySentences);

/// <summary>Where meeting folders live: the stored choice when it is a full path, else <c>Documents\OBVITIA\会议</c>.</summary>
public sealed record ArchiveRoot(string Path, bool IsDefault)
{
    public static string DefaultPath => System.IO.Path.Combine(UserFolders.Documents, "OBVITIA", "会议");

    public static ArchiveRoot Resolve(string? stored) =>
        !string.IsNullOrWhiteSpace(stored) && System.IO.Path.IsPathFullyQualified(stored)
            ? new ArchiveRoot(stored, false)
            : new ArchiveRoot(DefaultPath, true);
}
