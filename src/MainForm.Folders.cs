/*
 * These MainForm menu commands restore a zip backup, switch profile, print or inspect the selected
 * messages, report unread counts and manage folders and rules. Most of them first read
 * CurrentAddress, CurrentFolder and Selected, and return silently if any is missing. They then
 * work through ServiceFor(address), and a failure goes to Log.Error and then Problem for the user.
 * Restore and a profile switch both end in Application.Restart, so the changed files are read on
 * the next start. Changes of address or folder can wait behind pending flags, and those folders or
 * messages load only when a pending change is found.
 */
using System.IO.Compression; using EmailDesk.Imap;
using EmailDesk.Widgets;
using MailKit;
using MimeKit;

namespace EmailDesk;

public partial class MainForm : Form
{
    private void Restore()
    {
        using var pick = new OpenFileDialog
        {
            Title = "Restore Email Desk from a backup",
            Filter = "Backup (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Cancelling the file picker ends the command before anything is read or changed.
        if (pick.ShowDialog(this) != DialogResult.OK) return;

        // MessageBoxDefaultButton.Button2 makes No the default, so pressing Enter does not replace
        // the current data.
        if (MessageBox.Show(this, "Put back the addresses, settings, contacts and Outbox from this backup? What Email Desk has now is replaced. Email Desk then starts again.",
                            "Restore", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            using var zip = System.IO.Compression.ZipFile.OpenRead(pick.FileName);
            // The only test for a real backup is a settings.json entry, so any other zip is turned
            // away before any file is copied or written.
            if (zip.GetEntry("settings.json") is null) { Problem("That file isn't an Email Desk backup."); return; }

            // Keep what's there now before it is replaced, so a bad backup can be undone by hand.
            var keep = Path.Combine(Settings.Dir, "before-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(keep);
            // Only these two files are copied aside, and only if they exist; other files that the
            // backup overwrites are not kept.
            foreach (var name in new[] { "settings.json", "contacts.json" })
                if (File.Exists(Path.Combine(Settings.Dir, name))) File.Copy(Path.Combine(Settings.Dir, name), Path.Combine(keep, name));

            foreach (var entry in zip.Entries)
            {
                // Skips entries whose path contains ".." or is rooted, so would land outside
                // Settings.Dir, and folder entries, which have an empty Name. Everything else is
                // written under Settings.Dir at the same relative path.
                if (entry.FullName.Contains("..") || entry.Name.Length == 0) continue;
                // Forward slashes in the zip path become the platform separator, and GetFullPath
                // resolves the result to an absolute path for the check below.
                var dest = Path.GetFullPath(Path.Combine(Settings.Dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                // The target must lie under Settings.Dir plus one separator. With Settings.Dir at
                // C:\X\Desk, the entry a/b.json becomes C:\X\Desk\a\b.json and is written, while a
                // rooted entry, or a path under C:\X\Desk2, fails the prefix test and is skipped.
                if (!dest.StartsWith(Path.GetFullPath(Settings.Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // The true argument overwrites an existing file of the same name.
                entry.ExtractToFile(dest, true);
            }
            // The restart is reached only after every entry is extracted; an exception partway
            // leaves the files already written, plus the before-restore copy.
            Application.Restart();
        }
        catch (Exception ex) { Log.Error(ex, "Restore"); Problem("The backup wasn't put back: " + ex.Message); }
    }

    /// <summary>Lists the profiles; choosing another one makes it current and starts Email Desk again.</summary>
    private void ManageIdentities()
    {
        using var dlg = new IdentitiesDialog(false);
        dlg.ShowDialog(this);
        // Nothing happens when no profile was picked or the current one was picked again.
        if (dlg.SwitchTo is not { } name || name == Settings.Identity) return;
        Identities.SetCurrent(name);
        // The settings are saved before the restart, which ends this process.
        _settings.Save();
        Application.Restart();
    }

    /// <summary>
    /// One HttpClient is shared by every MainForm, and its requests are cancelled after 30 seconds.
    /// </summary>
    private static readonly HttpClient UnsubscribeHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Prints every selected message, not just the focused one, fetching each in turn; one failed
    /// fetch stops the command before anything is printed.
    /// </summary>
    private async Task PrintAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } sel) return;
        try
        {
            var texts = new List<string>();
            foreach (var line in SelectedLines())
                texts.Add(MessageText.ForReading(await ServiceFor(address).GetAsync(folder, line.Uid, false)));
            Printing.Print(this, "Email Desk", texts);
        }
        catch (Exception ex) { Log.Error(ex, "PrintAsync"); Problem(Friendly(ex)); }
    }


    private async Task DetailsAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } sel) return;
        try
        {
            var message = await ServiceFor(address).GetAsync(folder, sel.Uid, false);
            var b = new System.Text.StringBuilder();
            // A size of zero or less is shown as not known.
            b.Append($"Size: {(sel.Size > 0 ? SizeText(sel.Size) : "not known")}\r\n");
            var atts = MessageText.AttachmentsOf(message);
            b.Append(atts.Count == 0 ? "No attachments.\r\n" : "Attachments: " + string.Join(", ", atts.Select(MessageText.AttachmentName)) + "\r\n");
            b.Append("\r\nAll the header lines:\r\n");
            // Every header is listed in the order the message holds them, with each value trimmed.
            foreach (var h in message.Headers)
                b.Append(h.Field).Append(": ").Append(h.Value.Trim()).Append("\r\n");
            using var win = new TextWindow("Message Details", b.ToString());
            win.ShowDialog(this);
        }
        catch (Exception ex) { Log.Error(ex, "DetailsAsync"); Problem(Friendly(ex)); }
    }

    private async Task SayUnreadEverywhereAsync()
    {
        var parts = new List<string>();
        // POP3 accounts are left out, but an address with no account (Account returns null) still
        // counts. Local Folders is added only when LocalStore.HasMail, and OfType<string> drops
        // the null otherwise appended.
        foreach (var addr in _settings.Addresses.Where(x => _settings.Account(x)?.Pop3 != true)
                     .Append(LocalStore.HasMail ? "Local Folders" : null).OfType<string>())
        {
            try
            {
                // A failure on one address is logged and reported as couldn't check, and the loop
                // goes on to the rest.
                var n = (await ServiceFor(addr).UnreadInboxAsync()).Count;
                parts.Add(addr + ": " + (n == 0 ? "none" : n.ToString()));
            }
            catch (Exception ex) { Log.Error(ex, "SayUnreadEverywhereAsync"); parts.Add(addr + ": couldn't check"); }
        }
        var msg = parts.Count == 0 ? "No addresses yet." : "Unread: " + string.Join(". ", parts) + ".";
        _status.Text = msg;
        ScreenReader.Speak(this, msg, true);
    }

    private async Task NewFolderAsync()
    {
        if (CurrentAddress is not { } address) return;
        using var dlg = new NameDialog("New Folder - Email Desk", "Name of the new &folder:", "");
        // An empty name is treated like Cancel.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
        try
        {
            await ServiceFor(address).CreateFolderAsync(dlg.Value);
            await RefreshFolderListAsync();
            Sounds.Play(Sound.Saved);
            Announce("Made the folder " + dlg.Value + ".");
        }
        catch (Exception ex) { Log.Error(ex, "NewFolderAsync"); Problem(Friendly(ex)); }
    }

    private async Task RenameFolderAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder) return;
        // The Inbox is matched without regard to case, so inbox and Inbox are refused too.
        if (folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) { Problem("The Inbox can't be renamed."); return; }
        // The dialog starts with the folder's short name, or with its full name when the folder is
        // not in _folders.
        using var dlg = new NameDialog("Rename Folder - Email Desk", "New &name:", _folders.FirstOrDefault(x => x.FullName == folder)?.Name ?? folder);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
        try
        {
            // The name the service returns is used to reselect the folder, since it can differ
            // from what was typed.
            var newName = await ServiceFor(address).RenameFolderAsync(folder, dlg.Value);
            _folders = await ServiceFor(address).FoldersAsync();
            // _loading is held true across the refill and is also cleared in the catch, so a
            // failure never leaves it set.
            _loading = true;
            _folder.Items.Clear();
            foreach (var f in _folders) _folder.Items.Add(MessageText.FolderName(f));
            // If the renamed folder is not found, FindIndex gives -1 and Math.Max selects the
            // first folder.
            _folder.SelectedIndex = Math.Max(0, _folders.FindIndex(x => x.FullName == newName));
            _loading = false;
            Announce("Renamed it " + dlg.Value + ".");
        }
        catch (Exception ex) { _loading = false; Log.Error(ex, "RenameFolderAsync"); Problem(Friendly(ex)); }
    }

    private async Task DeleteFolderAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder) return;
        // Drafts and Deleted Items are recognised by IsDrafts and IsTrash rather than by name.
        if (folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) || IsTrash(folder) || IsDrafts(folder))
        {
            Problem("The Inbox, Drafts and Deleted Items can't be deleted."); return;
        }
        // The prompt names the folder and its current _total count, and No is the default.
        if (MessageBox.Show(this, $"Delete the folder {_folder.Text} and all {_total} messages in it, for good? This can't be undone.",
                "Delete Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        try
        {
            await ServiceFor(address).DeleteFolderAsync(folder);
            await LoadFoldersAsync();
            Sounds.Play(Sound.Deleted);
            Announce("Folder deleted.");
        }
        catch (Exception ex) { Log.Error(ex, "DeleteFolderAsync"); Problem(Friendly(ex)); }
    }

    /// <summary>
    /// Removes any run of leading re, fw, fwd, aw or sv prefixes, in any case, and then trims. For
    /// example, "Re: Fwd: RE:Hello " becomes "Hello", while "Hello re: x" is left as it is.
    /// </summary>
    internal static string StripSubjectPrefix(string subject) =>
        System.Text.RegularExpressions.Regex.Replace(subject, @"^\s*((re|fwd?|aw|sv)\s*:\s*)+", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

    private static string SubjectKey(string subject) => StripSubjectPrefix(subject);

    private async Task MarkConversationReadAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } sel) return;
        var key = MessageText.ConversationKey(sel.Subject);
        // Only messages already loaded into _lines are considered, and only unread ones whose
        // ConversationKey equals the selected message's key.
        var uids = _lines.Where(x => !x.Seen && MessageText.ConversationKey(x.Subject) == key).Select(x => x.Uid).ToList();
        if (uids.Count == 0) { ScreenReader.Speak(this, "Nothing unread in this conversation.", true); return; }
        try
        {
            await ServiceFor(address).SetFlagsAsync(folder, uids, MessageFlags.Seen, true);
            // The list is reloaded so the read state shown matches the server.
            await LoadMessagesAsync();
            Announce($"Marked {uids.Count} messages in the conversation as read.");
        }
        catch (Exception ex) { Log.Error(ex, "MarkConversationReadAsync"); Problem(Friendly(ex)); }
    }

    private async Task RuleFromMessageAsync(bool filing)
    {
        if (CurrentAddress is not { } address || Selected is not { } sel) return;
        var folders = new List<(string Code, string Shown)>();
        // Every non-POP3 address is asked for its folders so that the rule can send mail anywhere.
        // An address that fails is logged and skipped, so the editor still opens.
        foreach (var addr in _settings.Addresses.Where(x => _settings.Account(x)?.Pop3 != true))
        {
            try { foreach (var f in await ServiceFor(addr).FoldersAsync()) folders.Add((RuleRunner.Code(addr, f.FullName), addr + ": " + MessageText.FolderName(f))); }
            catch (Exception ex) { Log.Error(ex, "RuleFromMessageAsync"); }
        }
        // Local folders are given a local: prefix on their code to keep them apart from server
        // folders.
        foreach (var f in LocalStore.Instance.Folders()) folders.Add(("local:" + f.FullName, "Local Folders: " + f.Shown));

        // A filing rule matches on the sender alone; otherwise it also matches the conversation
        // key of the subject. The sender's bare address is used when known, and otherwise the From
        // text.
        var rule = new MailRule
        {
            Name = filing ? "File mail from " + sel.From : "Mail from " + sel.From,
            FromContains = sel.FromAddress.Length > 0 ? sel.FromAddress : sel.From,
            SubjectContains = filing ? "" : MessageText.ConversationKey(sel.Subject),
        };
        using var dlg = new RuleEditor(rule, folders, _settings.Addresses, filing);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The rule is saved before it is run, so it stays even if running it below fails.
        _settings.Rules.Add(dlg.Rule);
        _settings.Save();
        Sounds.Play(Sound.Saved);
        if (filing && CurrentFolder is { } code)
        {
            try
            {
                // The new rule runs at once over every message loaded from the current folder.
                var r = await RuleRunner.RunAsync(ServiceFor(address), code, _lines.Select(x => x.Uid).ToList(), new List<MailRule> { dlg.Rule });
                await FinishRulesAsync(address, r, code);
                await LoadMessagesAsync();
                // The count adds messages moved within this account to those sent elsewhere by a
                // move.
                Announce($"Rule made. {r.Moved + r.Elsewhere.Count(x => x.Move)} messages from {sel.From} were filed now; new ones will be too.");
                return;
            }
            catch (Exception ex) { Log.Error(ex, "RuleFromMessageAsync"); }
        }
        // This message is also reached when running the filing rule failed.
        Announce("Rule made. It works on new mail; File, Message Rules shows it.");
    }

    private void GoToFolder()
    {
        if (_folders.Count == 0) return;
        var index = ChooseDialog.Choose(this, "Go to Folder - Email Desk", "&Folder:", _folders.Select(MessageText.FolderName));
        // A negative index means the chooser was cancelled.
        if (index < 0) return;
        _folder.SelectedIndex = index;
        _list.Focus();
    }

    /// <summary>Loads the folders of the address if a change of address is still waiting.</summary>
    private async Task LoadPendingAddressAsync()
    {
        // The flag is cleared before the await, so a second call made while loading finds it false
        // and does not load again.
        if (!_addressPending) return;
        _addressPending = false;
        await LoadFoldersAsync();
    }

    private Task AddressChosenAsync() => LoadPendingAddressAsync();

    /// <summary>Loads the messages of the folder if a change of folder is still waiting.</summary>
    private async Task LoadPendingFolderAsync()
    {
        if (!_folderPending) return;
        _folderPending = false;
        await LoadMessagesAsync();
    }

    private Task FolderChosenAsync() => LoadPendingFolderAsync();

    /// <summary>
    /// Runs the action at once on the caller's thread and returns a completed task, so an exception
    /// from the action is thrown straight to the caller, not stored in the task.
    /// </summary>
    internal static Task RunNow(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    private Task Ui(Action action) => RunNow(action);

    internal static ToolStripMenuItem Submenu(string text, params ToolStripItem[] items)
    {
        var m = new ToolStripMenuItem(text);
        m.DropDownItems.AddRange(items);
        return m;
    }

    /// <summary>
    /// Builds the item the same way as Submenu.
    /// </summary>
    private new ToolStripMenuItem Menu(string text, params ToolStripItem[] items) => Submenu(text, items);

    /// <summary>
    /// Records when a message entered the Outbox and the From it would have used.
    /// </summary>
    public class OutboxItem
    {
        /// <summary>When the message went into the Outbox.</summary>
        public DateTime When { get; set; }
        /// <summary>Who it would have gone as.</summary>
        public string From { get; set; } = "";
    }
}
