namespace MagicPdfMerge.Core;

/// <summary>
/// Reads the computer name and two machine IDs.
/// </summary>
public interface IMachineInfo
{
    (string ComputerName, string RegistryMachineGuid, string HardwareUUID) ReadRaw();
    /// <summary>
    /// Also returned as the first element of the ReadRaw tuple.
    /// </summary>
    string ComputerName { get; }
}
