using System.Text.Json;

namespace EmailDesk;

/// <summary>
/// The identities: separate sets of addresses and settings, each in a folder of its own under
/// Identities in the data folder; the main identity ("") is the data folder itself. Which one is
/// current, and whether to ask at start, are kept beside the identities' folders, so they are read
/// before an identity is chosen.
/// </summary>
public static class Identities
{
    static string Folder => Path.Combine(Settings.BaseDir, "Identities");
    static string FilePath => Path.Combine(Folder, "identities.json");

    sealed class Choice
    {
        public string Current { get; set; } = "";
        public bool AskAtStart { get; set; }
    }

    static Choice Read()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Choice>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) { Log.Error(ex, "Identities"); }
        return new();
    }

    static void Write(Choice choice)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(choice));
    }

    public static string Current() => Read().Current;

    public static bool AskAtStart
    {
        get => Read().AskAtStart;
        set { var c = Read(); c.AskAtStart = value; Write(c); }
    }

    /// <summary>The main identity ("") first, then each one made, alphabetically.</summary>
    public static List<string> All() =>
        [.. new[] { "" }.Concat(Directory.Exists(Folder)
            ? Directory.GetDirectories(Folder).Select(Path.GetFileName).OfType<string>().Order(StringComparer.CurrentCultureIgnoreCase)
            : [])];

    /// <summary>Makes a new identity: an empty folder, which gets its settings when it is first used.</summary>
    public static void Add(string name) => Directory.CreateDirectory(Path.Combine(Folder, name));

    public static void SetCurrent(string name)
    {
        var c = Read();
        c.Current = name;
        Write(c);
    }
}
