/*
 * Turns subtitle lines and card inputs into a MeetingArchive whose timestamps are absolute Unix
 * milliseconds, made by adding each relative offset to the meeting start. Lines with blank text
 * are dropped and the rest are ordered by start offset, while cards keep their input order.
 * DurationMs comes from the end time when there is one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obvitia.Session.Archive;

public static class MeetingArchiveAssembler
{
    public const string OriginLocal = "我";
    public const string OriginRemote = "对方";

    /// <summary>
    /// Only the two origin constants map to a track name. Any other origin gives null, so such
    /// lines are archived with no Track.
    /// </summary>
    public static string? TrackOf(string origin) => origin switch
    {
        OriginLocal => "local",
        OriginRemote => "remote",
        _ => null,
    };

    public static MeetingArchive Assemble(
        IReadOnlyList<Stt.SubtitleLine> lines,
        IReadOnlyList<ArchiveCardInput> cards,
        string title,
        string uiLanguage,
        DateTimeOffset startedAt,
        DateTimeOffset? endedAt)
    {
        // Every relative offset is added to this base. For example, a start of 1,000,000 ms plus a
        // StartMs of 2,500 gives 1,002,500.
        var startedMs = startedAt.ToUnixTimeMilliseconds();
        var outLines = lines
            .Where(l => !string.IsNullOrWhiteSpace(l.Text))
            .OrderBy(l => l.StartMs ?? 0)
            .Select(l => new MeetingArchive.Line
            {
                StartEpochMs = startedMs + (l.StartMs ?? 0),
                Track = TrackOf(l.Origin),
                Speaker = l.Speaker,
                Language = null,
                Text = l.Text,
                Translation = l.Translation,
                TranslationLanguage = null,
                Confidence = null,
            })
            .ToList();

        // A card with no QuestionStartMs still gets AtEpochMs set to the meeting start, but its
        // QuestionStartEpochMs stays null.
        var outCards = cards.Select(c => new MeetingArchive.Card
        {
            AtEpochMs = startedMs + (c.QuestionStartMs ?? 0),
            Question = c.Question,
            QuestionStartEpochMs = c.QuestionStartMs is int q ? startedMs + q : null,
            Points = c.Points,
            KeySentences = c.KeySentences,
        }).ToList();

        return new MeetingArchive
        {
            Schema = MeetingArchive.CurrentSchemaVersion,
            StartedAtEpochMs = startedMs,
            Title = title,
            UiLanguage = uiLanguage,
            Lines = outLines,
            Cards = outCards,
            DurationMs = endedAt is { } e ? e.ToUnixTimeMilliseconds() - startedMs : null,
        };
    }
}
