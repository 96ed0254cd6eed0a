namespace Obvitia.Windows;

/// <summary>How the Meeting's standing-memory record resolved.</summary>
public enum AnalystMemoryStatus
{
    /// <summary>A memory record exists carrying text.</summary>
    Present,

    /// <summary>No memory yet — the pane renders empty.</summary>
    Empty,
}

/// <summary>
/// The resolved standing-memory record for one Meeting's folder: a <see cref="Text"/> blob plus its
/// <see cref="Status"/>, with a <see cref="HasContent"/> convenience. The new-Meeting case is <see cref="None"/>.
/// </summary>
public sealed record AnalystMemory(AnalystMemoryStatus Status, string Text, string? ErrorKind)
{
    /// <summary>The empty record — the new-Meeting default.</summary>
    public static readonly AnalystMemory None = new(AnalystMemoryStatus.Empty, "", null);

    /// <summary>True when the record is present and carries non-empty text.</summary>
    public bool HasContent => Status == AnalystMemoryStatus.Present && Text.Length > 0;
}

/// <summary>How a memory submission resolved.</summary>
public enum AnalystMemoryAppendOutcome
{
    /// <summary>The edited content is on disk.</summary>
    Appended,

    /// <summary>The durable append failed.</summary>
    Failed,
}

/// <summary>
/// The outcome a memory submission resolved to.
/// </summary>
/// <param name="Outcome">Whether the edited content landed on disk or the durable append failed.</param>
/// <param name="Added">The number of newly-recorded lines this submit appended.</param>
/// <param name="ErrorKind">Why a <see cref="AnalystMemoryAppendOutcome.Failed"/> submit failed, or <see langword="null"/>.</param>
public readonly record struct AnalystMemoryAppend(AnalystMemoryAppendOutcome Outcome, int Added, string? ErrorKind);
