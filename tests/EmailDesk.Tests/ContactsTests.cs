/*
 * Checks the contact book and the contacts dialog. Contacts are saved in the current identity's
 * own file, matched on address regardless of case, and a group expands, through Contacts.Format
 * and ComposeForm.ParseList, into its members' addresses. The dialog test picks contacts and a
 * field as a user would, through the Dialogs helper, which runs a modal form, acts in its Shown
 * event and presses OK or Cancel.
 */
using MimeKit;

namespace EmailDesk.Tests;

[Collection("Identity")]
public class ContactsTests
{
    /// <summary>
    /// A random suffix per run keeps these names and addresses apart from any earlier run's entries
    /// in the same data folder.
    /// </summary>
    static readonly string Id = Guid.NewGuid().ToString("N")[..6];
    static string Ann => $"ann{Id}@example.test";
    static string Bob => $"bob{Id}@example.test";

    /// <summary>
    /// The third member has no contact of its own, so it expands to a bare address.
    /// </summary>
    static Contact Group() => new() { Name = "Friends " + Id, IsGroup = true, Members = [Ann, Bob, $"gone{Id}@example.test"] };

    [Fact]
    public void KeptInTheIdentitysFileAndAGroupGoesIntoToAsItsMembers()
    {
        // A comma in the name checks that Format quotes it so that parsing keeps it as one
        // mailbox.
        Contacts.Add("Lee, Ann", Ann);
        Contacts.Add("", Bob);
        Contacts.All.Add(Group());
        Contacts.Save();
        try
        {
            // Another identity has a book of its own; coming back reads this one from its file.
            Settings.Identity = "contacts" + Id;
            Assert.False(Contacts.Contains(Ann));
        }
        finally { Settings.Identity = ""; }
        // Lookups ignore case, and a group's name is not taken for an address.
        Assert.True(Contacts.Contains(Ann.ToUpperInvariant()));
        Assert.False(Contacts.Contains("Friends " + Id));

        var group = Contacts.All.Single(c => c.Name == "Friends " + Id);
        var to = new InternetAddressList();
        Assert.True(ComposeForm.ParseList(Contacts.Format(group), to));
        // Bob was added with an empty name, and the unknown member gets one too.
        Assert.Equal([("Lee, Ann", Ann), ("", Bob), ("", $"gone{Id}@example.test")],
            to.Mailboxes.Select(m => (m.Name, m.Address)));
    }

    [Fact]
    public void ChoosingPutsTheTickedOnesInTheFieldPicked()
    {
        Contacts.Add("Carol " + Id, $"carol{Id}@example.test");
        Contacts.Add("Dan " + Id, $"dan{Id}@example.test");
        using var d = new ContactsDialog(choosing: true);
        Dialogs.Run(d, () =>
        {
            var list = Dialogs.Find<CheckedListBox>(d);
            foreach (var name in new[] { "Carol ", "Dan " })
                list.SetItemChecked(list.Items.Cast<string>().ToList().FindIndex(s => s.StartsWith(name + Id)), true);
            Dialogs.Find<ComboBox>(d).SelectedItem = "Cc";
        });
        Assert.Equal("Cc", d.ChosenField);
        Assert.Equal(["Carol " + Id, "Dan " + Id], d.Chosen.Select(c => c.Name));
    }
}

/// <summary>Shows a dialog, does what a user would in it, then presses its OK button.</summary>
internal static class Dialogs
{
    public static DialogResult Run(Form d, Action act, bool ok = true)
    {
        // Acting in Shown means the dialog's controls exist; clicking the accept or cancel button
        // closes it, so ShowDialog returns its result.
        d.Shown += (_, _) => { act(); ((Button)(ok ? d.AcceptButton : d.CancelButton)).PerformClick(); };
        return d.ShowDialog();
    }

    /// <summary>
    /// Depth-first search returning the control itself or its first matching descendant; the result
    /// is null when nothing matches.
    /// </summary>
    public static T Find<T>(Control c) where T : Control =>
        c as T ?? c.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x != null)!;
}
