namespace Obvitia.Stt;

/// <summary>
/// Rebuilds subtitle lines from Soniox's token stream.
///
/// Soniox keeps one single non-final tail that grows until confirmation, while final
/// tokens arrive soon after and must be committed to the line in front.
///
/// Each token carries its speaker; a change of speaker ends the current line.
/// </summary>
public sealed class TranscriptAssembler
{
    /// <summary>Control tokens delimit utterances but are not speech and never become line text.</summary>
    static readonly string[] Markers = ["<end>", "<fin>"];

    /// <summary>Both markers must always be recognized, or a token that escapes here leaks as subtitle text.</summary>
    public static bool IsMarker(string text) => Array.IndexOf(Markers, text.Trim()) >= 0;

    /// <summary>
    /// Final tokens of the line in progress, held until a marker, a speaker change or a message
    /// that ends without a non-final tail flushes them.
    /// </summary>
    readonly List<SonioxToken> _committed = [];
    List<SonioxToken> _draft = [];
    readonly System.Text.StringBuilder _pendingTranslation = new();
    /// <summary>
    /// SubtitleLine is updated in place by replacing the last element with a copy, so earlier
    /// entries never change after being added.
    /// </summary>
    readonly List<SubtitleLine> _finalized = [];
    string? _currentSpeaker;

    public IReadOnlyList<SubtitleLine> Finalized => _finalized;

    /// <summary>Null when nothing is pending.</summary>
    public SubtitleLine? Draft { get; private set; }

    public void Process(SonioxMessage message)
    {
        // Non-final tokens from this message only; they replace the previous draft wholesale after
        // the loop.
        var pending = new List<SonioxToken>();
        var sawMarker = false;
        var committedAny = false;

        foreach (var token in message.Tokens)
        {
            if (IsMarker(token.Text))
            {
                sawMarker = true;
                // A marker with no committed tokens still clears the current speaker, so the next
                // token starts a new line's speaker.
                FlushCommitted();
                continue;
            }

            // One-way translation arrives in the same stream. Its tokens must not become line
            // content — that is how a translation reads as a second spelling of the speaker and
            // the original ends up repeated. They are collected aside and attached to the
            // translation of the line in progress, or of the last finished line.
            if (TranslationRouting.Route(token.TranslationStatus) == TranslationRoute.Translation)
            {
                AttachTranslation(token, pending);
                continue;
            }

            // Speakerless tokens never end a line; they join the current speaker's line.
            if (token.Speaker is not null && _currentSpeaker is not null && token.Speaker != _currentSpeaker)
            {
                // A speaker change ends the line before the new speaker's text is added.
                FlushCommitted();
            }
            // Set only when no speaker is current, so a speakerless first token leaves it null and
            // the next spoken token claims the line.
            _currentSpeaker ??= token.Speaker;

            if (token.IsFinal)
            {
                _committed.Add(token);
                committedAny = true;
            }
            else
            {
                pending.Add(token);
            }
        }

        // Soniox sends the full non-final tail as one group. Any draft from the previous message
        // is therefore complete and can be replaced in one step.
        _draft = pending;
        // Finals followed by no pending tail in the same message have been confirmed: end the line here.
        if (!sawMarker && committedAny && pending.Count == 0)
        {
            FlushCommitted();
        }

        // A draft must be rendered even when the same message also committed tokens (what
        // matters is what is *visible*, not which side of this boundary the text is on).
        Draft = _draft.Count > 0 || _committed.Count > 0
            ? Build([.. _committed, .. _draft], _currentSpeaker, false)
            : null;
    }

    void AttachTranslation(SonioxToken token, List<SonioxToken> pending)
    {
        // Non-final translation text is sent again with every message until it is final, so only
        // final text is kept.
        if (!token.IsFinal)
        {
            return;
        }
        // While a line is in progress (this message's draft included) the text waits in
        // _pendingTranslation and is added to the line when it is flushed.
        if (_committed.Count > 0 || _draft.Count > 0 || pending.Count > 0)
        {
            _pendingTranslation.Append(token.Text);
            return;
        }
        // A translation arriving before any line exists is dropped.
        if (_finalized.Count == 0)
        {
            return;
        }
        var last = _finalized[^1];
        _finalized[^1] = last with { Translation = last.Translation + token.Text };
    }

    void FlushCommitted()
    {
        if (_committed.Count == 0)
        {
            // Even with nothing to flush the speaker is reset, so a speaker change or marker
            // always starts the next line fresh.
            _currentSpeaker = null;
            return;
        }

        var line = Build(_committed, _currentSpeaker, isFinal: true);
        if (_pendingTranslation.Length > 0)
        {
            line = line with { Translation = line.Translation + _pendingTranslation };
        }
        _finalized.Add(line);
        _committed.Clear();
        _pendingTranslation.Clear();
        _currentSpeaker = null;
        // Draft is cleared here, but Process rebuilds it after the loop from any remaining draft
        // tokens.
        Draft = null;
    }

    static SubtitleLine Build(List<SonioxToken> tokens, string? speaker, bool isFinal)
    {
        // A line carries two text sources side by side and they must not share a builder.
        var text = new System.Text.StringBuilder();
        var translation = new System.Text.StringBuilder();
        // The tokens are this line's, so the start of its first original token IS the line's
        // start — there is no separate field to carry.
        int? start = null;
        foreach (var token in tokens)
        {
            // Translation tokens are kept out of _committed and _draft before they get here, so
            // this branch only matters for token lists built some other way.
            if (TranslationRouting.Route(token.TranslationStatus) == TranslationRoute.Translation)
            {
                translation.Append(token.Text);
            }
            else
            {
                text.Append(token.Text);
                // Only original tokens set the start, so a line with no original text has a null
                // StartMs.
                start ??= token.StartMs;
            }
        }
        return new SubtitleLine
        {
            Text = text.ToString(),
            Translation = translation.Length > 0 ? translation.ToString() : null,
            Speaker = speaker,
            IsFinal = isFinal,
            StartMs = start,
        };
    }
}
