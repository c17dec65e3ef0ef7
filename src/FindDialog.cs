using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;

namespace EmailDesk;

/// <summary>Find messages: ask what to look for, and whether to look in every folder of the address.</summary>
public class FindDialog : FieldDialog
{
    /// <summary>What to search for.</summary>
    public string Words => _words.Text.Trim();
    /// <summary>On (the default): look through every folder of this address. Off: only the one being looked at.</summary>
    public bool EveryFolder => _every.Checked;
    private readonly TextBox _words;
    private readonly CheckBox _every;

    public FindDialog(string folder) : base("Find Messages - Email Desk")
    {
        _words = AddField("&Words to find (in the subject, who it's from, or the message):", new TextBox(), 360);
        _every = AddRow(new CheckBox { Text = "Look in &every folder of this address (not just " + folder + ")", Checked = true });
        AddButtons("&Find");
        // Focus goes to the words box once the window is visible, so typing starts there.
        Shown += (_, _) => _words.Focus();
    }
}

/// <summary>Matching messages, with which address and folder each one is under.
/// Enter opens the one highlighted (marked read, like choosing it from the list).</summary>
public class FoundForm : Form
{
    /// <summary>
    /// Used for a search in one address: each match is tagged with that address, and the title
    /// gives the count and the words.
    /// </summary>
    public FoundForm(MainForm main, string address, string words, List<(string folder, MessageLine line)> found, Func<string, string> folderName)
        : this(main, found.Select(f => (address, f.folder, f.line)).ToList(), $"Found {found.Count} for {words}", folderName) { }

    public FoundForm(MainForm main, List<(string address, string folder, MessageLine line)> found, string title, Func<string, string>? folderName = null)
    {
        this.Text = title + " - Email Desk";
        this.Font = System.Drawing.SystemFonts.MessageBoxFont ?? this.Font;
        Size = new System.Drawing.Size(900, 560);
        StartPosition = FormStartPosition.CenterParent;
        // The address is added to each line only when the matches come from more than one address.
        // Letter case is ignored when comparing them.
        bool manyAddresses = found.Select(f => f.address).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
        ListBox list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = $"{title}: {found.Count} messages" };
        foreach (var (address, folder, line) in found)
            list.Items.Add($"{(line.Seen ? "" : "Unread. ")}{line.From}: {line.Subject}, {MessageText.Date(line.Date)}" + (manyAddresses ? ", to " + address : "") + (folderName != null ? ", in " + folderName(folder) : ""));
        list.SelectedIndex = 0;
        Button close = new Button { Text = "&Close", Dock = DockStyle.Bottom, Height = 32 };
        Controls.Add(list);
        Controls.Add(close);
        CancelButton = close;
        close.Click += (_, _) => Close();
        async Task open()
        {
            // Nothing happens when no line is selected.
            if (list.SelectedIndex < 0) return;
            // Kept, so the line marked read below is the one opened even if the highlight moves meanwhile.
            int i = list.SelectedIndex;
            var (address, folder, line) = found[i];
            await main.OpenFoundAsync(address, folder, line);
            if (!line.Seen)
            {
                // The entry is replaced, not changed in place, because "with" makes a new copy
                // that is marked read.
                found[i] = (address, folder, line with { Seen = true });   // keep the list's flags in step
                // Taking off the "Unread. " prefix keeps the shown line in step with the flag.
                list.Items[i] = ((string)list.Items[i]).Replace("Unread. ", "");
            }
        }
        // SuppressKeyPress stops Enter from also going on to the list's own key handling.
        list.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await open(); } };
        list.DoubleClick += async (_, _) => await open();
        Load += (_, _) => A11y.Watch(this);
        Shown += (_, _) => list.Focus();
    }
}
