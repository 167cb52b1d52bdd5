using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MagicPdfMerge.Core;

/// <summary>A document as <see cref="PdfOpener.Open"/> found it; disposing it closes the document.</summary>
public sealed class OpenResult : IDisposable
{
    public OpenOutcome Outcome { get; init; }
    public PdfDocument? Document { get; init; }
    /// <summary>The password that opened the document; null when it opened without one.</summary>
    public string? PasswordUsed { get; init; }
    /// <summary>Why the file could not be read, in words a user understands.</summary>
    public string? Error { get; init; }

    public void Dispose() => Document?.Dispose();
}

/// <summary>Opens PDFs with PDFsharp: first without a password, then with each candidate in turn.</summary>
public static class PdfOpener
{
    /// <param name="forImport">Open so that pages can be copied into another document; otherwise read only.</param>
    public static OpenResult Open(string path, IEnumerable<string>? passwords, bool forImport = true)
    {
        PdfDocumentOpenMode mode = forImport ? PdfDocumentOpenMode.Import : PdfDocumentOpenMode.ReadOnly;
        PdfDocument? document;
        try
        {
            // Asked for a password, the provider gives up, and the reader returns null.
            document = PdfReader.Open(path, mode, args => args.Abort = true);
        }
        catch (Exception ex)
        {
            return new OpenResult { Outcome = OpenOutcome.Unreadable, Error = PlainMessage(ex) };
        }
        if (document is not null)
        {
            return Opened(document, null);
        }
        foreach (string password in passwords ?? [])
        {
            try
            {
                return Opened(PdfReader.Open(path, password, mode), password);
            }
            catch (PdfReaderException)
            {
                // Not this one.
            }
        }
        return new OpenResult { Outcome = OpenOutcome.NeedsPassword };
    }

    private static OpenResult Opened(PdfDocument document, string? password) =>
        new() { Outcome = OpenOutcome.Ok, Document = document, PasswordUsed = password };

    /// <summary>Why reading or writing a file failed.</summary>
    public static string Describe(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or PdfReaderException ? PlainMessage(ex)
            : Text.F("open.failed", "The file couldn't be processed: {0}", ex.Message);

    /// <summary>Why a file could not be opened.</summary>
    public static string PlainMessage(Exception ex) => ex switch
    {
        FileNotFoundException or DirectoryNotFoundException => Text.T("open.missing", "The file is no longer there."),
        UnauthorizedAccessException => Text.T("open.denied", "The program isn't allowed to read this file."),
        IOException => Text.T("open.inuse", "The file can't be read; another program may be using it."),
        _ => Text.T("open.damaged", "The file is damaged or isn't a PDF."),
    };
}
