namespace Obvitia.Windows;

/// <summary>The result of recording to the Analyst's memory.</summary>
public enum AnalystMemoryAppendOutcome
{
    /// <summary>
    /// The memory was updated in full with the new entry.
    /// </summary>
    Written,
    /// <summary>Nothing is there to record — no report and no usable host feedback.</summary>
    NothingNew,
    /// <summary>The memory is unreadable or could not be updated whole, so it was left
    /// untouched rather than guessed at.</summary>
    Refused,
}

/// <summary>What the memory currently holds.</summary>
public enum AnalystMemoryStatus
{
    /// <summary>No memory recorded yet.</summary>
    Empty,
    /// <summary>The memory has content and can be shown.</summary>
    Present,
    /// <summary>The file exists but could not be read.</summary>
    Unreadable,
}
