namespace MagicPdfMerge.Core;

public enum ProtectionKind { None, Restrictions, OpenPassword, Certificate, Other }

/// <summary>How a file is protected: the kind, the algorithm's name and the permission bits (/P).</summary>
public sealed record ProtectionInfo(ProtectionKind Kind, string Algorithm, int P)
{
    public static readonly ProtectionInfo None = new(ProtectionKind.None, string.Empty, -1);
}

public enum CheckKind { Password, Unreadable, Image, Signatures, Count, Settings, OutputFolder, Demo }
/// <summary>
/// Numeric values rise from Fine (0) to Problem (2), so reordering changes any comparison of
/// levels.
/// </summary>
public enum CheckLevel { Fine, NeedsLook, Problem }
