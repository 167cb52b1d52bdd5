/*
 * Holds the state of one queued input file, the settings of a job, and a parser for page-range
 * text. JobFile.FromPath takes the path, size and date from disk and then calls Refresh. Refresh
 * sorts the file into a FileStatus, either by loading an image directly or by reading a PDF's
 * encryption and trying candidate passwords through PdfOpener. The option classes are property
 * bags with defaults that JobSettings groups. Validate checks only the options the chosen modes
 * use, Clone copies through JSON, and PageRanges turns one-based page text into zero-based index
 * lists.
 */
namespace MagicPdfMerge.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

/// <summary>One queued file.</summary>
public sealed class JobFile
{
    /// <summary>
    /// Shared by every JobFile. Interlocked.Increment keeps ids unique across threads, so the first
    /// file gets 1 and the next gets 2, in creation order.
    /// </summary>
    private static int lastId;

    public static readonly string[] ImageExtensions = [a.z.컏(), a.z.캫(), a.z.컠()];

    private readonly int id = Interlocked.Increment(ref lastId);

    private readonly string path = null!;

    private readonly DateTime modified;

    private readonly long sizeBytes;

    private readonly bool isImage;

    private string? password;

    private FileStatus status;

    private string? error;

    private int outputCount;

    public int Id => id;

    public required string Path
    {
        get => path;
        init => path = value;
    }

    /// <summary>
    /// System.IO.Path is spelled out because the Path property hides the type's short name.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);

    public string BaseName => System.IO.Path.GetFileNameWithoutExtension(Path);

    public DateTime Modified
    {
        get => modified;
        init => modified = value;
    }

    /// <summary>Length of the file on disk when it was added.</summary>
    public long SizeBytes
    {
        get => sizeBytes;
        init => sizeBytes = value;
    }

    /// <summary>True for a picture that becomes a page of its own.</summary>
    public bool IsImage
    {
        get => isImage;
        init => isImage = value;
    }

    /// <summary>
    /// Only Refresh changes this, through the private setter.
    /// </summary>
    public ProtectionInfo Protection
    {
        get => protection;
        private set => protection = value;
    }

    public PdfFacts Facts
    {
        get => facts;
        private set => facts = value;
    }

    public int PageCount => Facts.Pages;

    /// <summary>
    /// The password that opens this specific file; tried first on every refresh.
    /// </summary>
    public string? Password
    {
        get => password;
        set => password = value;
    }

    /// <summary>1-based page spec such as "1-3,7-8"; empty while the file is new.</summary>
    public string Range
    {
        get => range;
        set => range = value;
    }

    public FileStatus Status
    {
        get => status;
        set => status = value;
    }

    public string? Error
    {
        get => error;
        set => error = value;
    }

    /// <summary>Output files the last run of this file produced; zero until it has run.</summary>
    public int OutputCount
    {
        get => outputCount;
        set => outputCount = value;
    }

    /// <summary>
    /// NeedsPassword, Unreadable, Unsupported and any other status are left out.
    /// </summary>
    public bool CanUse => Status is FileStatus.Ready or FileStatus.Done or FileStatus.Failed;

    public static bool IsImagePath(string path) => ImageExtensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A missing file still yields a JobFile, with Modified at DateTime.MinValue and SizeBytes 0,
    /// and Refresh then sets its status. IsImage is judged from the path as given, while Path
    /// stores the full path.
    /// </summary>
    public static JobFile FromPath(string path, IEnumerable<string>? passwords = null)
    {
        FileInfo info = new(path);
        JobFile file = new()
        {
            Path = info.FullName,
            IsImage = IsImagePath(path),
            Modified = info.Exists ? info.LastWriteTime : DateTime.MinValue,
            SizeBytes = info.Exists ? info.Length : 0L,
        };
        file.Refresh(passwords);
        return file;
    }

    /// <summary>
    /// Re-reads the file's protection and facts, trying its own <see cref="Password"/>
    /// first and then the given passwords.
    /// </summary>
    public void Refresh(IEnumerable<string>? passwords = null)
    {
        // Cleared first so that a message from an earlier refresh does not survive a successful
        // one.
        Error = null;
        if (IsImage)
        {
            // An image is loaded only to prove it can be read and is disposed at once. It never
            // goes through the PDF protection checks below.
            try
            {
                using PdfSharp.Drawing.XImage _ = PdfSharp.Drawing.XImage.FromFile(Path);
                Facts = new PdfFacts(1, 0, 0, 0, 0);
                Status = FileStatus.Ready;
            }
            catch (Exception)
            {
                Status = FileStatus.Unreadable;
                Error = Text.T(a.z.컉(), a.z.켉());
            }
            return;
        }

        EncryptDictionary? encryption;
        try
        {
            encryption = PdfProtectionReader.Read(Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = FileStatus.Unreadable;
            Error = PdfOpener.PlainMessage(ex);
            return;
        }

        // Encryption that is not password-based is never opened with the candidate passwords. The
        // filter decides between Certificate and Other, and the file is marked Unsupported.
        if (encryption is { IsPasswordSecurity: false })
        {
            Protection = new ProtectionInfo(
                encryption.Filter == a.z.캣() ? ProtectionKind.Certificate : ProtectionKind.Other,
                encryption.Algorithm, encryption.P);
            Status = FileStatus.Unsupported;
            Error = Text.T(a.z.컪(), a.z.캻());
            return;
        }

        // Order matters: the file's own password is tried before the supplied list. Duplicates are
        // not removed.
        List<string> candidates = [];
        if (!string.IsNullOrEmpty(Password)) candidates.Add(Password);
        if (passwords is not null) candidates.AddRange(passwords);

        using OpenResult opened = PdfOpener.Open(Path, candidates, false);
        switch (opened.Outcome)
        {
            case OpenOutcome.Ok:
                Facts = PdfFacts.Read(opened.Document!);
                // Stores whichever candidate worked. That is null when the file opened without
                // one, so a stored password can be cleared here.
                Password = opened.PasswordUsed;
                // An unencrypted file gets None. An encrypted file that opened with no password
                // counts as Restrictions, and one that needed a password counts as OpenPassword.
                Protection = encryption is null
                    ? ProtectionInfo.None
                    : new ProtectionInfo(
                        opened.PasswordUsed is null ? ProtectionKind.Restrictions : ProtectionKind.OpenPassword,
                        encryption.Algorithm, encryption.P);
                // A document that opens but has no pages is still treated as unreadable.
                if (Facts.Pages == 0)
                {
                    Status = FileStatus.Unreadable;
                    Error = Text.T(a.z.컈(), a.z.캖());
                }
                else if (Status != FileStatus.Done)
                {
                    Status = FileStatus.Ready;
                }
                break;
            case OpenOutcome.NeedsPassword:
                // Encryption may be null here, so the algorithm falls back to a default and the
                // permission value becomes -1.
                Protection = new ProtectionInfo(ProtectionKind.OpenPassword, encryption?.Algorithm ?? a.z.캵(), encryption?.P ?? -1);
                Status = FileStatus.NeedsPassword;
                break;
            // Every other outcome is reported with the opener's own message.
            default:
                Status = FileStatus.Unreadable;
                Error = opened.Error;
                break;
        }
    }

    private ProtectionInfo protection = ProtectionInfo.None;

    private PdfFacts facts = PdfFacts.Empty;

    private string range = a.z.캵();
}

/// <summary>
/// Settings for splitting. Each SplitMode reads only its own fields, while Pattern applies to all
/// of them. The defaults are two pages per file, two parts and 10 MB.
/// </summary>
public sealed class SplitOptions
{
    private SplitMode mode;

    private bool folderPerFile;

    public SplitMode Mode
    {
        get => mode;
        set => mode = value;
    }

    public int EveryN
    {
        get => everyN;
        set => everyN = value;
    }

    public int Parts
    {
        get => parts;
        set => parts = value;
    }

    public string Ranges
    {
        get => ranges;
        set => ranges = value;
    }

    public double MaxSizeMb
    {
        get => maxSizeMb;
        set => maxSizeMb = value;
    }

    public string Text
    {
        get => text;
        set => text = value;
    }

    public string Pattern
    {
        get => pattern;
        set => pattern = value;
    }

    /// <summary>Gives every input its own sub-folder under the chosen one.</summary>
    public bool FolderPerFile
    {
        get => folderPerFile;
        set => folderPerFile = value;
    }

    private int everyN = 2;

    private int parts = 2;

    private string ranges = a.z.캵();

    private double maxSizeMb = 10d;

    private string text = a.z.캵();

    private string pattern = a.z.컴();
}

/// <summary>
/// Settings for merging into one file named FileName. MaxSizeMb, 25 by default, counts only when
/// SplitBySize is set.
/// </summary>
public sealed class MergeOptions
{
    private bool alternate;

    private bool splitBySize;

    public string FileName
    {
        get => fileName;
        set => fileName = value;
    }

    public bool BookmarksFromNames
    {
        get => bookmarksFromNames;
        set => bookmarksFromNames = value;
    }

    /// <summary>True: take pages from the files in turn rather than one file after another.</summary>
    public bool Alternate
    {
        get => alternate;
        set => alternate = value;
    }

    /// <summary>Cut the merged output into files of at most <see cref="MaxSizeMb"/>.</summary>
    public bool SplitBySize
    {
        get => splitBySize;
        set => splitBySize = value;
    }

    public double MaxSizeMb
    {
        get => maxSizeMb;
        set => maxSizeMb = value;
    }

    private string fileName = a.z.캴();

    private bool bookmarksFromNames = true;

    private double maxSizeMb = 25d;
}

/// <summary>
/// Output protection settings. ConfirmPassword exists only to be compared with OpenPassword in
/// JobSettings.Validate.
/// </summary>
public sealed class SecurityOptions
{
    private OutputProtection mode;

    public OutputProtection Mode
    {
        get => mode;
        set => mode = value;
    }

    public string OpenPassword
    {
        get => openPassword;
        set => openPassword = value;
    }

    /// <summary>Not written to preferences.</summary>
    [JsonIgnore]
    public string ConfirmPassword
    {
        get => confirmPassword;
        set => confirmPassword = value;
    }

    public string OwnerPassword
    {
        get => ownerPassword;
        set => ownerPassword = value;
    }

    public bool PermitPrint
    {
        get => permitPrint;
        set => permitPrint = value;
    }

    public bool PermitCopy
    {
        get => permitCopy;
        set => permitCopy = value;
    }

    public bool PermitEdit
    {
        get => permitEdit;
        set => permitEdit = value;
    }

    private string openPassword = a.z.캵();

    private string confirmPassword = a.z.캵();

    private string ownerPassword = a.z.캵();

    private bool permitPrint = true;

    private bool permitCopy = true;

    private bool permitEdit = true;
}

public sealed class PropertiesOptions
{
    private PropertiesMode mode;

    public PropertiesMode Mode
    {
        get => mode;
        set => mode = value;
    }

    public string Title
    {
        get => title;
        set => title = value;
    }

    public string Author
    {
        get => author;
        set => author = value;
    }

    public string Subject
    {
        get => subject;
        set => subject = value;
    }

    public string Keywords
    {
        get => keywords;
        set => keywords = value;
    }

    private string title = a.z.캵();

    private string author = a.z.캵();

    private string subject = a.z.캵();

    private string keywords = a.z.캵();
}

public sealed class OutputOptions
{
    /// <summary>Folder the output is written to.</summary>
    public string Folder
    {
        get => folder;
        set => folder = value;
    }

    /// <summary>Carry the inputs' bookmarks over into the output.</summary>
    public bool KeepBookmarks
    {
        get => keepBookmarks;
        set => keepBookmarks = value;
    }

    /// <summary>Check every file after it has been written.</summary>
    public bool Verify
    {
        get => verify;
        set => verify = value;
    }

    public LogFormat Log
    {
        get => log;
        set => log = value;
    }

    public bool OpenFolderWhenDone
    {
        get => openFolderWhenDone;
        set => openFolderWhenDone = value;
    }

    private string folder = a.z.캵();

    private bool keepBookmarks = true;

    private bool verify = true;

    private LogFormat log = LogFormat.Excel;

    private bool openFolderWhenDone = true;
}

/// <summary>
/// Groups the option sets of one job, each starting as a fresh default instance. Mode decides which
/// of Split and Merge Validate looks at.
/// </summary>
public sealed class JobSettings
{
    private JobMode mode;

    public JobMode Mode
    {
        get => mode;
        set => mode = value;
    }

    public SplitOptions Split
    {
        get => split;
        set => split = value;
    }

    public MergeOptions Merge
    {
        get => merge;
        set => merge = value;
    }

    public SecurityOptions Security
    {
        get => security;
        set => security = value;
    }

    public PropertiesOptions Properties
    {
        get => properties;
        set => properties = value;
    }

    public OutputOptions Output
    {
        get => output;
        set => output = value;
    }

    /// <summary>
    /// Problems are collected rather than stopped at the first, so several messages can come back
    /// at once. An empty list means the settings pass.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        List<string> problems = [];
        if (Mode == JobMode.Split)
        {
            switch (Split.Mode)
            {
                // The when filters make a case match only when its value is bad. A valid value, or
                // a mode with no check, adds nothing.
                case SplitMode.EveryN when Split.EveryN < 1:
                    problems.Add(Text.T(a.z.컌(), a.z.컜()));
                    break;
                case SplitMode.EqualParts when Split.Parts < 2:
                    problems.Add(Text.T(a.z.컧(), a.z.컒()));
                    break;
                // Ranges are parsed with a page count of 100000 rather than a real document's,
                // through PageRanges.IsValid.
                case SplitMode.Ranges or SplitMode.ExtractPages when !PageRanges.IsValid(Split.Ranges):
                    problems.Add(Text.T(a.z.컭(), a.z.컚()));
                    break;
                case SplitMode.BySize when Split.MaxSizeMb < 0.1:
                    problems.Add(Text.T(a.z.캛(), a.z.켋()));
                    break;
                case SplitMode.ByText when string.IsNullOrWhiteSpace(Split.Text):
                    problems.Add(Text.T(a.z.컡(), a.z.캷()));
                    break;
            }
            // The naming pattern is checked in every split mode.
            if (!OutputNamer.IsValidPattern(Split.Pattern))
                problems.Add(Text.T(a.z.컻(), a.z.컗()));
        }
        else
        {
            // Any mode other than Split is checked as a merge. The name must be non-blank and free
            // of invalid file-name characters, so a name containing a slash fails on every
            // platform.
            if (string.IsNullOrWhiteSpace(Merge.FileName) || Merge.FileName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                problems.Add(Text.T(a.z.켈(), a.z.컝()));
            if (Merge.SplitBySize && Merge.MaxSizeMb < 0.1)
                problems.Add(Text.T(a.z.캛(), a.z.켋()));
        }

        if (Security.Mode == OutputProtection.Password)
        {
            // At least one password is required. The confirmation must match the open password
            // even when only an owner password is given, so in that case it must be empty too.
            if (Security.OpenPassword.Length == 0 && Security.OwnerPassword.Length == 0)
                problems.Add(Text.T(a.z.캳(), a.z.캝()));
            else if (Security.ConfirmPassword != Security.OpenPassword)
                problems.Add(Text.T(a.z.컛(), a.z.캱()));
        }
        return problems;
    }

    /// <summary>A deep copy, including the password confirmation that JSON leaves out.</summary>
    public JobSettings Clone()
    {
        // The JSON round trip yields new nested option objects. ConfirmPassword is marked
        // JsonIgnore, so it is copied by hand afterwards.
        string json = JsonSerializer.Serialize(this);
        JobSettings copy = JsonSerializer.Deserialize<JobSettings>(json)!;
        copy.Security.ConfirmPassword = Security.ConfirmPassword;
        return copy;
    }

    private SplitOptions split = new();

    private MergeOptions merge = new();

    private SecurityOptions security = new();

    private PropertiesOptions properties = new();

    private OutputOptions output = new();
}

/// <summary>One-based page specs such as "1-3,7-8,12".</summary>
public static class PageRanges
{
    /// <summary>
    /// Valid means the text parses and gives at least one non-empty range. Empty text gives an
    /// empty list and fails, as do "0" and "5-3".
    /// </summary>
    public static bool IsValid(string text) => Parse(text, 100000) is { Count: > 0 };

    /// <remarks>
    /// Returns zero-based page indexes, one list per comma- or semicolon-separated range, or null when the text does not parse.
    /// </remarks>
    public static List<List<int>>? Parse(string? text, int pageCount)
    {
        // Each piece split on commas or semicolons becomes one list. Inside a piece,
        // whitespace-separated items add to the same list, so "1-3 7, 9" with ten pages gives
        // [[0,1,2,6],[8]].
        List<List<int>> ranges = [];
        foreach (string piece in (text ?? a.z.캵()).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            List<int> pages = [];
            foreach (string item in piece.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                int from;
                int to;
                // Only the first dash splits, so "1-2-3" fails because "2-3" is not a number.
                int dash = item.IndexOf('-');
                if (dash < 0)
                {
                    if (!int.TryParse(item, out from)) return null;
                    to = from;
                }
                else
                {
                    string left = item[..dash].Trim();
                    string right = item[(dash + 1)..].Trim();
                    // An open end defaults to page 1 or to pageCount, so with ten pages "-3" means
                    // 1-3 and "8-" means 8-10. A lone dash is rejected.
                    from = 1;
                    to = pageCount;
                    if (left.Length == 0 && right.Length == 0) return null;
                    if (left.Length > 0 && !int.TryParse(left, out from)) return null;
                    if (right.Length > 0 && !int.TryParse(right, out to)) return null;
                }
                // This check runs before clipping. With ten pages, "12-" gives a to of 10, below a
                // from of 12, and rejects the whole text, while "12" alone passes here.
                if (from < 1 || to < from) return null;
                // Pages past pageCount are dropped, so "8-12" with ten pages gives indexes 7, 8
                // and 9.
                for (int page = from; page <= Math.Min(to, pageCount); page++)
                    pages.Add(page - 1);
            }
            // A piece that yields no pages after clipping is left out rather than added empty.
            if (pages.Count > 0) ranges.Add(pages);
        }
        return ranges;
    }
}
