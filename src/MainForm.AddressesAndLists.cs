/*
 * Runs the main window's address box, folder box and message list, and also checks for updates and
 * adds, changes, removes or imports mail accounts. An address change goes through FillAddresses,
 * then LoadFoldersAsync, which clears the old state and fetches the folders, and then
 * LoadMessagesAsync, which fetches, filters, sorts and lists the messages. The _loading and
 * _selecting flags are set while these fill the boxes, and _lines holds the message for each row
 * at the same index in _list. Each account change saves _settings, drops and disposes the cached
 * MailService for that address, and calls RestartWatchers.
 */
using System.Diagnostics;

namespace EmailDesk;

public partial class MainForm : Form
{
    /// <summary>Checks with the server that has the newest version, and offers to install it.</summary>
    private async Task CheckForUpdatesAsync(bool quiet)
    {
        // _updating stops a second check from starting while one is running. A startup check
        // (quiet) runs only when CheckForUpdates is on, but a check the user asked for ignores
        // that setting.
        if (_updating || (quiet && !_settings.CheckForUpdates))
            return;
        // This is set before the first await, so a call made during the wait returns at once.
        _updating = true;
        try
        {
            UpdateInfo? info;
            try
            {
                info = await Updater.CheckAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(CheckForUpdatesAsync));
                // A failed startup check is only logged; only a check the user asked for shows the
                // error.
                if (!quiet)
                    MessageBox.Show(this, "Couldn't check for updates: " + Updater.Friendly(ex), "Email Desk", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (info is null)
            {
                if (!quiet)
                    MessageBox.Show(this, "You have the newest version of Email Desk, " + Updater.CurrentDisplay + ".", "Email Desk", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // At startup: stay quiet about a version that was skipped or put off, or while anything is on screen that should not be interrupted.
            if (quiet)
            {
                // SkippedVersion is saved in the settings and lasts between runs, while
                // _laterVersion is only kept on this form, so Later holds off the prompt only
                // until the program starts again.
                if (Updater.Parse(info.Version) == Updater.Parse(_settings.SkippedVersion)
                    || Updater.Parse(info.Version) == Updater.Parse(_laterVersion))
                    return;
            }
            // An open ComposeForm is passed to the dialog as busy, and at startup it holds back
            // the prompt, as do an open ReadForm or the main window not being active.
            bool busy = Application.OpenForms.OfType<ComposeForm>().Any();
            if (quiet && (busy || Application.OpenForms.OfType<ReadForm>().Any() || ActiveForm != this))
                return;

            // Later and Skip end here, and any other choice goes on to download and install.
            switch (UpdateAvailableDialog.Ask(this, info, busy))
            {
                case UpdateChoice.Later:
                    _laterVersion = info.Version;
                    return;
                case UpdateChoice.Skip:
                    _settings.SkippedVersion = info.Version;
                    _settings.Save();
                    return;
            }
            // A portable copy can only be updated from a portable package, so this is checked
            // before anything is downloaded.
            if (Settings.Portable && !Updater.CanUpdatePortable(info))
            {
                Problem("Email Desk " + info.DisplayVersion
                    + " is out, but there's no portable download for it yet.");
                return;
            }
            string? file = UpdateDownloadDialog.Download(this, info);
            // Null ends the update with nothing changed.
            if (file is null)
                return;
            // Portable: the downloaded files are put in place, a new copy is started from this
            // program's folder, and this window closes with _exiting set.
            if (Settings.Portable)
            {
                try
                {
                    Updater.ApplyPortable(file);
                    // UseShellExecute starts the program through the shell rather than as a child
                    // process tied to this one's handles.
                    Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EmailDesk.exe")) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, nameof(CheckForUpdatesAsync));
                    Problem("The update couldn't be put in: " + ex.Message);
                    return;
                }
                _exiting = true;
                Close();
                return;
            }
            // The installer takes over from here and starts Email Desk again.
            ScreenReader.Speak(this, "Installing Email Desk " + info.DisplayVersion + ". It opens again in a moment.", true);
            try
            {
                Updater.RunInstaller(file);
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(CheckForUpdatesAsync));
                Problem("Couldn't start the installer: " + ex.Message);
                return;
            }
            // With the installer running, this window is closed without setting _exiting.
            Close();
        }
        finally
        {
            // Runs on every return above, so a later check can start again.
            _updating = false;
        }
    }

    /// <summary>
    /// POP3 addresses are not listed on their own, because their mail is all under the one Local
    /// Folders entry. The select argument may be null or missing from the list.
    /// </summary>
    private void FillAddresses(string? select)
    {
        // With _loading set, setting SelectedItem below starts no load.
        _loading = true;
        _address.Items.Clear();
        var items = _settings.Addresses.Where(a => _settings.Account(a)?.Pop3 != true).ToList();
        // Local Folders appears when any POP3 account exists or the local store already holds
        // mail.
        if (_settings.Accounts.Any(a => a.Pop3) || LocalStore.HasMail)
            items.Add("Local Folders");
        foreach (string a in items)
            _address.Items.Add(a);
        // Chooses the exact item first. Failing that, a POP3 address maps to Local Folders, and
        // otherwise the first item is used, or null when the box is empty. For example, select set
        // to a POP3 address chooses "Local Folders".
        _address.SelectedItem = items.Contains(select)
            ? select
            : (_settings.Account(select)?.Pop3 ?? false) && items.Contains("Local Folders")
                ? "Local Folders"
                : items.FirstOrDefault();
        _loading = false;
    }

    private async Task AddAddressAsync()
    {
        using AddAddressDialog dlg = new(null);
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // Any account already stored for the same address, in any letter case, is replaced instead
        // of being added a second time.
        _settings.Accounts.RemoveAll(x => x.Email.Equals(dlg.Address, StringComparison.OrdinalIgnoreCase));
        _settings.Accounts.Add(dlg.Account);
        if (!_settings.Addresses.Contains(dlg.Address, StringComparer.OrdinalIgnoreCase))
            _settings.Addresses.Add(dlg.Address);
        _settings.LastAddress = dlg.Address;
        _settings.Save();
        // Dropping the cached service means its connection, made with the old settings, is not
        // reused.
        if (_services.Remove(dlg.Address, out MailService? old))
            old.Dispose();
        Sounds.Play(Sound.Saved);
        FillAddresses(dlg.Address);
        await LoadFoldersAsync();
        RestartWatchers();
        // The timer is started only when it isn't already running, as with the first address
        // added.
        if (!_timer.Enabled)
        {
            _timer.Interval = CheckInterval();
            _timer.Start();
        }
    }

    // The address that Change and Remove act on: with Local Folders chosen, the POP3 address whose
    // mail comes there, asked for when there are several; null when there is none.
    private string? ChosenAddress()
    {
        // Any address other than the local store is returned as it is, and that includes null.
        if (CurrentAddress != LocalStore.Name) return CurrentAddress;
        var pop = _settings.Addresses.Where(a => _settings.Account(a)?.Pop3 == true).ToList();
        // With no POP3 address this gives null, and with exactly one it gives that address without
        // asking.
        if (pop.Count < 2) return pop.FirstOrDefault();
        int i = ChooseDialog.Choose(this, "Choose an Address - Email Desk", "&Address:", pop);
        // A negative index means the choice was cancelled.
        return i < 0 ? null : pop[i];
    }

    private Task RemoveAddressAsync()
    {
        string? address = ChosenAddress();
        if (address is null)
            return Task.CompletedTask;
        // Button2 makes No the default, so pressing Enter does not remove the address.
        if (MessageBox.Show(this, "Remove " + address + " from Email Desk? Its mail stays on the server; only this program stops checking it, and its saved password is removed from this computer.",
                "Email Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return Task.CompletedTask;
        _settings.Addresses.Remove(address);
        _settings.Accounts.RemoveAll(x => x.Email.Equals(address, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        // The saved password is removed under the credential name MailService derives from the
        // address.
        CredentialStore.Delete(MailService.CredentialName(address));
        if (_services.Remove(address, out MailService? old))
            old.Dispose();
        // An empty select isn't in the list, so the first remaining address is chosen, or none.
        FillAddresses("");
        _lines = new();
        _list.Items.Clear();
        _folder.Items.Clear();
        _folders = new();
        Announce(address + " was removed from Email Desk.");
        RestartWatchers();
        // Folders are loaded only when some address is still chosen.
        return CurrentAddress is not null ? LoadFoldersAsync() : Task.CompletedTask;
    }

    private async Task ChangeAddressAsync()
    {
        string? address = ChosenAddress();
        if (address is null)
            return;
        using AddAddressDialog dlg = new(_settings.Account(address) ?? MailAccount.Guess(address));
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        // Only the account entry is replaced, and the Addresses list is left as it is.
        _settings.Accounts.RemoveAll(x => x.Email.Equals(address, StringComparison.OrdinalIgnoreCase));
        _settings.Accounts.Add(dlg.Account);
        _settings.Save();
        if (_services.Remove(address, out MailService? old))
            old.Dispose();
        Sounds.Play(Sound.Saved);
        Announce("Saved the settings for " + address + ".");
        await LoadFoldersAsync();
        RestartWatchers();
    }

    // Brings in the accounts TalkMail stored.
    private void ImportTalkMail(bool asked)
    {
        // When TalkMail's settings are missing, a startup run stays silent and only an import the
        // user asked for says so.
        if (!TalkMailImport.Available)
        {
            if (asked)
                MessageBox.Show(this, "TalkMail's settings weren't found on this computer.", "Email Desk");
            return;
        }
        try
        {
            TalkMailImport.Result r = TalkMailImport.Run(_settings);
            // On its own, at startup, only say something when there is something to say.
            if (!asked && r.Added.Count == 0)
                return;
            if (r.Added.Count > 0)
                Sounds.Play(Sound.Saved);
            using TextWindow win = new("Brought in from TalkMail", TalkMailImport.Describe(r));
            win.ShowDialog(this);
            // The boxes are refilled only for an import the user asked for. The current address is
            // kept if there is one, and otherwise the first added address is used.
            if (asked && r.Added.Count > 0)
            {
                FillAddresses(CurrentAddress ?? r.Added[0]);
                // The check for new mail is started without waiting for it.
                CheckNewMailAsync(false, false);
                RestartWatchers();
            }
            // Starts the timer only when the import added accounts, the timer isn't running and
            // some address exists.
            if (r.Added.Count > 0 && !_timer.Enabled && _settings.Addresses.Count > 0 && asked)
            {
                _timer.Interval = CheckInterval();
                _timer.Start();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, nameof(ImportTalkMail));
            Problem("Couldn't bring in TalkMail's accounts: " + ex.Message);
        }
    }

    private void Signatures()
    {
        using SignaturesDialog dlg = new(_settings);
        // The settings are saved only after OK.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;
        _settings.Save();
        Sounds.Play(Sound.Saved);
        Announce("Signatures saved.");
    }

    private async Task MoveAsync()
    {
        // Needs an address, a folder and a selected line before anything is moved.
        if (CurrentAddress is not string address || CurrentFolder is not string from || Selected is null)
            return;
        List<MessageLine> lines = SelectedLines();
        if (lines.Count == 0)
            return;
        // The label names a single message by sender and subject, or else gives the count, such as
        // "the 3 selected messages".
        string label = lines.Count == 1
            ? $"the message from {lines[0].From}, \"{lines[0].Subject}\""
            : $"the {lines.Count} selected messages";
        string target;
        string shown;
        // The folder the messages are already in is left out of the choices.
        using (MoveDialog dlg = new(label, _folders.Where(f => f.FullName != from).Select(f => (f.FullName, MessageText.FolderName(f)))))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;
            try
            {
                // A new folder name comes first: the server creates it, the name it returns is the
                // target, and the folder box is refilled to show it.
                if (dlg.NewFolder is string name)
                {
                    target = await ServiceFor(address).CreateFolderAsync(name);
                    shown = name;
                    await RefreshFolderListAsync();
                }
                else if (dlg.Folder is string chosen)
                {
                    target = chosen;
                    FolderInfo? info = _folders.FirstOrDefault(f => f.FullName == chosen);
                    shown = info is not null ? MessageText.FolderName(info) : chosen;
                }
                else
                {
                    // A dialog that names neither a new folder nor a chosen one moves nothing.
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(MoveAsync));
                Problem("Couldn't make the folder: " + Friendly(ex));
                return;
            }
        }
        try
        {
            UseWaitCursor = true;
            // The old list position is kept so that, after reloading, the selection lands near
            // where the moved messages were.
            int position = _list.SelectedIndex;
            IList<MailKit.UniqueId> moved = await ServiceFor(address).MoveToAsync(from, lines.Select(l => l.Uid).ToList(), target);
            // An undo record is kept only when the server returned the new IDs. It holds the
            // address, target, new IDs, source folder and label, and the Message-ID when one
            // message was moved.
            if (moved.Count > 0)
                Remember((address, target, moved, from, label, lines.Count == 1 ? lines[0].MessageId : ""));
            Sounds.Play(Sound.Saved);
            await LoadMessagesAsync(null);
            if (_list.Items.Count > 0)
            {
                _list.ClearSelected();
                // Clamps the old position to the new list. For example, position 5 with 3 rows
                // left selects index 2, and -1 selects 0.
                _list.SelectedIndex = Math.Min(Math.Max(position, 0), _list.Items.Count - 1);
            }
            // The Ctrl+Z hint is given only when an undo record was kept.
            Announce($"Moved {(lines.Count == 1 ? "it" : lines.Count + " messages")} to {shown}."
                + (moved.Count > 0 ? " Ctrl+Z moves it back." : ""));
        }
        catch (Exception ex)
        {
            Log.Error(ex, nameof(MoveAsync));
            Problem("Couldn't move it: " + Friendly(ex));
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    // Run again after a folder was added, to put the folder box back the way the server has it.
    private async Task RefreshFolderListAsync()
    {
        if (CurrentAddress is not string address)
            return;
        // The current folder is remembered by its full name so it can be selected again after the
        // refill.
        string? keep = CurrentFolder;
        _folders = await ServiceFor(address).FoldersAsync();
        _loading = true;
        _folder.Items.Clear();
        foreach (FolderInfo f in _folders)
            _folder.Items.Add(MessageText.FolderName(f));
        // If the kept folder is gone, FindIndex gives -1 and Max turns it into the first folder.
        _folder.SelectedIndex = _folders.Count == 0 ? -1 : Math.Max(0, _folders.FindIndex(f => f.FullName == keep));
        _loading = false;
    }

    // How often to look for new mail, in milliseconds.
    private int CheckInterval() => Math.Max(1, _settings.PushMail ? Math.Max(10, _settings.CheckMinutes) : _settings.CheckMinutes) * 60 * 1000;

    // Passes the speech settings on to ScreenReader.
    private void ApplySpeech()
    {
        // The background speech setting is clamped to 0–2 before ScreenReader gets it.
        ScreenReader.BackgroundSpeech = Math.Clamp(_settings.BackgroundSpeech, 0, 2);
        ScreenReader.VoiceName = _settings.VoiceName;
        ScreenReader.VoiceRate = _settings.VoiceRate;
        ScreenReader.VoiceVolume = _settings.VoiceVolume;
    }

    private void Options()
    {
        using OptionsDialog dlg = new(_settings);
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            // Testing the voice sets it at once, so a cancel puts the saved voice back.
            ApplySpeech();
            return;
        }
        // After OK, each changed option is applied at once: sounds, layout check, speech, error
        // reports, timer, list, watchers and hide key.
        _settings.Save();
        Sounds.On = _settings.SoundsOn;
        Sounds.Volume = _settings.Volume;
        if (_classicItem is not null)
            _classicItem.Checked = _settings.ClassicLayout;
        ApplySpeech();
        ErrorReports.Automatic = _settings.SendErrorReports;
        _timer.Interval = CheckInterval();
        // The list is reloaded without waiting for it, so that new display settings such as the
        // column names show up.
        LoadMessagesAsync();
        RestartWatchers();
        ApplyHideKey();
    }

    private async Task LoadFoldersAsync()
    {
        if (CurrentAddress is not string address)
            return;
        // The address being opened is saved as LastAddress so it can be chosen again next time.
        _settings.LastAddress = address;
        _settings.Save();
        _status.Text = "Opening " + address + "...";
        // While the boxes are refilled, their change events load nothing.
        _loading = true;
        _folders = new();
        _folder.Items.Clear();
        // Resetting these drops the state of the old address, so nothing of it is shown or acted
        // on while the new one loads.
        _folderPending = false;
        _lines = new();
        _total = 0;
        ForgetFetched();
        _selecting = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        // This placeholder row has no entry in _lines, so SelectedLines ignores it.
        _list.Items.Add("Opening " + address + "...");
        _list.EndUpdate();
        _selecting = false;
        _loading = false;
        try
        {
            var folders = await ServiceFor(address).FoldersAsync();
            // The user may have moved on to another address meanwhile.
            if (CurrentAddress != address || _addressPending)
                return;
            _folders = folders;
            _loading = true;
            _folder.Items.Clear();
            foreach (FolderInfo f in _folders)
                _folder.Items.Add(MessageText.FolderName(f));
            // The first folder is selected by default, with _loading set so that choosing it
            // doesn't start a second load.
            _folder.SelectedIndex = _folders.Count > 0 ? 0 : -1;
            _loading = false;
            _folderPending = false;
            // force makes sure the messages load even while the folder box has focus.
            await LoadMessagesAsync(null, true);
        }
        catch (Exception ex)
        {
            _loading = false;
            Log.Error(ex, nameof(LoadFoldersAsync));
            // When the user has already switched to another address, this failure is only logged
            // and the list is left alone.
            if (CurrentAddress != address)
                return;
            _list.Items.Clear();
            _list.Items.Add("Couldn't open " + address + ". Press F5 to try again.");
            Problem(Friendly(ex));
        }
    }

    private async Task LoadMessagesAsync(MailKit.UniqueId? select = null, bool force = false)
    {
        // Nothing is loaded while an address change is pending or when there is no address or
        // folder.
        if (_addressPending || CurrentAddress is not string address || CurrentFolder is not string folder)
            return;
        // While a change of folder is still pending in the focused folder box, wait for it unless forced.
        if (!force && _folderPending && _folder.Focused)
            return;
        _folderPending = false;
        // Reselects the given UID, or else whatever message is selected now.
        MailKit.UniqueId? keep = select ?? Selected?.Uid;
        try
        {
            // Asks for at most ShowCount messages, and also gets the folder's full total and
            // unread count.
            var (lines, total, unread) = await ServiceFor(address).ListAsync(folder, _settings.ShowCount);
            ForgetFetched();
            // The user may have moved on while the mail was fetching; keep what they are looking at now.
            if (CurrentAddress != address || CurrentFolder != folder)
                return;
            // Read messages are filtered out before sorting when HideRead is on.
            var shown = Sorted(_settings.HideRead ? lines.Where(l => !l.Seen).ToList() : lines);
            _lines = shown;
            _total = total;
            // A fresh list never has the whole folder selected, and only SelectAll sets this flag.
            _wholeFolder = false;
            _selecting = true;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (MessageLine l in shown)
                _list.Items.Add(Line(l));
            // The placeholder tells a folder that is really empty apart from one whose messages
            // are all hidden as read.
            if (shown.Count == 0)
                _list.Items.Add(_settings.HideRead && lines.Count > 0
                    ? "No unread messages in this folder (View, Show Only Unread Messages shows them all)."
                    : "No messages in this folder.");
            int i = keep is MailKit.UniqueId u ? shown.FindIndex(l => l.Uid == u) : -1;
            _list.ClearSelected();
            // When the kept message is gone, the first row is selected, which may be the
            // placeholder.
            _list.SelectedIndex = i >= 0 ? i : 0;
            _list.EndUpdate();
            _selecting = false;
            // For example, a total of 500 with 200 fetched adds "(showing the newest 200)". The
            // figure is the count before HideRead filtering.
            _status.Text = $"{address}, {_folder.Text}: {total} messages, {unread} unread"
                + (total > lines.Count ? $" (showing the newest {lines.Count})" : "")
                + (_settings.HideRead ? ", showing only unread" : "")
                + ", sorted by " + SortName() + ".";
        }
        catch (Exception ex)
        {
            _selecting = false;
            Log.Error(ex, nameof(LoadMessagesAsync));
            Problem(Friendly(ex));
        }
    }

    private void SelectAll()
    {
        if (_lines.Count == 0)
        {
            ScreenReader.Speak(this, "There are no messages in this folder.", interrupt: true);
            return;
        }
        _selecting = true;
        _list.BeginUpdate();
        for (int i = 0; i < _lines.Count; i++)
            _list.SetSelected(i, true);
        _list.EndUpdate();
        _selecting = false;
        // When the folder holds more than was loaded, the selection counts as the whole folder and
        // the spoken number is _total. For example, 500 in the folder with 200 loaded says "All
        // 500 messages".
        _wholeFolder = _total > _lines.Count;
        ScreenReader.Speak(this, $"All {(_wholeFolder ? _total : _lines.Count)} messages in {_folder.Text} are selected. Press Delete to delete them, or an arrow key to select just one.", interrupt: true);
    }

    /// <summary>
    /// Indexes past _lines, such as a placeholder row, are dropped.
    /// </summary>
    private List<MessageLine> SelectedLines() => _list.SelectedIndices.Cast<int>().Where(i => i < _lines.Count).Select(i => _lines[i]).ToList();

    /// <summary>
    /// Builds a row's spoken text. With column names off, an unread message reads like "Unread.
    /// Ann: Hello, with attachment", and with them on the From, Subject, Date and Size labels are
    /// added. Size is shown only when sorting by size and the size is known.
    /// </summary>
    private string Line(MessageLine l)
    {
        bool labels = _settings.SayColumnNames;
        var sb = new System.Text.StringBuilder();
        if (!l.Seen && _settings.SayRead)
            sb.Append("Unread. ");
        sb.Append(labels ? "From: " + l.From + ", Subject: " + l.Subject : l.From + ": " + l.Subject);
        if (_settings.SayDate)
            sb.Append(labels ? ", Date: " + MessageText.Date(l.Date) : ", " + MessageText.Date(l.Date));
        if (_settings.SortBy == SortBy.Size && l.Size > 0)
            sb.Append(labels ? ", Size: " + SizeText(l.Size) : ", " + SizeText(l.Size));
        if (l.HasAttachments)
            sb.Append(", with attachment");
        if (l.Answered)
            sb.Append(", replied");
        if (l.Flagged)
            sb.Append(", flagged");
        sb.Append(ConversationNote(l.Subject));
        return sb.ToString();
    }

    /// <summary>
    /// Sizes under 1 MB are shown in whole KB, with at least 1. For example, 500 bytes shows as "1
    /// KB" and 2500000 bytes as "2.4 MB".
    /// </summary>
    private static string SizeText(ulong b) => b < 1048576 ? $"{Math.Max(1UL, b / 1024)} KB" : $"{b / 1048576.0:0.#} MB";

    /// <summary>The loaded lines in the order Sort By asks for.</summary>
    private List<MessageLine> Sorted(List<MessageLine> lines)
    {
        // Ties are ordered newest first, except for Size. Unread sorts false before true, so
        // unseen messages come first.
        IOrderedEnumerable<MessageLine> o = _settings.SortBy switch
        {
            SortBy.Sender => lines.OrderBy(l => l.From, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(l => l.Date),
            SortBy.Subject => lines.OrderBy(l => SubjectKey(l.Subject), StringComparer.CurrentCultureIgnoreCase).ThenByDescending(l => l.Date),
            SortBy.Unread => lines.OrderBy(l => l.Seen).ThenByDescending(l => l.Date),
            SortBy.Size => lines.OrderByDescending(l => l.Size),
            _ => lines.OrderByDescending(l => l.Date),
        };
        List<MessageLine> list = o.ToList();
        // Reversing flips the whole list, tie order included.
        if (_settings.SortReversed)
            list.Reverse();
        return list;
    }

    /// <summary>
    /// This must stay in step with Sorted and the menu labels, since it is spoken and shown in the
    /// status text.
    /// </summary>
    private string SortName() => (_settings.SortBy switch
    {
        SortBy.Sender => "sender, A to Z",
        SortBy.Subject => "subject, A to Z",
        SortBy.Unread => "unread first",
        SortBy.Size => "size, biggest first",
        _ => "date, newest first",
    }) + (_settings.SortReversed ? ", reversed" : "");

    /// <summary>
    /// The Sort By menu: Date, Sender, Subject, Unread First, Size, and Reverse Order, on Ctrl+Shift+1 to Ctrl+Shift+6.
    /// </summary>
    private ToolStripMenuItem SortMenu()
    {
        var menu = new ToolStripMenuItem("S&ort By");
        var choices = new[]
        {
            ("&Date (newest first)", SortBy.Date, Keys.D1),
            ("&Sender (A to Z)", SortBy.Sender, Keys.D2),
            ("Su&bject (A to Z)", SortBy.Subject, Keys.D3),
            ("&Unread First", SortBy.Unread, Keys.D4),
            ("Si&ze (biggest first)", SortBy.Size, Keys.D5),
        };
        foreach ((string text, SortBy by, Keys key) in choices)
        {
            var item = new ToolStripMenuItem(text, null!) { ShortcutKeys = Keys.Control | Keys.Shift | key, Checked = _settings.SortBy == by };
            // Clicking the sort that is already chosen toggles reverse order, and choosing a
            // different one turns reverse off.
            item.Click += async (_, _) => await SortAsync(by, _settings.SortBy == by ? !_settings.SortReversed : false);
            _sortItems.Add((item, by));
            menu.DropDownItems.Add(item);
        }
        menu.DropDownItems.Add(new ToolStripSeparator());
        // Reverse Order keeps the current sort and only flips the direction.
        _reverseItem = new ToolStripMenuItem("&Reverse Order", null!) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.D6, Checked = _settings.SortReversed };
        _reverseItem.Click += async (_, _) => await SortAsync(_settings.SortBy, !_settings.SortReversed);
        menu.DropDownItems.Add(_reverseItem);
        return menu;
    }

    private async Task SortAsync(SortBy by, bool reversed)
    {
        // The setting is saved and the menu checks are updated before reloading, so the checks are
        // right even if the reload fails.
        _settings.SortBy = by;
        _settings.SortReversed = reversed;
        _settings.Save();
        foreach ((ToolStripMenuItem item, SortBy value) in _sortItems)
            item.Checked = value == by;
        if (_reverseItem is not null)
            _reverseItem.Checked = reversed;
        await LoadMessagesAsync();
        // The new order is spoken even when LoadMessagesAsync returned without loading.
        ScreenReader.Speak(this, "Sorted by " + SortName() + ".", interrupt: true);
    }

    /// <summary>Shows only the unread messages, or puts them all back.</summary>
    private ToolStripMenuItem UnreadOnlyItem()
    {
        _unreadOnlyItem = new ToolStripMenuItem("Show Only U&nread Messages", null!) { ShortcutKeys = Keys.Control | Keys.Shift | Keys.U, Checked = _settings.HideRead };
        _unreadOnlyItem.Click += async (_, _) =>
        {
            _settings.HideRead = !_settings.HideRead;
            _settings.Save();
            _unreadOnlyItem.Checked = _settings.HideRead;
            await LoadMessagesAsync();
            // The spoken count is read after the reload, so it reflects the filtered list.
            ScreenReader.Speak(this, _settings.HideRead ? "Showing only unread messages: " + _lines.Count + "." : "Showing all messages.", interrupt: true);
        };
        return _unreadOnlyItem;
    }

    /// <summary>
    /// Fetches the whole message for the selected line and hands it to act. Errors from fetching or
    /// from act are both logged and shown.
    /// </summary>
    private async Task WithMessageAsync(Action<MimeKit.MimeMessage> act)
    {
        if (CurrentAddress is not string address || CurrentFolder is not string folder || Selected is not MessageLine line)
            return;
        try
        {
            act(await ServiceFor(address).GetAsync(folder, line.Uid));
        }
        catch (Exception ex)
        {
            Log.Error(ex, nameof(WithMessageAsync));
            Problem(Friendly(ex));
        }
    }
}
