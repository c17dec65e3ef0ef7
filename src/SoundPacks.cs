namespace EmailDesk;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;

/// <summary>
/// Optional sound packs: folders of "Pack - Event.wav" files, either under
/// the app's SoundPacks folder or under the user's own Sound Packs folder in
/// the data folder. When a pack is in both, the built-in one is used.
/// </summary>
public static class SoundPacks
{
    /// <summary>The Desk programs' sounds, event by event, in the order the dialog lists them.</summary>
    public static readonly (Sound Sound, string Label)[] Events =
    [
        (Sound.SignIn, "Sign in"), (Sound.NewMail, "New mail"), (Sound.Sent, "Message sent"),
        (Sound.Deleted, "Deleted"), (Sound.Restored, "Put back"), (Sound.Saved, "Saved"),
        (Sound.Problem, "Problem"), (Sound.Opened, "Message opened"), (Sound.Reminder, "Reminder"),
    ];

    public static string BuiltInDir => Path.Combine(AppContext.BaseDirectory, "SoundPacks");
    public static string UserDir => Path.Combine(Settings.Dir, "Sound Packs");
    /// <summary>
    /// Keys are "pack|sound". Misses are cached as null too, so files added outside Import are not
    /// seen until the cache is cleared.
    /// </summary>
    private static readonly Dictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every pack's name with its folder - built in packs then the
    /// user's own, alphabetically within each.</summary>
    public static List<(string Name, string Folder)> All()
    {
        var packs = new List<(string Name, string Folder)>();
        // Built-in packs are listed first, so when the user's folder has a pack of the same name
        // (ignoring case), the built-in folder is kept.
        foreach (var home in new[] { BuiltInDir, UserDir })
        {
            if (!Directory.Exists(home)) continue;
            foreach (var folder in Directory.GetDirectories(home).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                // Folders with no wav at all are not packs and are never listed.
                if (Directory.GetFiles(folder, "*.wav").Length == 0) continue;
                if (!packs.Any(x => x.Name.Equals(Path.GetFileName(folder), StringComparison.OrdinalIgnoreCase)))
                    packs.Add((Path.GetFileName(folder), folder));
            }
        }
        return packs;
    }

    /// <summary>The file a pack plays for an event, or null: a file whose
    /// name ends with the event ("... - New mail.wav"), so the folder names
    /// don't have to be.</summary>
    public static string? FileFor(string pack, Sound s)
    {
        var key = pack + "|" + s;
        if (Cache.TryGetValue(key, out var hit)) return hit;
        string? file = null;
        // An unknown sound gives a default tuple with a null Label, and an unknown pack gives a
        // null Folder. Either way the result is null.
        var label = Events.FirstOrDefault(e => e.Sound == s).Label;
        var folder = All().FirstOrDefault(p => p.Name.Equals(pack, StringComparison.OrdinalIgnoreCase)).Folder;
        if (label != null && folder != null)
            file = Directory.GetFiles(folder, "*.wav").FirstOrDefault(f =>
                Path.GetFileNameWithoutExtension(f).EndsWith(" - " + label, StringComparison.OrdinalIgnoreCase));
        return Cache[key] = file;
    }

    /// <summary>Unpacks a sound-pack download (a zip) or copies a pack folder
    /// into the user's own Sound Packs folder: every wav whose name a
    /// Desk event ends with comes with the pack's own folder's name
    /// when it has one, else the file's name. Returns the names
    /// brought in.</summary>
    public static List<string> Import(string path)
    {
        bool WantedWav(string file) => file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            && Events.Any(o => Path.GetFileNameWithoutExtension(file).EndsWith(" - " + o.Label, StringComparison.OrdinalIgnoreCase));
        string Safe(string s) => string.Concat(s.Split(Path.GetInvalidFileNameChars())).Trim();
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(path);
            foreach (var e in archive.Entries)
            {
                // Entries with ".." anywhere in their path, and wavs not named for an event, are
                // skipped.
                if (e.FullName.Contains("..") || !WantedWav(e.Name)) continue;
                var parts = e.FullName.Replace('\\', '/').Split('/');
                // The zip folder holding the file names the pack, so "Packs/Retro/Retro -
                // Sent.wav" gives "Retro". Top-level entries fall back to the file name.
                var name = Safe(PackName(e.Name, parts.Length > 1 ? parts[^2] : null));
                // A name made only of invalid characters comes out empty and is skipped.
                if (name.Length == 0) continue;
                var to = Path.Combine(UserDir, name);
                Directory.CreateDirectory(to);
                e.ExtractToFile(Path.Combine(to, Safe(e.Name)), true);
                done.Add(name);
            }
        }
        else if (Directory.Exists(path))
            foreach (var file in Directory.GetFiles(path, "*.wav", SearchOption.AllDirectories).Where(WantedWav))
            {
                var folder = Path.GetFileName(Path.GetDirectoryName(file))!;
                // Files directly in the chosen folder are named from the file. Files deeper down
                // take their immediate parent folder's name.
                var name = Safe(Path.GetFullPath(Path.GetDirectoryName(file)!) == Path.GetFullPath(path)
                    ? PackName(file, null) : folder);
                var to = Path.Combine(UserDir, name);
                Directory.CreateDirectory(to);
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
                done.Add(name);
            }
        // Cleared so FileFor finds the new files and drops cached misses.
        Cache.Clear();
        return done.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    internal static string PackName(string file, string? folder) => string.IsNullOrEmpty(folder)
        ? Path.GetFileNameWithoutExtension(file)[..Path.GetFileNameWithoutExtension(file).LastIndexOf(" - ", StringComparison.Ordinal)]
        : folder;
}
