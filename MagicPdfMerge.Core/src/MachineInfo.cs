/*
 * Collects three identifying strings for the licensing code and picks a reader by operating
 * system. On Windows, one registry value, one property of the first WMI query result and the
 * system volume serial are each read in their own try block, so a failure leaves only that value
 * null. On macOS, two external commands are run and values are taken from their text output. Other
 * platforms get three nulls.
 */
namespace MagicPdfMerge.Core;

using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using MagicPdfMerge.Licensing;

/// <summary>
/// Reads three raw values that identify this machine: the OS install id, the hostname, and
/// the system drive's serial. It makes no policy decision about them.
/// </summary>
public sealed class MachineInfo : IMachineInfo
{
    public string ComputerName => Environment.MachineName;

    public (string? OsInstallId, string? ComputerName, string? DiskSerial) ReadRaw() =>
        OperatingSystem.IsWindows() ? Windows() :
        OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() ? Mac() :
        (null, null, null);

    [SupportedOSPlatform("windows")]
    private static (string?, string?, string?) Windows()
    {
        string? guid = null, name = null, serial = null;
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                               .OpenSubKey(a.z.켅캪());
            guid = key?.GetValue(a.z.켅컞()) as string;
        }
        catch (Exception) { }
        try
        {
            using ManagementObjectSearcher q = new(a.z.켅컓());
            foreach (ManagementBaseObject o in q.Get())
            {
                name = o[a.z.켅컹()]?.ToString()?.Trim();
                break;
            }
        }
        catch (Exception) { }
        try
        {
            // A fixed root is used when the system directory has no root, and the serial is
            // formatted only when the call reports success.
            if (GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory) ?? a.z.켅컘(), null, 0, out uint raw, out _, out _, null, 0))
                serial = raw.ToString(a.z.켅컂());
        }
        catch (Exception) { }
        return (guid, name, serial);
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string root, StringBuilder? volName, int volNameLen,
        out uint serial, out uint maxLen, out uint flags, StringBuilder? fsName, int fsNameLen);

    private static (string?, string?, string?) Mac()
    {
        // If a command cannot start or throws, Run returns null, and the parsing helpers below
        // turn that into a null value.
        string reg = Run(a.z.켅컍(), a.z.켅캾())!;
        string host = Run(a.z.켅컮(), a.z.켅컩())!;
        return (KeyValueFrom(reg, a.z.캥컸()), KeyValueFrom(reg, a.z.캥캨()), LabelFrom(host, a.z.캥켅()));
    }

    private static string? Run(string exe, string args)
    {
        try
        {
            ProcessStartInfo info = new(exe, args) { RedirectStandardOutput = true, UseShellExecute = false };
            using Process? p = Process.Start(info);
            if (p is null) return null;
            string text = p.StandardOutput.ReadToEnd();
            // ReadToEnd already waits for the output stream to close. The wait then allows up to
            // five seconds for the process to exit, and the text is returned either way.
            p.WaitForExit(5000);
            return text;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Reads <c>name = "value"</c> out of command output.</summary>
    private static string? KeyValueFrom(string? text, string name)
    {
        if (text is null) return null;
        int at = text.IndexOf(a.z.캎() + name + a.z.캎(), StringComparison.Ordinal);
        if (at < 0) return null;
        // The value is the text between the first two double quotes after the first equals sign
        // that follows the name, so a line ending in = "ABC" yields ABC. Any missing piece gives
        // null.
        int eq = text.IndexOf('=', at);
        int open = eq < 0 ? -1 : text.IndexOf('"', eq + 1);
        int close = open < 0 ? -1 : text.IndexOf('"', open + 1);
        return open < 0 || close < 0 ? null : text[(open + 1)..close];
    }

    private static string? LabelFrom(string? text, string label)
    {
        if (text is null) return null;
        foreach (string line in text.Split('\n'))
            if (line.TrimStart().StartsWith(label, StringComparison.Ordinal))
                return line[(line.IndexOf(':') + 1)..].Trim();
        return null;
    }
}
