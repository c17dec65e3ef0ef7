/*
 * Exercises mail filing against the test account's IMAP server and against Local Folders, plus
 * saving of settings. Each server test makes its own uniquely named folders with FolderWithAsync,
 * works in them through MailService, and deletes them at the end, because other tests share the
 * same mailbox. Messages are found again by subject or Message-ID, since moving or copying gives
 * them new uids. The last test fills every control of the options dialog and checks that Settings
 * saves each value.
 */
using System.Text.Json;
using MailKit;

namespace EmailDesk.Tests;

/// <summary>Filing on the mail host (in folders of the test's own, since others use the same
/// mailbox) and in Local Folders, and the settings the filing jobs keep. With the tests that change
/// the data folder, since these keep files in it.</summary>
[Collection("Identity")]
public class FilingTests
{
    const string Me = "me@example.test";

    /// <summary>
    /// Every call opens a new service for the test account; each test disposes it with using.
    /// </summary>
    static MailService Imap() => new(TestData.Account(Me));

    /// <summary>A new folder of the test's own holding messages with these subjects.</summary>
    static async Task<(string Folder, List<string> Subjects)> FolderWithAsync(MailService mail, params string[] names)
    {
        // The tag goes into the folder name and every subject, making both unique in the shared
        // mailbox.
        var tag = Guid.NewGuid().ToString("N")[..8];
        var folder = await mail.CreateFolderAsync("FilingTest " + tag);
        var subjects = names.Select(n => n + " " + tag).ToList();
        foreach (var s in subjects) await mail.AppendAsync(folder!, TestData.Message("friend@example.test", s), false);
        return (folder!, subjects);
    }

    /// <summary>
    /// Single fails unless exactly one of the first 50 messages has the subject.
    /// </summary>
    static async Task<MessageLine> LineAsync(MailService mail, string folder, string subject) =>
        (await mail.ListAsync(folder, 50)).Messages.Single(l => l.Subject == subject);

    [Fact]
    public async Task MoveAndCopyToFolderAndPutBackByTheirNewIds()
    {
        using var mail = Imap();
        var (folder, s) = await FolderWithAsync(mail, "Move me", "Copy me");
        var other = await mail.CreateFolderAsync("FilingTest other " + Guid.NewGuid().ToString("N")[..8]);
        // MoveToAsync returns the uids the messages got in the target folder, one per message
        // moved.
        var moved = await mail.MoveToAsync(folder, [(await LineAsync(mail, folder, s[0])).Uid], other!);
        Assert.Single(moved);
        Assert.Equal(s[0], (await mail.GetAsync(other!, moved[0], markRead: false)).Subject);
        // Undo moves it back by the ids the move gave.
        await mail.MoveManyAsync(other!, moved, folder);
        await mail.CopyToAsync(folder, [(await LineAsync(mail, folder, s[1])).Uid], other!);
        // Both messages are in the first folder again, and the copy left its source in place.
        Assert.Equal(2, (await mail.ListAsync(folder, 50)).Total);
        Assert.Equal([s[1]], (await mail.ListAsync(other!, 50)).Messages.Select(l => l.Subject));
        await mail.DeleteFolderAsync(other!);
        await mail.DeleteFolderAsync(folder);
    }

    [Fact]
    public async Task DeleteGoesToTrashComesBackAndFromTrashIsForGood()
    {
        using var mail = Imap();
        var (folder, s) = await FolderWithAsync(mail, "Delete me", "And me", "Me too");
        var line = await LineAsync(mail, folder, s[0]);
        // Delete returns the trash folder's name and the message's uid there, which FindByIdAsync
        // confirms by Message-ID.
        var (trash, uid) = await mail.DeleteAsync(folder, line.Uid);
        Assert.NotEqual("", trash);
        Assert.Equal(uid, await mail.FindByIdAsync(trash, line.MessageId));
        await mail.MoveManyAsync(trash, [uid!.Value], folder);
        Assert.Equal(3, (await mail.ListAsync(folder, 50)).Total);

        // The whole folder (no ids) goes to Trash, and from there away for good.
        var (trash2, all) = await mail.DeleteManyAsync(folder, null);
        Assert.Equal((trash, 3), (trash2, all.Count));
        Assert.Equal(0, (await mail.ListAsync(folder, 50)).Total);
        // Deleting inside trash is permanent and reports an empty folder name and no uid.
        Assert.Equal(("", (UniqueId?)null), await mail.DeleteAsync(trash, all[0]));
        Assert.Equal("", (await mail.DeleteManyAsync(trash, [all[1], all[2]])).Folder);
        Assert.Null(await mail.FindByIdAsync(trash, line.MessageId));
        // Emptying (as of Deleted Items, here a folder of the test's own) is for good too.
        await mail.AppendAsync(folder, TestData.Message("friend@example.test", s[0]), true);
        // EmptyFolderAsync returns how many messages it removed.
        Assert.Equal(1, await mail.EmptyFolderAsync(folder));
        Assert.Equal(0, (await mail.ListAsync(folder, 50)).Total);
        await mail.DeleteFolderAsync(folder);
    }

    [Fact]
    public async Task ReadUnreadFlagAndMarkAllRead()
    {
        using var mail = Imap();
        var (folder, s) = await FolderWithAsync(mail, "First", "Second", "Third");
        var first = await LineAsync(mail, folder, s[0]);
        // Fetching ahead leaves a message unread.
        await mail.GetAsync(folder, first.Uid, markRead: false);
        // markRead false leaves all three unread.
        Assert.Equal(3, (await mail.ListAsync(folder, 50)).Unseen);
        await mail.SetFlagAsync(folder, first.Uid, MessageFlags.Seen, true);
        await mail.SetFlagsAsync(folder, [first.Uid], MessageFlags.Flagged, true);
        var again = await LineAsync(mail, folder, s[0]);
        Assert.True(again.Seen && again.Flagged);
        await mail.SetFlagAsync(folder, first.Uid, MessageFlags.Seen, false);
        // After the first is marked unread again, all three are unread, so three change; a second
        // call finds none.
        Assert.Equal(3, await mail.MarkAllReadAsync(folder));
        Assert.Equal(0, (await mail.ListAsync(folder, 50)).Unseen);
        Assert.Equal(0, await mail.MarkAllReadAsync(folder));
        await mail.DeleteFolderAsync(folder);
    }

    [Fact]
    public async Task FindSearchesOnlyTheFoldersAsked()
    {
        using var mail = Imap();
        var (folder, s) = await FolderWithAsync(mail, "Needle in here");
        var (elsewhere, s2) = await FolderWithAsync(mail, "Needle over there");
        // The last word of a subject is the unique tag, so only one folder can match it.
        var word = s[0].Split(' ').Last();
        Assert.Equal([(folder, s[0])], (await mail.SearchAsync(word, [folder])).Select(f => (f.Folder, f.Msg.Subject)));
        Assert.Equal(2, (await mail.SearchAsync("Needle", [folder, elsewhere])).Count);
        await mail.DeleteFolderAsync(folder);
        await mail.DeleteFolderAsync(elsewhere);
    }

    [Fact]
    public async Task NewMailFromABlockedSenderGoesToTrash()
    {
        using var mail = Imap();
        var sender = "blocked-" + Guid.NewGuid().ToString("N")[..8] + "@filing.example.test";
        var message = TestData.Message(sender, "Blocked " + sender);
        await mail.AppendAsync("INBOX", message, false);
        // The blocked list is given in capitals and still matches, so matching ignores case; the
        // count is the messages moved.
        Assert.Equal(1, await mail.MoveBlockedAsync([sender.ToUpperInvariant()]));
        Assert.Null(await mail.FindByIdAsync("INBOX", message.MessageId));
        // The moved message is removed from trash afterwards so it does not pile up there.
        var trash = (await mail.SpecialNameAsync(SpecialFolder.Trash, []))!;
        await mail.DeleteAsync(trash, (await mail.FindByIdAsync(trash, message.MessageId))!.Value);
    }

    [Fact]
    public async Task FolderIsMadeRenamedAndDeletedWhileOpenThenTheInboxStillLists()
    {
        using var mail = Imap();
        var (folder, s) = await FolderWithAsync(mail, "Kept");
        // The rename returns the new full name, and the messages come with it.
        var renamed = await mail.RenameFolderAsync(folder, "FilingTest renamed " + Guid.NewGuid().ToString("N")[..8]);
        Assert.Equal(s, (await mail.ListAsync(renamed!, 50)).Messages.Select(l => l.Subject));
        Assert.DoesNotContain(await mail.FoldersAsync(), f => f.FullName == folder);
        await mail.DeleteFolderAsync(renamed!);
        Assert.DoesNotContain(await mail.FoldersAsync(), f => f.FullName == renamed);
        // Listing the inbox after deleting a folder that was open must still work.
        await mail.ListAsync("INBOX", 5);
    }

    [Fact]
    public async Task LocalJunkMarkAllReadAndFoldersThatStay()
    {
        // The local store's name as the account address makes MailService work on Local Folders
        // instead of a server.
        var mail = new MailService(new MailAccount { Email = LocalStore.Name });
        var subject = "Local junk " + Guid.NewGuid();
        var uid = LocalStore.Instance.Append("INBOX", TestData.Message("friend@example.test", subject), 0);
        var junk = (await mail.SpecialNameAsync(SpecialFolder.Junk, []))!;
        var moved = await mail.MoveToAsync("INBOX", [uid], junk);
        // Not junk: back to the Inbox, as the IMAP name says it.
        var back = await mail.MoveToAsync(junk, moved, "INBOX");
        Assert.Equal(subject, (await mail.GetAsync("INBOX", back[0], markRead: false)).Subject);
        Assert.True(await mail.MarkAllReadAsync("INBOX") >= 1);
        Assert.Empty(LocalStore.Instance.UnreadInbox());
        // The local Deleted folder cannot be renamed, and the attempt throws an IOException.
        Assert.ThrowsAny<IOException>(() => LocalStore.Instance.RenameFolder(LocalStore.Deleted, "Bin"));
        var made = LocalStore.Instance.CreateFolder("Local kept " + Guid.NewGuid().ToString("N")[..6]);
        var renamed = LocalStore.Instance.RenameFolder(made, made + " 2");
        Assert.Contains(LocalStore.Instance.Folders(), f => f.FullName == renamed);
        LocalStore.Instance.DeleteFolder(renamed);
        Assert.DoesNotContain(LocalStore.Instance.Folders(), f => f.FullName == renamed);
    }

    /// <summary>
    /// Yields each child followed by its descendants, so the whole tree of the dialog is walked.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void OptionsSavesEverySettingItOffersAndRemindersAndSnoozesAreKept()
    {
        var s = new Settings();
        using var dialog = new OptionsDialog(s);
        dialog.Shown += (_, _) =>
        {
            // Every box, number and choice changed; not Start with Windows, which is the system's.
            foreach (var c in All(dialog))
                switch (c)
                {
                    // The start-with-Windows box is left alone because it changes a system
                    // setting.
                    case CheckBox b when !b.Text.Contains("Windows starts"): b.Checked = !b.Checked; break;
                    // Steps a number up by its increment, or back to Minimum when that would pass
                    // Maximum.
                    case NumericUpDown n: n.Value = n.Value + n.Increment <= n.Maximum ? n.Value + n.Increment : n.Minimum; break;
                    // Moves every list to the next choice, wrapping round to the first.
                    case ComboBox box: box.SelectedIndex = (box.SelectedIndex + 1) % box.Items.Count; break;
                    case KeyBox k: k.Keys = Keys.Control | Keys.Alt | Keys.M; break;
                }
            All(dialog).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        };
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        var fresh = new Settings();
        // Names of writable settings whose JSON still equals a new Settings', meaning the dialog
        // did not change them; VoiceName is left out.
        var same = typeof(Settings).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Where(p => p.CanWrite && p.Name != "VoiceName" &&
            JsonSerializer.Serialize(p.GetValue(s)) == JsonSerializer.Serialize(p.GetValue(fresh))).Select(p => p.Name);
        // Only what the dialog doesn't offer is left as it was.
        Assert.Empty(same.Except(["TalkMailImported", "TalkMailImportLevel", "SortBy", "SortReversed", "HideRead", "RulesChecked",
            "VoiceRaw", "VoiceStereo", "Addresses", "LastAddress", "SkippedVersion", "Accounts", "Signature", "SignatureOnNew",
            "SignatureOnReplies", "BlockedSenders", "Rules", "QuickReplies", "SoundPack", "ReceiptsHandled", "WatchedConversations",
            "IgnoredConversations", "Snoozes", "CalendarView", "VoiceMicrophone", "Reminders"]));

        s.Reminders.Add(new Reminder { When = DateTime.Now.AddHours(1), Address = Me, Folder = "INBOX", MessageId = "a@b", Subject = "Later" });
        s.Snoozes.Add(new Snooze { When = DateTime.Now.AddDays(1), Address = Me, MessageId = "c@d", Subject = "Snoozed" });
        s.Save();
        // A reminder and a snooze must survive Save and Load, shown by identical JSON.
        Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(Settings.Load()));
        // Later tests' windows load the run's settings, so they are left as a new user's.
        new Settings().Save();
    }
}
