namespace Obvitia.Windows;

/// <summary>One subtitle row as the columns show it.</summary>
/// <param name="SpeakerTag">Not shown in this version; every caller passes null.</param>
/// <param name="Unattributed">True when the row's side is not decided by speaker attribution.</param>
public sealed record LineView(string Text, string? Translation, string? Speaker, string? SpeakerTag, bool Unattributed)
{
    /// <summary>What the row's copy button puts on the clipboard: the text, and its translation below it.</summary>
    public string CopyText => string.IsNullOrWhiteSpace(Translation) ? Text : Text + "\n" + Translation;
}

/// <summary>One key sentence of a card in the history.</summary>
public sealed record KeySentenceView(string Text, string? Gloss);
