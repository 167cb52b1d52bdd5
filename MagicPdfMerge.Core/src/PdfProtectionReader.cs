using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MagicPdfMerge.Core
{
    /// <summary>
    /// A strongly-typed view of a PDF's <c>/Encrypt</c> dictionary.
    /// </summary>
    public sealed record EncryptDictionary(
        string Filter,
        int V,
        int R,
        int LengthBits,
        int P,
        string? Method)
    {
        /// <summary>
        /// <see langword="true"/> for the standard password security handler.
        /// </summary>
        public bool IsPasswordSecurity => Filter is "Standard";

        /// <summary>The encryption algorithm family.</summary>
        public string Algorithm => V switch
        {
            1 => "40 bit RC4",
            2 or 3 => $"{(LengthBits is >= 40 and <= 128 ? LengthBits : 40)} bit RC4",
            4 => Method == "AESV2" ? "128 bit AES" : Method == "AESV2Wrapped" ? "" : "Unknown",
            5 => "256 bit AES",
            _ => "",
        };
    }

    /// <summary>
    /// Reads a PDF's <c>/Encrypt</c> dictionary straight off the file's
    /// raw bytes, without opening the document with a password.
    /// </summary>
    public static partial class PdfProtectionReader
    {
        /// <summary>
        /// \G pins the match to the start of the window, so only a reference right after the key
        /// counts, not one found later in the 64 bytes.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"\G\s*(\d+)\s+(\d+)\s+R")]
        private static partial System.Text.RegularExpressions.Regex RegexRef();

        [System.Text.RegularExpressions.GeneratedRegex(@"/Filter\s*/([A-Za-z0-9_.]+)")]
        private static partial System.Text.RegularExpressions.Regex RegexFilter();

        [System.Text.RegularExpressions.GeneratedRegex(@"/V\s+(\d+)")]
        private static partial System.Text.RegularExpressions.Regex RegexV();

        [System.Text.RegularExpressions.GeneratedRegex(@"/R\s+(\d+)")]
        private static partial System.Text.RegularExpressions.Regex RegexR();

        [System.Text.RegularExpressions.GeneratedRegex(@"/Length\s+(\d+)")]
        private static partial System.Text.RegularExpressions.Regex RegexLength();

        /// <summary>
        /// The permission value is signed; the minus sign is captured with the digits.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"/P\s*(-?\d+)")]
        private static partial System.Text.RegularExpressions.Regex RegexP();

        /// <summary>/CFM /algorithm name, e.g. AESV2, AESV3 —
        /// used only to label the algorithm, not for decryption.</summary>
        [System.Text.RegularExpressions.GeneratedRegex(@"/CFM\s*/([A-Za-z0-9]+)")]
        private static partial System.Text.RegularExpressions.Regex RegexMethod();

        /// <summary>
        /// Scans the file's raw bytes for every <c>/Encrypt</c> key, resolves
        /// an indirect reference to the referenced object (or takes an inline
        /// dictionary as it stands), and extracts the security-handler keys.
        /// Returns <see langword="null"/> if no encryption dictionary is found.
        /// </summary>
        public static EncryptDictionary? Read(string path)
        {
            // The wide sharing flags let the file be read while another process still has it open
            // for writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                          FileShare.Read | FileShare.Write | FileShare.Delete,
                                          bufferSize: 64 * 1024,
                                          FileOptions.SequentialScan);

            // Every hit is parsed in file order and a later successful parse replaces an earlier
            // one, so the last parsable dictionary in the file wins.
            EncryptDictionary? best = null;
            foreach (long pos in IndexOfAll(fs, EncryptKey))
            {
                // 64 bytes is enough to hold an indirect reference such as "12 0 R" plus
                // surrounding whitespace.
                string ahead = ReadLatin1(fs, pos + EncryptKey.Length, 64);
                // Reject a longer identifier the prefix merely matches.
                if (ahead.Length > 0 && (char.IsLetterOrDigit(ahead[0]) || ahead[0] is '_'))
                    continue;

                string? keyed = null;
                var rm = RegexRef().Match(ahead);
                if (rm.Success)
                {
                    // Each indirect reference costs another full pass over the file to find its
                    // object header.
                    keyed = ReadReferencedDictionary(fs, rm.Groups[1].Value, rm.Groups[2].Value);
                }
                else if (ahead.TrimStart().StartsWith("<<", StringComparison.Ordinal))
                {
                    // Inline `/Encrypt<< ... >>`: pull the body straight out of the literal.
                    string fromHere = ReadLatin1(fs, pos + EncryptKey.Length, WindowSize);
                    // A dictionary longer than the 16 KiB window never balances inside it and
                    // yields null.
                    keyed = ExtractEncryptDictionaryBody(fromHere, fromHere.IndexOf("<<", StringComparison.Ordinal));
                }

                EncryptDictionary? fromBody = keyed is null ? null : ParseEncryptDictionary(keyed);
                if (fromBody is not null)
                    best = fromBody;
            }

            // Null when the file has no /Encrypt key or no hit produced a dictionary with a
            // /Filter.
            return best;
        }

        /// <summary>
        /// Latin-1 maps every byte to exactly one char, so string indices equal byte offsets and
        /// any byte sequence decodes without loss.
        /// </summary>
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;
        private static readonly byte[] EncryptKey = Latin1.GetBytes("/Encrypt");

        private static EncryptDictionary? ParseEncryptDictionary(string text)
        {
            var rFilter = RegexFilter().Match(text);
            // Without /Filter the text is not treated as an encryption dictionary at all.
            if (!rFilter.Success)
                return null;

            // Takes the first /CFM anywhere in the text, including nested crypt-filter
            // dictionaries.
            var rMethod = RegexMethod().Match(text);

            string topLevel = text;

            const string TypeEncrypt = "/Type/Encrypt";
            int p = text.IndexOf(TypeEncrypt, StringComparison.Ordinal);
            while (p >= 0 && (p + TypeEncrypt.Length < text.Length && char.IsLetter(text[p + TypeEncrypt.Length])))
                // Reject a longer identifier that merely starts with the token.
                p = text.IndexOf(TypeEncrypt, p + 3, StringComparison.Ordinal);

            if (p >= 0)
            {
                int bodyStart = text.IndexOf("<<", p, StringComparison.Ordinal);
                string? body = bodyStart < 0 ? null : ExtractEncryptDictionaryBody(text, bodyStart);
                if (body is not null)
                    topLevel = text.Remove(bodyStart, body.Length);
            }

            // Absent keys default to V 0, R 0, Length 40 and P -1; e.g. a V 2 dictionary without
            // /Length reports "40 bit RC4".
            return new EncryptDictionary(
                rFilter.Groups[1].Value,
                GetInt(RegexV().Match(topLevel), 0),
                GetInt(RegexR().Match(topLevel), 0),
                GetInt(RegexLength().Match(topLevel), 40),
                GetInt(RegexP().Match(topLevel), -1),
                rMethod.Success ? rMethod.Groups[1].Value : null);
        }

        private static int GetInt(System.Text.RegularExpressions.Match m, int fallback)
        {
            // Parsed as long first; a digit run too long even for long takes the fallback.
            return m.Success && long.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long v) ? (int)v : fallback;
        }

        /// <summary>
        /// Extracts one balanced PDF dictionary (<c>&lt;&lt; ... &gt;&gt;</c>)
        /// starting at <paramref name="openPos"/> (which must be exactly at
        /// an <c>&lt;&lt;</c> token). Skips over any string operand in
        /// between — both literal <c>(...)</c> (honoring the backslash
        /// escape) and hex <c>&lt;FFFF...></c> — so a <c>&lt;&lt;</c>/<c>&gt;&gt;</c>
        /// byte sequence that just happens to occur inside a string is not
        /// mistaken for a real delimiter; nested dictionaries are counted so
        /// an inner <c>/A &lt;&lt;...&gt;&gt;</c> doesn't end the extraction early.
        /// </summary>
        internal static string? ExtractEncryptDictionaryBody(string text, int openPos)
        {
            // The caller must point exactly at "<<"; anything else returns null rather than
            // searching.
            if (openPos < 0 || openPos + 1 >= text.Length || text[openPos] is not '<' || text[openPos + 1] is not '<')
                return null;
            // Depth counts open dictionaries; the first "<<" brings it to 1 and the matching ">>"
            // back to 0.
            int depth = 0;
            for (int i = openPos; i < text.Length; i++)
            {
                char c = text[i];
                if (c is '(')
                {
                    int paren = 1;
                    for (i += 1; i < text.Length && paren > 0; i++)
                    {
                        // A backslash consumes the next char, so an escaped parenthesis neither
                        // opens nor closes.
                        if (text[i] is '\\')
                            i++;
                        else if (text[i] is '(')
                            paren++;
                        else if (text[i] is ')')
                            paren--;
                    }

                    // The inner loop leaves i one past the closing ')'.
                    i--; // Outer for-loop increment lands after this string.

                    continue;
                }

                // Checked before the single '<' case so a dictionary opener is not taken for a hex
                // string.
                if (c is '<' && i + 1 < text.Length && text[i + 1] is '<')
                {
                    depth++;
                    i++;

                    continue;
                }

                if (c is '<')
                {
                    // Hex string operand — skip past its closing '>'.
                    int hexEnd = text.IndexOf('>', i);
                    // An unterminated hex string means the dictionary cannot be closed within this
                    // text.
                    if (hexEnd < 0)
                        return null;

                    i = hexEnd;

                    continue;
                }

                if (c is '>' && i + 1 < text.Length && text[i + 1] is '>')
                {
                    depth--;
                    i++;
                    if (depth is 0)
                        return text[openPos..(i + 1)];
                }
            }

            // Reached when the text ends before depth returns to 0, e.g. a dictionary cut off by
            // the read window.
            return null;
        }

        /// <summary>
        /// Looks up every <c>N gen obj</c> header for the referenced object and
        /// returns the first dictionary body that directly follows it and
        /// carries the standard security filter.
        /// </summary>
        private static string? ReadReferencedDictionary(FileStream fs, string objNum, string gen)
        {
            // Builds e.g. "12 0 obj"; only headers with single spaces between the parts are found.
            byte[] tokenBytes = Latin1.GetBytes($"{objNum}{BlankCharacter}{gen}{ObjEnd}");

            // Hits are tried in file order and the first qualifying one is returned.
            foreach (long pos in IndexOfAll(fs, tokenBytes))
            {
                // A digit right before the hit means it belongs to a longer object number.
                if (pos > 0 && ReadLatin1(fs, pos - 1, 1) is { Length: 1 } prior && char.IsDigit(prior[0]))
                    continue;

                // The `<<` must follow only whitespace after `obj`.
                string head = ReadLatin1(fs, pos + tokenBytes.Length, WindowSize);
                // Anything other than whitespace between "obj" and "<<" means the dictionary is
                // not the object's direct value, so the hit is skipped.
                int openPos = head.IndexOf("<<", StringComparison.Ordinal);
                if (openPos < 0 || head[..openPos].Trim().Length > 0)
                    continue;

                string? candidate = ExtractEncryptDictionaryBody(head, openPos);

                // Requires "/Filter /Standard"; white space between key and value is allowed.
                if (candidate is not null && RegexFilter().Match(candidate).Groups[1].Value == "Standard")
                    return candidate;
            }

            return null;
        }

        // Reads up to `length` bytes at `offset` as Latin-1 text and restores
        // the stream position afterwards.
        private static string ReadLatin1(FileStream fs, long offset, int length)
        {
            // An offset at or past the end yields an empty string rather than an exception.
            if (offset >= fs.Length)
                return "";
            long beforePos = fs.Position;
            fs.Position = offset;
            // Clamped so a read near the end of the file returns only the remaining bytes.
            int n = (int)Math.Min(length, fs.Length - offset);
            byte[] buffer = new byte[n];
            int read = fs.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            fs.Position = beforePos;

            return Latin1.GetString(buffer, 0, read);
        }

        /// <summary>
        /// Returns every byte offset in the file at which <paramref name="needle"/>
        /// occurs. The file is read forward in 1 MiB blocks; the last
        /// <c>needle.Length - 1</c> bytes of each block are carried over to the
        /// next read so a hit spanning a block boundary is still found.
        /// </summary>
        private static List<long> IndexOfAll(FileStream fs, byte[] needle)
        {
            var results = new List<long>();
            const int BlockSize = 1 * 1024 * 1024;
            byte[] readBuffer = new byte[BlockSize];
            // Number of leading bytes of readBuffer carried over from the previous read's tail.
            int carry = 0;
            long globalPos = 0;

            // Always scans from the start of the file, whatever the current stream position.
            fs.Position = 0;

            while (true)
            {
                int read = fs.Read(readBuffer, carry, readBuffer.Length - carry);
                if (read <= 0)
                    break;

                Span<byte> hay = readBuffer.AsSpan(0, carry + read);
                int offset = 0;

                while (true)
                {
                    // Advancing by idx + 1 also finds overlapping occurrences.
                    int idx = hay[offset..].IndexOf(needle.AsSpan());
                    if (idx < 0)
                        break;
                    // globalPos is the file offset of hay[0], which includes the carried-over
                    // bytes.
                    results.Add(globalPos + offset + idx);
                    offset += idx + 1;
                }

                // Retain the last needle.Length-1 bytes for the next read.
                int keep = Math.Min(needle.Length - 1, hay.Length);
                // Keeping one byte fewer than the needle means a complete hit never lies wholly
                // inside the carry. Example: for the 8-byte "/Encrypt", 7 bytes are kept and after
                // the first full block globalPos becomes 1048576 - 7 = 1048569.
                hay[^keep..].CopyTo(readBuffer.AsSpan(0, keep));
                globalPos += hay.Length - keep;
                carry = keep;
            }

            // Offsets come out in ascending file order.
            return results.Distinct().ToList();
        }

        private const string BlankCharacter = " ";

        private const string ObjEnd = " obj";

        /// <summary>
        /// Bytes read after an object header or an inline /Encrypt key when looking for its dictionary.
        /// </summary>
        private const int WindowSize = 16 * 1024;
    }
}
