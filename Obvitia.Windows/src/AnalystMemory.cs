namespace Obvitia.Windows;

/// <summary>What the memory currently holds.</summary>
public enum AnalystMemoryStatus
{
    /// <summary>No memory recorded yet — the pane renders empty.</summary>
    Empty,

    /// <summary>A memory record exists carrying text.</summary>
    Present,

    /// <summary>The file exists but could not be read.</summary>
    Unreadable,
}

/// <summary>
/// The resolved standing-memory record for one Meeting's folder: a <see cref="Text"/> blob plus its
/// <see cref="Status"/>, with a <see cref="HasContent"/> convenience. The new-Meeting case is <see cref="None"/>.
/// </summary>
public sealed record AnalystMemory(AnalystMemoryStatus Status, string Text, string? ErrorKind = null)
{
    /// <summary>The empty record — the new-Meeting default.</summary>
    public static readonly AnalystMemory None = new(AnalystMemoryStatus.Empty, "", null);

    /// <summary>True when the record is present and carries non-empty text.</summary>
    public bool HasContent => Status == AnalystMemoryStatus.Present && Text.Length > 0;
}

/// <summary>How a memory submission resolved.</summary>
public enum AnalystMemoryAppendOutcome
{
    /// <summary>The memory was updated in full with the new entry; the edited content is on disk.</summary>
    Written,

    /// <summary>Nothing is there to record — no report and no usable host feedback.</summary>
    NothingNew,

    /// <summary>The memory is unreadable or could not be updated whole, so it was left
    /// untouched rather than guessed at.</summary>
    Refused,
}

/// <summary>
/// The outcome a memory submission resolved to.
/// </summary>
/// <param name="Outcome">Whether the edited content landed on disk, there was nothing new, or the append was refused.</param>
/// <param name="Added">The number of newly-recorded lines this submit appended.</param>
/// <param name="ErrorKind">Why a <see cref="AnalystMemoryAppendOutcome.Refused"/> submit was refused, or <see langword="null"/>.</param>
public readonly record struct AnalystMemoryAppend(AnalystMemoryAppendOutcome Outcome, int Added = 0, string? ErrorKind = null);
