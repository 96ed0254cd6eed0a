namespace Obvitia.Session.Archive;

public sealed record ArchiveSummarizeOutcome
{
    /// <summary>
    /// Required, so every initializer must set it; left unset it would silently default to Done,
    /// the first member.
    /// </summary>
    public required Result Kind { get; init; }

    /// <summary>Folder of the written archive (set for <see cref="Result.Done"/>).</summary>
    public string? Folder { get; init; }

    /// <summary>Human-readable reason the request didn't produce a result
    /// (set for <see cref="Result.Failed"/>).</summary>
    public string? Message { get; init; }

    /// <summary>Title of the archive (set for <see cref="Result.Done"/> and
    /// <see cref="Result.AlreadyArchived"/>).</summary>
    public string? Title { get; init; }

    /// <summary>Body of the archive (set for
    /// <see cref="Result.Done"/> and <see cref="Result.AlreadyArchived"/>).</summary>
    public string? Markdown { get; init; }

    public enum Result
    {
        Done,
        Failed,
        AlreadyArchived,
    }

    /// <summary>
    /// Title and markdown default to null, so a Done may carry only the folder; don't assume the
    /// body is present.
    /// </summary>
    public static ArchiveSummarizeOutcome Done(string folder, string? title = null, string? markdown = null) => new()
    {
        Kind = Result.Done,
        Folder = folder,
        Title = title,
        Markdown = markdown,
    };

    /// <summary>
    /// Only Message is set; Folder, Title and Markdown stay null.
    /// </summary>
    public static ArchiveSummarizeOutcome Failed(string message) => new()
    {
        Kind = Result.Failed,
        Message = message,
    };

    /// <summary>Non-error outcome — a summary is already on file, so
    /// re-summarising is a no-op to be treated as success.
    /// <paramref name="markdown"/> is the body currently on file.</summary>
    public static ArchiveSummarizeOutcome AlreadyArchived(string title, string? markdown) => new()
    {
        Kind = Result.AlreadyArchived,
        Title = title,
        Markdown = markdown,
    };
}
