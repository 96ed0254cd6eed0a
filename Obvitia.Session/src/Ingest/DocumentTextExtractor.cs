using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Obvitia.Session.Localization;

namespace Obvitia.Session.Ingest;

public enum DocumentExtractionError { Unsupported, Unreadable, Empty }

public sealed class DocumentExtractionException(DocumentExtractionError error, string extension, string message)
    : Exception(message)
{
    public DocumentExtractionError Error { get; } = error;
    /// <summary>The file's extension, lower-case with its dot (".pdf"), or "" when it has none.</summary>
    public string Extension { get; } = extension;
}

/// <summary>The text of the files a person's materials come in: plain text, Word (.docx) and PDF.</summary>
public static class DocumentTextExtractor
{
    private static readonly string[] TextExtensions = [".txt", ".md", ".csv"];

    public static string OpenDialogFilter(AppLanguage language) =>
        (language == AppLanguage.En ? "Documents" : "文档") + "|*.txt;*.md;*.csv;*.docx;*.pdf|"
        + (language == AppLanguage.En ? "All files" : "所有文件") + "|*.*";

    /// <summary>The document's text. IO errors reach the caller; a file that can't be used throws <see cref="DocumentExtractionException"/>.</summary>
    public static string Extract(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        string text;
        try
        {
            text = extension switch
            {
                _ when TextExtensions.Contains(extension) => File.ReadAllText(path, Encoding.UTF8),
                ".docx" => Word(path),
                ".pdf" => Pdf(path),
                _ => throw new DocumentExtractionException(DocumentExtractionError.Unsupported, extension, "unsupported file type " + extension),
            };
        }
        catch (Exception e) when (e is not (DocumentExtractionException or IOException or UnauthorizedAccessException))
        {
            throw new DocumentExtractionException(DocumentExtractionError.Unreadable, extension, e.Message);
        }
        text = text.Replace("\r\n", "\n").Trim();
        if (text.Length == 0) throw new DocumentExtractionException(DocumentExtractionError.Empty, extension, "the document has no text");
        return text;
    }

    private static string Word(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null) return "";
        return string.Join("\n", body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText));
    }

    private static string Pdf(string path)
    {
        using var document = UglyToad.PdfPig.PdfDocument.Open(path);
        return string.Join("\n", document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    /// <summary>What to tell the user, after "upload failed: ".</summary>
    public static L Message(DocumentExtractionError error, string extension) => error switch
    {
        DocumentExtractionError.Unsupported => new L($"不支持 {extension} 文件，请用 txt、md、docx 或 pdf。", $"{extension} files aren't supported; use txt, md, docx or pdf."),
        DocumentExtractionError.Empty => new L("文件里没有可读的文字。", "The file has no readable text."),
        _ => new L("文件打不开，可能已损坏或加密。", "The file can't be opened; it may be damaged or encrypted."),
    };
}
