using System.Text.Json;

namespace EmailDesk;

/// <summary>
/// Someone in the address book, or a group of them. A group has a name and its members'
/// addresses, and no address of its own.
/// </summary>
public class Contact
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsGroup { get; set; }
    /// <summary>A group's members, by address, so a person's changed name shows in the group.</summary>
    public List<string> Members { get; set; } = [];
}

/// <summary>
/// The address book, kept in contacts.json in the data folder (the file Back Up and Restore
/// carry). Read when first used, and read again when the data folder changes with the identity.
/// </summary>
public static class Contacts
{
    static List<Contact>? _all;
    static string _readFrom = "";
    static string FilePath => Path.Combine(Settings.Dir, "contacts.json");
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static List<Contact> All
    {
        get
        {
            if (_all != null && _readFrom == FilePath) return _all;
            _readFrom = FilePath;
            _all = [];
            try
            {
                // A missing file is an empty book; a damaged one is logged and also read as empty.
                if (File.Exists(FilePath)) _all = JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(FilePath)) ?? [];
            }
            catch (Exception ex) { Log.Error(ex, "Contacts"); }
            return _all;
        }
    }

    /// <summary>Whether a person (not a group) with this address is in the book, ignoring case.</summary>
    public static bool Contains(string email) =>
        All.Any(c => !c.IsGroup && c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

    /// <summary>Adds a person and saves the book at once.</summary>
    public static void Add(string name, string email)
    {
        All.Add(new Contact { Name = name, Email = email });
        Save();
    }

    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.Dir);
            // Written beside and then moved over, as settings.json is, so a failed write leaves the
            // old book whole.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(All, Options));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception ex) { Log.Error(ex, "Contacts.Save"); }
    }

    /// <summary>
    /// How a contact goes into a To line: "Name &lt;address&gt;" (the name quoted when it holds a
    /// comma or the like), or the address alone. A group is its members, with semicolons between,
    /// each named as the book names them.
    /// </summary>
    public static string Format(Contact c) => c.IsGroup
        ? string.Join("; ", (c.Members ?? []).Select(m =>
            All.FirstOrDefault(p => !p.IsGroup && p.Email.Equals(m, StringComparison.OrdinalIgnoreCase)) is { } person ? Format(person) : m))
        : string.IsNullOrWhiteSpace(c.Name) ? c.Email : Quoted(c.Name.Trim()) + " <" + c.Email + ">";

    /// <summary>A name in quotes only when it holds a character that would split or end it in an
    /// address line, so typing the start of a plain name still finds it.</summary>
    static string Quoted(string name) => name.IndexOfAny("()<>[]:;@\\,.\"".ToCharArray()) < 0 ? name
        : "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
