/*
 * Holds one subtitle line; object initializers must set Text and IsFinal, which are required,
 * while the other fields may stay null.
 */
namespace Obvitia.Stt;

/// <summary>客户端本地合并后的字幕行（UI 用）。</summary>
public sealed record SubtitleLine
{
    public required string Text { get; init; }
    public string? Translation { get; init; }
    public string? Speaker { get; init; }
    public required bool IsFinal { get; init; }

    public string? Origin { get; init; }

    public int? StartMs { get; init; }
}
