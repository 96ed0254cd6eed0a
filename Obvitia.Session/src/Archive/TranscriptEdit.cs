namespace Obvitia.Session.Archive;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Applies a set of user transcript edits onto a meeting's stored lines. Every edit is identified
/// by its row index in the transcript, so the application is deterministic regardless of the order
/// edits are listed: a replacement swaps one line's text for another and a deletion removes a line.
///
/// A replacement's text is normalized first; one that normalizes to nothing deletes the line. An
/// edited line keeps its timing, track, speaker, and language but drops its translation and
/// confidence. A Q&amp;A card whose question quotes a deleted line, or whose question span covers
/// it, has its question cleared, so the card no longer claims words the transcript no longer
/// contains.
///
/// Any edit set that changes nothing reports <see cref="Outcome.Unchanged"/>. An edit set naming a
/// line outside the transcript, or naming one line twice, is rejected with
/// <see cref="Outcome.Invalid"/>.
/// </summary>
public static class TranscriptEdit
{
    /// <summary>
    /// File name of the sidecar that keeps a meeting's transcript as it was before it was edited.
    /// </summary>
    public const string OriginalFileName = "meeting.original.json";

    /// <summary>
    /// Why <see cref="Apply"/> rejected an edit set outright.
    /// </summary>
    public enum InvalidReason
    {
        /// <summary>
        /// An edit named a line that does not exist: its <c>index</c> lies outside the lines array,
        /// so it points at no line to edit or delete.
        /// </summary>
        IndexOutOfRange,

        /// <summary>
        /// Two edits named the same line. Applying either direction would be order-dependent and
        /// likely unintended, so the caller must merge them into one before editing.
        /// </summary>
        DuplicateIndex,
    }

    /// <summary>
    /// One edit, identified by <see cref="Index"/>: the 0-based row of the line to edit.
    /// </summary>
    public abstract record Op(int Index)
    {
        /// <summary>
        /// A line's replacement <see cref="Text"/>.
        /// </summary>
        public sealed record Replace(int Index, string Text) : Op(Index);

        /// <summary>
        /// A line to remove.
        /// </summary>
        public sealed record Delete(int Index) : Op(Index);
    }

    /// <summary>
    /// The result of applying an edit set: every case is a distinct type and the consumer
    /// pattern-matches on it.
    /// </summary>
    public abstract record Outcome
    {
        /// <summary>
        /// The edit set changed at least one line. <see cref="Lines"/> and <see cref="Cards"/> are
        /// the resulting transcript and its Q&amp;A cards.
        /// </summary>
        public sealed record Edited(IReadOnlyList<MeetingArchive.Line> Lines, IReadOnlyList<MeetingArchive.Card> Cards) : Outcome;

        /// <summary>
        /// No edit changed anything — the lines were already reading exactly as submitted.
        /// </summary>
        public sealed record Unchanged : Outcome;

        /// <summary>
        /// The edit set was rejected outright — see <see cref="InvalidReason"/>.
        /// </summary>
        public sealed record Invalid(InvalidReason Reason) : Outcome;
    }

    /// <summary>
    /// Validates every edit before touching any line, so a rejected set returns no partial result.
    /// The first bad edit decides the reason: an out-of-range index wins over a later duplicate.
    /// </summary>
    public static Outcome Apply(
        IReadOnlyList<Op> ops,
        IReadOnlyList<MeetingArchive.Line> lines,
        IReadOnlyList<MeetingArchive.Card> cards)
    {
        Dictionary<int, Op> opsByIndex = new();
        foreach (Op op in ops)
        {
            if (op.Index < 0 || op.Index >= lines.Count)
            {
                return new Outcome.Invalid(InvalidReason.IndexOutOfRange);
            }

            // TryAdd fails on a second edit for the same row, which is how duplicates are caught
            // without depending on list order.
            if (!opsByIndex.TryAdd(op.Index, op))
            {
                return new Outcome.Invalid(InvalidReason.DuplicateIndex);
            }
        }

        List<MeetingArchive.Line> edited = new(capacity: lines.Count);
        List<MeetingArchive.Line> deleted = new();
        bool changed = false;
        // Walks rows in index order, so the result keeps transcript order whatever order the edits
        // were listed in.
        for (int index = 0; index < lines.Count; index++)
        {
            MeetingArchive.Line original = lines[index];
            switch (opsByIndex.GetValueOrDefault(index))
            {
                case null:
                    edited.Add(original);
                    break;
                case Op.Delete:
                    changed = true;
                    deleted.Add(original);
                    break;
                case Op.Replace replace:
                    // Normalization runs before both the empty check and the equality check, so
                    // "Hello\n" against a stored "Hello" counts as no change.
                    string normalized = NormalizedText(replace.Text);
                    // A replacement that is only breaks or whitespace becomes empty here and is
                    // treated as a deletion.
                    if (normalized.Length == 0)
                    {
                        changed = true;
                        deleted.Add(original);
                    }
                    else if (string.Equals(normalized, original.Text, StringComparison.Ordinal))
                    {
                        // Identical text keeps the original line, translation and confidence
                        // included, and does not set changed.
                        edited.Add(original);
                    }
                    else
                    {
                        changed = true;
                        // Timing, track, speaker and language carry over; translation and
                        // confidence are dropped because they described the old wording.
                        edited.Add(new MeetingArchive.Line
                        {
                            StartEpochMs = original.StartEpochMs,
                            Track = original.Track,
                            Speaker = original.Speaker,
                            Language = original.Language,
                            Text = normalized,
                            Translation = null,
                            TranslationLanguage = null,
                            Confidence = null,
                        });
                    }
                    break;
            }
        }

        // An empty edit set, or one whose replacements all match, lands here and leaves cards
        // untouched.
        if (!changed)
        {
            return new Outcome.Unchanged();
        }

        // Only deleted lines can clear a question; replaced lines never do.
        List<MeetingArchive.Card> updatedCards = cards.Select(card => ClearingQuestion(card, deleted)).ToList();
        return new Outcome.Edited(edited, updatedCards);
    }

    /// <summary>
    /// A Q&amp;A card carried on these lines is missing its quote once one of those lines is
    /// deleted, so its question has to be cleared rather than left claiming words the transcript
    /// no longer contains. The whole span from the question's first spoken sentence to the moment
    /// the card was written counts as the quote, not just the sentence that ended with the
    /// question itself.
    /// </summary>
    internal static MeetingArchive.Card ClearingQuestion(MeetingArchive.Card card, IReadOnlyList<MeetingArchive.Line> deleted)
    {
        string? question = card.Question;
        if (question is null)
        {
            return card;
        }

        bool quotesDeletedLine = deleted.Any(line =>
        {
            // The span runs from QuestionStartEpochMs to AtEpochMs inclusive. Math.Max keeps it at
            // least the start instant when AtEpochMs is earlier, e.g. start 5000 and at 4000 still
            // matches a line at 5000. Without a start time only the text match applies.
            if (card.QuestionStartEpochMs is long cardStartMs &&
                (line.StartEpochMs == cardStartMs ||
                 line.StartEpochMs >= cardStartMs && line.StartEpochMs <= Math.Max(cardStartMs, card.AtEpochMs)))
            {
                return true;
            }

            // Text match is the fallback, so a deleted line outside the span still clears a
            // question that quotes it.
            return QuotesSegment(question, line.Text);
        });
        return quotesDeletedLine ? card with { Question = null } : card;
    }

    /// <summary>
    /// Whether <paramref name="question"/> is built on <paramref name="text"/>: the two are equal
    /// outright, or the question is that text joined by a space to more on either side.
    /// </summary>
    internal static bool QuotesSegment(string question, string text)
    {
        // An all-whitespace deleted line trims to empty and never matches, so it cannot clear
        // every question.
        string quote = TrimmedWhiteSpace(text);
        // Matches only on word boundaries: "go" matches "go now" and "we go", but not "going".
        return quote.Length > 0 &&
            (string.Equals(question, quote, StringComparison.Ordinal) ||
            question.StartsWith(quote + " ", StringComparison.Ordinal) ||
            question.EndsWith(" " + quote, StringComparison.Ordinal) ||
            question.Contains(" " + quote + " ", StringComparison.Ordinal));
    }

    /// <summary>
    /// <see cref="string.Trim()"/> doesn't know about <see cref="WhiteSpaceRanges"/>, so the string
    /// is trimmed by hand using that table.
    /// </summary>
    internal static string TrimmedWhiteSpace(string value)
    {
        int start = 0;
        int end = value.Length;
        // Decoding stops at an invalid UTF-16 sequence, so a lone surrogate ends the trim there
        // instead of being skipped.
        while (start < end && Rune.DecodeFromUtf16(value.AsSpan()[start..end], out Rune head, out int length) == 0 && IsIn(head.Value, WhiteSpaceRanges))
        {
            start += length;
        }

        while (end > start && Rune.DecodeLastFromUtf16(value.AsSpan()[start..end], out Rune tail, out int tailLength) == 0 && IsIn(tail.Value, WhiteSpaceRanges))
        {
            end -= tailLength;
        }

        // Trims the deleted line's stored text with the same table NormalizedText uses, so both
        // sides are trimmed alike when compared.
        return value[start..end];
    }

    /// <summary>
    /// Line breaks that <see cref="NormalizedText"/> folds to one space, so a replacement cannot
    /// smuggle a break that reparses as a new transcript row.
    /// </summary>
    internal static readonly IReadOnlyList<(int Low, int High)> LineBreaks =
    [
        (0x0A, 0x0D), // LF, VT, FF, and CR.
        (0x0085, 0x0085), // Next line.
        (0x2028, 0x2029), // Line and paragraph separators.
    ];

    /// <summary>
    /// Code points treated as whitespace when trimming. Unlike <c>Char.IsWhiteSpace</c>, the
    /// information separators U+001C..U+001F are not included.
    /// </summary>
    internal static readonly IReadOnlyList<(int Low, int High)> WhiteSpaceRanges =
    [
        (0x0009, 0x000D), // Tab through carriage return, including form feed.
        (0x0020, 0x0020), // Space.
        (0x0085, 0x0085), // Next line.
        (0x00A0, 0x00A0), // Nonbreaking space.
        (0x1680, 0x1680), // Ogham space mark.
        (0x2000, 0x200A), // En quad through hair space.
        (0x2028, 0x2029), // Line and paragraph separators.
        (0x202F, 0x202F), // Narrow nonbreaking space.
        (0x205F, 0x205F), // Medium mathematical space.
        (0x3000, 0x3000), // Ideographic space.
    ];

    /// <summary>
    /// Cleans a replacement's wording: folds each run of <see cref="LineBreaks"/> to one space and
    /// trims <see cref="WhiteSpaceRanges"/> around the result, so whitespace-only text becomes empty.
    /// </summary>
    internal static string NormalizedText(string raw)
    {
        List<Rune> codePoints = [];
        bool lastSeparatorRemoved = false;
        for (int index = 0; index < raw.Length;)
        {
            // Invalid UTF-16 decodes to the replacement character and still advances by the
            // consumed count, so the loop always moves forward.
            Rune.DecodeFromUtf16(raw.AsSpan()[index..], out Rune codePoint, out int consumed);
            index += consumed;

            // A run of mixed breaks such as CR LF becomes one space, e.g. "a\r\n\r\nb" becomes "a
            // b".
            if (IsIn(codePoint.Value, LineBreaks))
            {
                if (!lastSeparatorRemoved)
                {
                    codePoints.Add(new Rune(' '));
                }

                lastSeparatorRemoved = true;
            }
            else
            {
                // Any other code point, including ordinary spaces, ends the run, so "a\n \nb"
                // keeps two spaces: "a   b".
                lastSeparatorRemoved = false;
                codePoints.Add(codePoint);
            }
        }

        // Trimming happens after folding, so breaks at either end have already become spaces and
        // are removed here.
        int start = 0;
        int end = codePoints.Count;
        while (start < end && IsIn(codePoints[start].Value, WhiteSpaceRanges))
        {
            start++;
        }

        while (end > start && IsIn(codePoints[end - 1].Value, WhiteSpaceRanges))
        {
            end--;
        }

        // Capacity of raw.Length is an upper bound, since folding and trimming only shorten the
        // text.
        StringBuilder result = new(raw.Length);
        for (int index = start; index < end; index++)
        {
            result.Append(codePoints[index]);
        }

        return result.ToString();
    }

    /// <summary>
    /// Whether <paramref name="codePoint"/> falls inside any of <paramref name="ranges"/>'s
    /// inclusive blocks.
    /// </summary>
    private static bool IsIn(int codePoint, IReadOnlyList<(int Low, int High)> ranges)
    {
        foreach ((int low, int high) in ranges)
        {
            if (codePoint >= low && codePoint <= high)
            {
                return true;
            }
        }

        return false;
    }
}
