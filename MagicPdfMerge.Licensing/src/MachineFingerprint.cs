using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MagicPdfMerge.Licensing;

/// <summary>
/// The activation key is **bound to a machine**. The fingerprint is composed of three independent
/// identifiers — the machine id, the motherboard serial number, and the system-disk serial — each
/// salted and hashed on its own and joined with '.'. The raw values are supplied by the caller.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>Sentinel used when a component is genuinely unavailable on this host.</summary>
    public const string Missing = "-"; // single dash — chosen to be invalid hex and visually obvious in logs

    /// <summary>Each component contributes 32 hex chars (128 bits) before joining with '.'.</summary>
    private const int PartHexLength = 32;

    /// <summary>App-specific salt so the hashes can't be reused as stable identifiers elsewhere.</summary>
    private const string Salt = "ZenlaVia.PstRecovery.Machine.v1";

    /// <summary>Compose the canonical fingerprint string from three raw component values.</summary>
    public static string FromRawValues(string machineId, string boardSerial, string diskSerial) =>
        string.Join('.', HashPart(nameof(machineId), machineId),
                         HashPart(nameof(boardSerial), boardSerial),
                         HashPart(nameof(diskSerial), diskSerial));

    /// <summary>True when the fingerprint looks like our three-part format, with placeholders allowed.</summary>
    public static bool IsWellFormed(string fingerprint)
    {
        string[]? parts = Split(fingerprint);
        // Rejects "-.-.-": a fingerprint with no real component identifies nothing, even though
        // Split accepts it.
        return parts is not null && parts.Any(p => p != Missing);
    }

    /// <summary>
    /// Compare a *granted* key's bound fingerprint against the host's *current* fingerprint.
    /// Allows a single component to drift so long as at least 2 parts on EACH side are real;
    /// otherwise the two fingerprints must be identical.
    /// </summary>
    public static bool Matches(string a, string b)
    {
        string[]? pa = Split(a);
        string[]? pb = Split(b);
        if (pa is null || pb is null)
        {
            return false;
        }
        int realA = pa.Count(p => p != Missing);
        int realB = pb.Count(p => p != Missing);
        // With fewer than two real parts on either side, drift tolerance is off and only an exact
        // match with at least one real part counts.
        if (realA < 2 || realB < 2)
        {
            return realA > 0 && pa.SequenceEqual(pb);
        }
        int matched = 0;
        // Positions missing on both sides never count, so "x.-.z" vs "x.-.w" has only one match
        // and fails.
        for (int i = 0; i < 3; i++)
        {
            if (pa[i] != Missing && pa[i] == pb[i])
            {
                matched++;
            }
        }
        // Two of three equal real parts suffice, so any single component may change.
        return matched >= 2;
    }

    private static string[]? Split(string? fingerprint)
    {
        // A well-formed value is at most 98 chars (3 × 32 hex + 2 dots), so anything over 120 is
        // refused before splitting.
        if (string.IsNullOrEmpty(fingerprint) || fingerprint.Length > 120)
        {
            return null; // cheap length guard before the split
        }
        string[] parts = fingerprint.Split('.');
        if (parts.Length != 3)
        {
            return null;
        }
        foreach (string part in parts)
        {
            if (part == Missing)
            {
                continue;
            }
            if (part.Length != PartHexLength)
            {
                return null;
            }
            foreach (char c in part)
            {
                // HashPart emits lowercase, and Matches compares ordinally, so uppercase hex is
                // refused to keep one spelling per value.
                if (!Uri.IsHexDigit(c) || char.IsUpper(c))
                {
                    return null; // lowercase hex only
                }
            }
        }
        return parts;
    }

    private static string HashPart(string name, string raw)
    {
        // A null raw value is treated like an empty one and becomes Missing.
        string trimmed = (raw ?? string.Empty).Trim();
        if (trimmed.Length == 0 || IsPlaceholder(trimmed))
        {
            return Missing;
        }
        // The component name is hashed in so equal raw values in different slots hash differently;
        // uppercasing makes the hash case-insensitive.
        byte[] bytes = Encoding.UTF8.GetBytes($"{Salt}\n{name}\n{trimmed.ToUpperInvariant()}");
        // First 16 digest bytes give 32 hex chars, lowercased to satisfy Split.
        return Convert.ToHexString(SHA256.HashData(bytes), 0, PartHexLength / 2).ToLowerInvariant();
    }

    /// <summary>
    /// Strings that appear as "field not populated" — they identify nothing and would otherwise
    /// collapse every such host onto one fingerprint. Treated as <see cref="Missing"/>.
    /// </summary>
    private static bool IsPlaceholder(string v)
    {
        string upper = v.ToUpperInvariant();
        // The final test also catches filler such as "FFFF-FFFF" or "0000 0000"; empty input never
        // gets here.
        return upper is "0" or "00" or "000" or "NONE" or "NULL" or "N/A" or "NA" or "NOTPRESENT"
            or "DEFAULTSTRING" or "STANDARD" or "UNKNOWN" or "TOBEFILLEDBYOEM" or "NOTSPECIFIED"
            or "APPLICATIONSOFTWAREINSTALLED" or "ZZZZZZZZ" || upper.All(c => c is '0' or 'F' or '-' or ' ');
    }
}
