namespace MagicPdfMerge.Core;

/// <summary>
/// Reads the computer name and two machine IDs.
/// </summary>
public interface IMachineInfo
{
    (string? OsInstallId, string? ComputerName, string? DiskSerial) ReadRaw();
    /// <summary>
    /// Also read, as the second element, by ReadRaw.
    /// </summary>
    string ComputerName { get; }
}
