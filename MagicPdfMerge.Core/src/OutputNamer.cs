/*
 * Builds output file names from a pattern and makes each resulting PDF path unique. Fill
 * substitutes the tokens. Unique then sanitizes and shortens the result, and appends _2, _3 and so
 * on until the path is neither on disk nor already returned by the same instance. It records each
 * returned path in _used.
 */
using System.Globalization;
using System.Linq;

namespace MagicPdfMerge.Core;

/// <summary>
/// 파일명 패턴({name}·{n}·{from}·{to}·{label}) 치환과 중복 방지.
/// 치환은 <b>끝난 뒤 정규화</b>한다 — 원본 파일명 안의 /,\ 가 폴더 구조를 만들지 못하게 함.
/// </summary>
public sealed class OutputNamer
{
    /// <summary>파일명 패턴에서 치환되는 토큰.</summary>
    public static readonly string[] Tokens = { Token.FileName, Token.Sequence, Token.From, Token.To, Token.Label };

    public static class Token
    {
        public const string FileName = "{name}";
        public const string Sequence = "{n}";
        public const string From = "{from}";
        public const string To = "{to}";
        public const string Label = "{label}";
    }

    /// <summary>치환 토큰을 모두 지운 뒤 파일명으로 쓸 수 있는지.</summary>
    public static bool IsValidPattern(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }
        // Tokens are stripped case-insensitively, and any brace left over means an unknown token,
        // so {name}_{page} is rejected.
        string probe = Tokens.Aggregate(pattern, (s, t) => s.Replace(t, "", StringComparison.OrdinalIgnoreCase));
        return probe.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && probe.IndexOfAny(new[] { '{', '}' }) < 0;
    }

    /// <summary>패턴의 토큰을 치환한다. 라벨이 비어 있으면 순번으로.</summary>
    public static string Fill(string pattern, string name, int n, int count, int from, int to, string label)
    {
        // Sequence width follows the digit count of count: with count 12, n 3 becomes 03, and with
        // count 9 it stays 3.
        int width = Math.Max(1, count.ToString(CultureInfo.InvariantCulture).Length);
        string seq = n.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
        return pattern
            .Replace(Token.FileName, name, StringComparison.OrdinalIgnoreCase)
            .Replace(Token.Sequence, seq, StringComparison.OrdinalIgnoreCase)
            .Replace(Token.From, from.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(Token.To, to.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace(Token.Label, string.IsNullOrWhiteSpace(label) ? seq : label, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>입력에 없는 출력 파일명 결정 — 동일명은 번호 접미.</summary>
    public string Unique(string folder, string name)
    {
        name = Sanitize(name, "output");
        // Names over 150 characters are cut, and trailing spaces are trimmed before the .pdf
        // extension is added.
        if (name.Length > 150)
        {
            name = name.Substring(0, 150).TrimEnd();
        }

        string candidate = Path.Combine(folder, name + ".pdf");
        int i = 2;
        // Both checks are needed: _used covers paths already handed out but not yet written, and
        // File.Exists covers files already present.
        while (_used.Contains(candidate) || File.Exists(candidate))
        {
            candidate = Path.Combine(folder, $"{name}_{i}.pdf");
            i++;
        }
        _used.Add(candidate);
        return candidate;
    }

    /// <summary>파일명으로 쓸 수 없는 문자를 '_'로 치환.</summary>
    public static string Sanitize(string name, string fallback)
    {
        // The Windows-reserved characters are added explicitly so the result is the same on
        // platforms whose invalid set is shorter.
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }));
        // Control characters also become '_' and trailing dots are removed, so 'a/b.' gives 'a_b'
        // and '...' falls back.
        string s = new string(name.Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s.Length == 0 || s == "." || s == ".." ? fallback : s;
    }

    /// <summary>
    /// Case-insensitive, so Out.pdf and out.pdf count as the same path.
    /// </summary>
    private readonly HashSet<string> _used = new(StringComparer.OrdinalIgnoreCase);
}
