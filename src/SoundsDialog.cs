/*
 * Lets the user pick a sound pack and hear each event's sound from it. The combo lists the Email
 * Desk sounds first and then the packs from SoundPacks.All, so combo index 0 means "" and index n
 * means _packs[n - 1]. Fill rebuilds the list and the combo together to keep them in step.
 * Importing hands a zip or folder to SoundPacks.Import, then refills and selects the first name
 * brought in. The caller reads Pack after OK.
 */
namespace EmailDesk;

using System.Windows.Forms;

/// <summary>Tools, Sounds...: chooses the sound pack and plays each event's
/// sound from it; anything the pack has no sound for plays the Email Desk one.</summary>
public class SoundsDialog : FieldDialog
{
    /// <summary>"" = the Email Desk sounds, otherwise the pack's name.</summary>
    public string Pack => (_pack.SelectedIndex > 0 ? _packs[_pack.SelectedIndex - 1].Name : "");
    private readonly ComboBox _pack = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ListBox _events = new() { Height = 150 };
    /// <summary>
    /// Kept parallel to the combo items after the first, in the same order.
    /// </summary>
    private List<(string Name, string Folder)> _packs = new();

    public SoundsDialog(Settings s) : base("Sounds - Email Desk")
    {
        AddField("Sound &pack:", _pack, 380);
        AddField("&Sounds (Enter or Play to hear one):", _events, 380);
        foreach (var (_, label) in SoundPacks.Events) _events.Items.Add(label);
        // Index 1 follows the order of SoundPacks.Events.
        _events.SelectedIndex = 1; // New mail

        var play = AddRow(new Button { Text = "P&lay" });
        play.Click += (_, _) => PlaySelected();
        var addZip = AddRow(new Button { Text = "&Import Sound Packs (a zip file)..." });
        addZip.Click += (_, _) => ImportZip();
        var addFolder = AddRow(new Button { Text = "Import a Sound Pack &Folder..." });
        addFolder.Click += (_, _) => ImportFolder();

        AddText("About", "Email Desk sounds are the same sounds as the other Desk programs. TalkMail's four sound sets come with Email Desk. Windows Email Sound Packs.zip has the email sounds of each version of Windows: import it, then choose one here. A pack's files are named after the pack and the event, like \"Windows XP email - New mail.wav\"; anything a pack has no sound for plays the Email Desk sound.", 90);

        AddButtons("OK", true);
        Fill(s.SoundPack);
        // Attached after Fill so that selecting the saved pack while the dialog opens plays
        // nothing.
        _pack.SelectedIndexChanged += (_, _) => PlaySelected();
        _events.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; PlaySelected(); } };
        Shown += (_, _) => _pack.Focus();
    }

    private void Fill(string select)
    {
        _packs = SoundPacks.All();
        _pack.Items.Clear();
        _pack.Items.Add("Email Desk sounds (the Desk programs' sounds)");
        foreach (var (name, _) in _packs) _pack.Items.Add(name);
        var i = _packs.FindIndex(p => p.Name.Equals(select, StringComparison.OrdinalIgnoreCase));
        // A saved pack that is no longer found gives FindIndex -1 and so selects index 0, the
        // Email Desk sounds. A match at 2 selects combo item 3.
        _pack.SelectedIndex = i + 1;
    }

    /// <summary>
    /// With no event selected, SelectedIndex is -1 and Math.Max plays the first event, Sign in.
    /// </summary>
    private void PlaySelected() => Sounds.PlayFrom(Pack, SoundPacks.Events[Math.Max(0, _events.SelectedIndex)].Sound);

    private void ImportZip()
    {
        using var dialog = new OpenFileDialog { Title = "Import sound packs", Filter = "Sound packs (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads" };
        if (dialog.ShowDialog(this) == DialogResult.OK) Imported(SoundPacks.Import(dialog.FileName));
    }

    private void ImportFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder with the sound pack (.wav files named like \"My pack - New mail.wav\")",
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) Imported(SoundPacks.Import(dialog.SelectedPath));
    }

    private void Imported(List<string> names)
    {
        // When nothing was imported, only the message is shown, and the list and selection stay as
        // they were.
        if (names.Count == 0) { MessageBox.Show(this, "No sound packs were found there. The files need names like \"My pack - New mail.wav\".", Text); return; }
        // Import returns the names sorted, so the alphabetically first one is selected. That
        // selection change also plays the chosen event from it, before the Saved sound.
        Fill(names[0]);
        Sounds.Play(Sound.Saved);
        ScreenReader.Speak(this, $"Imported {names.Count} sound pack{(names.Count == 1 ? "" : "s")}: {string.Join(", ", names)}. {names[0]} is chosen.", true);
        _pack.Focus();
    }
}
