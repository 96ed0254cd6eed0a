namespace Obvitia.Session.Archive;

/// <summary>
/// Setters are private, so outside code gets a request only from Fresh, Overwrite or the
/// parameterless constructor, which equals Fresh; IsOverwrite is true only when Overwrite has set
/// Title and Markdown.
/// </summary>
public sealed record ArchiveSummarizeRequest
{
    /// <summary>Replace the existing file matched by <see cref="Title"/>
    /// instead of writing a new one.</summary>
    public bool IsOverwrite { get; private init; }

    /// <summary>The (frozen) title the caller wants to write under. Required when
    /// <see cref="IsOverwrite"/> is true; ignored otherwise.</summary>
    public string? Title { get; private init; }

    /// <summary>The (frozen) body the caller wants to write. Required when
    /// <see cref="IsOverwrite"/> is true; ignored otherwise.</summary>
    public string? Markdown { get; private init; }

    /// <summary>Normal fresh-write request — the title is generated from
    /// the transcript.</summary>
    public static ArchiveSummarizeRequest Fresh() => new();

    /// <summary>Overwrite the archive already on disk for <paramref name="title"/>
    /// with the supplied (frozen) markdown.</summary>
    public static ArchiveSummarizeRequest Overwrite(string title, string markdown) => new()
    {
        IsOverwrite = true,
        Title = title,
        Markdown = markdown,
    };
}
