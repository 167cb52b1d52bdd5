namespace MagicPdfMerge.Core;

public enum ProtectionKind { None, Restrictions, OpenPassword, Certificate, Other }

public enum CheckKind { Password, Unreadable, Image, Signatures, Count, Settings, OutputFolder, Demo }
/// <summary>
/// Numeric values rise from Fine (0) to Problem (2), so reordering changes any comparison of
/// levels.
/// </summary>
public enum CheckLevel { Fine, NeedsLook, Problem }
