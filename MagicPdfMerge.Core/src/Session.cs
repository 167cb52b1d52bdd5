/*
 * Stores named job-setting profiles, plus theme and language, in a settings.json file inside a
 * given folder, and looks up UI strings through an optional resolver. ProfileStore loads when it
 * is built and repairs the state so a default profile exists and the current profile name points
 * to a real entry. SaveProfileAs and Switch both write the file again. Text returns the resolver's
 * non-empty string, or else the English text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MagicPdfMerge.Core;

public sealed class SavedState
{
    public string CurrentProfile { get; set; } = ProfileStore.DefaultProfile;
    public Dictionary<string, JobSettings> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Theme { get; set; }
    public string? Language { get; set; }
}

public sealed class ProfileStore
{
    public const string DefaultProfile = "Default profile";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private readonly string saveFile;
    public SavedState State { get; private set; } = new();

    public ProfileStore(string folder)
    {
        Directory.CreateDirectory(folder);
        saveFile = Path.Combine(folder, "settings.json");
        Load();
    }

    /// <summary>
    /// If the current profile is missing, a new settings object is stored under the default name,
    /// not the current one, and returned.
    /// </summary>
    public JobSettings Current => State.Profiles.TryGetValue(State.CurrentProfile, out var settings) ? settings : State.Profiles[DefaultProfile] = new();
    /// <summary>
    /// The default profile sorts first because it is ordered as an empty string.
    /// </summary>
    public IEnumerable<string> ProfileNames => State.Profiles.Keys.OrderBy(c => c == DefaultProfile ? "" : c, StringComparer.CurrentCultureIgnoreCase);

    public void Load()
    {
        try
        {
            if (File.Exists(saveFile)) State = JsonSerializer.Deserialize<SavedState>(File.ReadAllText(saveFile), Options) ?? new();
        }
        catch (JsonException)
        {
            // Malformed JSON is kept as a .corrupt copy before the state is reset, and an
            // IOException during that copy is ignored.
            try { File.Copy(saveFile, saveFile + ".corrupt", true); } catch (IOException) { }
            State = new();
        }
        // Rebuilding the dictionary restores case-insensitive keys, whatever comparer the
        // deserializer used.
        State.Profiles = new Dictionary<string, JobSettings>(State.Profiles, StringComparer.OrdinalIgnoreCase);
        if (!State.Profiles.ContainsKey(DefaultProfile)) State.Profiles[DefaultProfile] = new();
        if (!State.Profiles.ContainsKey(State.CurrentProfile)) State.CurrentProfile = DefaultProfile;
    }

    public void Save()
    {
        // The passwords are blanked in the live profiles too, not just in the written file.
        foreach (var profile in State.Profiles.Values) { profile.Security.OpenPassword = ""; profile.Security.OwnerPassword = ""; }
        // Writing to a .tmp file and then moving it means a failed write leaves the old
        // settings.json in place.
        var temporary = saveFile + ".tmp"; File.WriteAllText(temporary, JsonSerializer.Serialize(State, Options)); File.Move(temporary, saveFile, true);
    }

    public void SaveProfileAs(string name, JobSettings settings)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("Profile name cannot be empty.");
        // Because keys ignore case, saving as "Work" replaces an existing "work" entry.
        State.Profiles[name] = settings.Clone(); State.CurrentProfile = name; Save();
    }

    /// <summary>
    /// An unknown name keeps the current profile, but the file is still saved and a clone of the
    /// current profile is returned.
    /// </summary>
    public JobSettings Switch(string name) { if (State.Profiles.ContainsKey(name)) State.CurrentProfile = name; Save(); return Current.Clone(); }
}

public static class Text
{
    public const string None = "";
    public static Func<string, string>? Resolver { get; set; }
    public static string T((string Key, string English) text) => T(text.Key, text.English);
    public static string F((string Key, string English) text, params object?[] args) => F(text.Key, text.English, args!);
    public static string T(string key, string english) => Resolver?.Invoke(key) is { Length: > 0 } value ? value : english;
    /// <summary>
    /// A translated format with bad placeholders falls back to the English format, and a
    /// FormatException from the English format itself is not caught.
    /// </summary>
    public static string F(string key, string english, params object[] args) { var format = T(key, english); try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args); } catch (FormatException) { return string.Format(System.Globalization.CultureInfo.CurrentCulture, english, args); } }
}
