using System.Globalization;
using System.Text.Json;
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Services;

/// <summary>
/// The program's strings, from the English strings file shipped in this assembly. It also answers
/// Core's <see cref="Text.Resolver"/>, with nothing for a key it lacks, so Core's English stands.
/// </summary>
public sealed class Lang
{
    private readonly Dictionary<string, string> strings;

    public Lang()
    {
        using var stream = typeof(Lang).Assembly.GetManifestResourceStream("MagicPdfMerge.Strings.en.json")!;
        strings = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        Text.Resolver = key => strings.GetValueOrDefault(key, "");
    }

    public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("en");

    /// <summary>The text for a key; a key with no text shows as itself.</summary>
    public string this[string key] => strings.TryGetValue(key, out var text) ? text : key;

    public string F(string key, params object?[] args) => string.Format(Culture, this[key], args);

    /// <summary>"1 file", "3 files": the key's ".one" text for one, the key's own for any other number.</summary>
    public string Count(string key, int n) => F(n == 1 && strings.ContainsKey(key + ".one") ? key + ".one" : key, n.ToString("N0", Culture));
}
