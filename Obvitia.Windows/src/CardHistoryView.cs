using System.Windows.Media;

namespace Obvitia.Windows;

/// <summary>One card in the history list: the question it answered and its key sentences.</summary>
public sealed record CardHistoryView(string Question, IReadOnlyList<KeySentenceView> KeySentences, Brush Bar, Brush Background);
