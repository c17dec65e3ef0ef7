/*
 * Sets up the main mail window: its fields, its layout and event wiring, its menu bar, and the
 * startup sequence that runs once the window is shown. The constructor only builds controls and
 * attaches handlers. Real work starts from the Shown event, which calls StartAsync to fill the
 * addresses, load folders, check mail and start the timers in a fixed order. The address and
 * folder combos share the _loading and pending flags with the menu commands, so that changes made
 * in code don't start a second load. Many members used here, such as LoadFoldersAsync and the
 * message commands, are defined in other parts of this partial class.
 */
using System.Collections.Concurrent;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System.Text.Json;
namespace EmailDesk;

/// <summary>Email Desk's main window: the addresses, their folders and the list of messages.</summary>
public partial class MainForm : Form {
    /// <summary>
    /// Settings are loaded when the field is initialised, before the constructor body runs, so the
    /// constructor can copy sound, volume and error-report choices from it straight away.
    /// </summary>
    readonly Settings _settings = Settings.Load();
    /// <summary>
    /// The interval is in milliseconds, so this timer fires every 20 seconds once it is started.
    /// </summary>
    private readonly System.Windows.Forms.Timer _calendarTimer = new System.Windows.Forms.Timer { Interval = 20000 };
    /// <summary>
    /// Keys are compared without regard to case, so the same address typed in a different case maps
    /// to the same service.
    /// </summary>
    readonly Dictionary<string, MailService> _services = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, HashSet<uint>> _knownUnread = new(StringComparer.OrdinalIgnoreCase); // which mail is already known, so the sound is about NEW
    readonly ComboBox _address = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = "Address" };
    readonly ComboBox _folder = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = "Folder" };
    /// <summary>
    /// MultiExtended lets the user select several messages with Shift and Ctrl, which the delete,
    /// move and mark commands can then act on together.
    /// </summary>
    readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "Messages", SelectionMode = SelectionMode.MultiExtended };
    private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 28, Padding = new Padding(6, 4, 6, 0), AccessibleName = "Status" };
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
    List<MessageLine> _lines = new();
    List<FolderInfo> _folders = new();
    readonly List<(string address, string folder, IList<UniqueId> uids, string undoFolder, string label, string? messageId)> _undo = new(); // next to undo: what moved and where it went
    /// <summary>
    /// 21600000 ms is six hours. This timer's Tick handler is attached only at the end of
    /// StartAsync, so automatic update checks run only if startup gets that far.
    /// </summary>
    readonly System.Windows.Forms.Timer _updateTimer = new System.Windows.Forms.Timer { Interval = 21600000 };
    string _laterVersion = "";
    readonly List<(ToolStripMenuItem, SortBy)> _sortItems = new();
    /// <summary>
    /// This is a short debounce for prefetching. The list's SelectedIndexChanged handler stops and
    /// restarts it, so Tick fires only 300 ms after the selection stops moving.
    /// </summary>
    readonly System.Windows.Forms.Timer _prefetchTimer = new System.Windows.Forms.Timer { Interval = 300 };
    /// <summary>
    /// Fetch tasks are stored rather than finished messages, so a fetch that is already running can
    /// be awaited again instead of being started twice.
    /// </summary>
    readonly Dictionary<(string, string, uint), Task<MimeMessage>> _fetched = new();
    /// <summary>
    /// Records the keys of _fetched in the order they were added, alongside the dictionary itself.
    /// </summary>
    readonly Queue<(string, string, uint)> _fetchedOrder = new();
    /// <summary>
    /// Per-address sets of message numbers, keyed without regard to case like the other per-address
    /// maps.
    /// </summary>
    readonly Dictionary<string, HashSet<uint>> _ruled = new(StringComparer.OrdinalIgnoreCase);
    readonly List<InboxWatcher> _watchers = new();
    readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 30000 };
    /// <summary>
    /// Starts at construction time, so any check against it measures from when the window was
    /// created.
    /// </summary>
    DateTime _memoryChecked = DateTime.Now;

    public MainForm() {
        Text = "Email Desk";
        // Falls back to the form's current font when the system message-box font is unavailable.
        Font = SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(1000, 680);
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview lets the form see key presses before the focused control does.
        KeyPreview = true;
        Sounds.On = _settings.SoundsOn;
        Sounds.Volume = _settings.Volume;
        Sounds.Pack = _settings.SoundPack;
        ErrorReports.Automatic = _settings.SendErrorReports;
        ApplySpeech();
        // Layout: address + folder row on top, message list filling the rest, menu at the top.
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6), WrapContents = false };
        top.Controls.AddRange(new Control[] { new Label { Text = "&Address:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, _address, new Label { Text = "&Folder:", AutoSize = true, Padding = new Padding(12, 6, 0, 0) }, _folder });
        var menu = BuildMenu();
        // The Fill-docked list is added first so that it is docked last. WinForms docks controls
        // from the back of the z-order, so the menu, status bar and top row take their edges first
        // and the list gets the space left over.
        Controls.Add(_list);
        Controls.Add(top);
        Controls.Add(_status);
        Controls.Add(menu);
        MainMenuStrip = menu;
        _address.TabIndex = 0;
        _folder.TabIndex = 1;
        _list.TabIndex = 2;
        // Moving the selection with the arrow keys does NOT load the folder list or the messages: on a slow connection every
        // arrow press would start its own download. While the combo has the focus and is closed, the change is only noted
        // as pending.
        _address.SelectedIndexChanged += async (_, _) => {
            // _loading is set around selection changes made in code, as Next Address does, so
            // those changes don't start a load here.
            if (_loading) { return; }
            if (_address.Focused && !_address.DroppedDown) {
                _addressPending = true; // arrow keys: load the folder list later
                return;
            }
            _addressPending = false;
            await LoadFoldersAsync();
        };
        // Leaving a combo, closing its list or pressing Enter on it settles the choice.
        _address.Leave += async (_, _) => await AddressChosenAsync();
        _address.DropDownClosed += async (_, _) => await AddressChosenAsync();
        // SuppressKeyPress stops Enter from reaching the combo itself after the choice has been
        // handled.
        _address.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await AddressChosenAsync(); } };
        _folder.SelectedIndexChanged += async (_, _) => {
            if (_loading) { return; }
            if (_folder.Focused && !_folder.DroppedDown) {
                _folderPending = true; // arrow keys: load the folder later
                return;
            }
            _folderPending = false;
            await LoadMessagesAsync();
        };
        _folder.Leave += async (_, _) => await FolderChosenAsync();
        _folder.DropDownClosed += async (_, _) => await FolderChosenAsync();
        _folder.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await FolderChosenAsync(); } };
        // Enter opens, Delete deletes and Ctrl+A selects all. Each suppresses the key press so the
        // list box does not also act on it.
        _list.KeyDown += async (_, e) => {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await OpenAsync(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; await DeleteAsync(); }
            else if (e.Control && e.KeyCode == Keys.A) { e.SuppressKeyPress = true; SelectAll(); }
        };
        // Moving the selection restarts the short wait: while the selection keeps moving nothing is fetched; once it
        // stays put for 300 ms the selected message is fetched ahead.
        _list.SelectedIndexChanged += (_, _) => { if (!_selecting) { _wholeFolder = false; } _prefetchTimer.Stop(); _prefetchTimer.Start(); };
        // Prefetch runs on the UI thread, because this is a Windows Forms timer.
        _prefetchTimer.Tick += (_, _) => Prefetch();
        _list.DoubleClick += async (_, _) => await OpenAsync();
        _timer.Tick += async (_, _) => await CheckNewMailAsync(true);
        Load += (_, _) => A11y.Watch(this);
        Shown += async (_, _) => await StartAsync();
        // A message still waiting to be sent goes out first; once it has, the window really closes.
        FormClosing += (_, e) => {
            // Closing is cancelled while a send is waiting. The flush runs after this handler
            // returns, and Close is called again only if the flush reports true; otherwise the
            // window stays open.
            if (_pendingSend != null) { e.Cancel = true; BeginInvoke(new Action(async () => { if (await FlushPendingSendAsync()) { Close(); } })); }
        };
        FormClosed += (_, _) => {
            // Watchers are disposed before the services, and the mail-check and update timers are
            // stopped, so no tick can reach a disposed service.
            foreach (var w in _watchers) { w.Dispose(); }
            _timer.Stop();
            _updateTimer.Stop();
            foreach (var s in _services.Values) { s.Dispose(); }
        };
        // Email Desk started again while it's already running: bring the ONE window back (process signal, see Program).
        var signal = Program.ShowSignal;
        if (signal != null) {
            // The wait callback runs on a thread-pool thread, so BeginInvoke moves the restore and
            // Activate onto the UI thread. Passing false for executeOnlyOnce keeps the wait
            // registered, so every later launch brings the window back again, and Timeout.Infinite
            // means the callback never fires on a timeout.
            ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => BeginInvoke(new Action(() => {
                if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
                Activate();
            })), null, Timeout.Infinite, false);
        }
    }
    MenuStrip BuildMenu() {
        // Builds one menu entry. Every entry's action runs inside a try block, so an exception
        // from any command is logged and shown through Problem rather than escaping the async
        // click handler.
        ToolStripMenuItem Item(string text, Keys keys, Func<Task> action) {
            var i = new ToolStripMenuItem(text);
            // Keys.None means the entry has no shortcut, so ShortcutKeys is left unset.
            if (keys != Keys.None) {
                i.ShortcutKeys = keys;
            }

            i.Click += async (_, _) => {
                try { await action(); }
                catch (Exception ex) { Log.Error(ex, "BuildMenu"); Problem(ex.Message); }
            };
            return i;
        }

        var main = new MenuStrip();
        main.Items.AddRange(new ToolStripItem[] {
            Menu("&File", Item("&Add an Address...", Keys.None, AddAddressAsync), Item("&Change This Address's Settings...", Keys.None, ChangeAddressAsync), Item("&Remove This Address...", Keys.None, RemoveAddressAsync), Item("&Import from TalkMail...", Keys.None, () => Ui(() => ImportTalkMail(asked: true))), new ToolStripSeparator(), Item("&Signatures...", Keys.None, () => Ui(() => Signatures())), Item("Sou&nds...", Keys.None, () => Ui(() => {
                using var f = new SoundsDialog(_settings);
                if (f.ShowDialog(this) != DialogResult.OK) {
                    return;
                }

                // The chosen pack is saved and applied only when the dialog returns OK. Cancelling
                // leaves both the settings and the current sounds unchanged.
                _settings.SoundPack = f.Pack;
                _settings.Save();
                Sounds.Pack = f.Pack;
                Announce(f.Pack.Length == 0 ? "Using the Email Desk sounds." : "Using the " + f.Pack + " sounds.");
            })), Item("Address &Book...", Keys.Control | Keys.Shift | Keys.B, () => Ui(() => AddressBook())), Item("Bloc&ked Senders...", Keys.None, () => Ui(() => BlockedSendersList())), Item("Message R&ules...", Keys.None, MessageRulesAsync), Item("Check My Rules for &Problems...", Keys.None, () => Ui(() => CheckRules(quiet: false))), Item("&Quick Replies...", Keys.None, () => Ui(() => QuickReplies())), Item("Back Up Email &Desk...", Keys.None, () => Ui(BackUp)), Item("Res&tore from a Backup...", Keys.None, () => Ui(Restore)), Item("&Options...", Keys.None, () => Ui(Options)), Item("Id&entities...", Keys.None, () => Ui(() => ManageIdentities())),
            Item("&Hide to the Tray", Keys.None, () => Ui(() => HideToTray(true))),
            Item("E&xit", Keys.Alt | Keys.F4, () => Ui(ExitEmailDesk))),
            Menu("&Message",
            Item("&New Message", Keys.Control | Keys.N, () => Ui(() => {
                new ComposeForm(this, CurrentAddress ?? "").Show();
            })),
            Item("&Open", Keys.None, OpenAsync),
            Item("&Reply", Keys.Control | Keys.R, () => WithMessageAsync(m => Reply(CurrentAddress, m, false))),
            Item("Reply &All", Keys.Control | Keys.Shift | Keys.R, () => WithMessageAsync(m => Reply(CurrentAddress, m, true))),
            Item("&Forward", Keys.Control | Keys.F, () => WithMessageAsync(m => Forward(CurrentAddress, m))),
            new ToolStripSeparator(),
            Item("Mark as R&ead", Keys.Control | Keys.Q, () => MarkAsync(true)),
            Item("Mark as &Unread", Keys.Control | Keys.U, () => MarkAsync(false)),
            Item("&Move to Folder...", Keys.Control | Keys.Shift | Keys.V, MoveAsync),
            Item("Cop&y to Folder...", Keys.None, CopyToFolderAsync),
            Item("Mark Conversation as Read", Keys.Control | Keys.T, MarkConversationReadAsync),
            Item("Create Rule From Message...", Keys.None, () => RuleFromMessageAsync(false)),
            Item("Automatically File Messages Like This...", Keys.None, () => RuleFromMessageAsync(true)),
            Item("Move to &Junk (or Not Junk)", Keys.Control | Keys.J, JunkAsync),
            Item("Snoo&ze...", Keys.Control | Keys.Shift | Keys.Z, SnoozeAsync),
            Item("&Watch Conversation", Keys.Control | Keys.Shift | Keys.W, () => WatchConversationAsync(false)),
            Item("Ignore Con&versation", Keys.Control | Keys.Shift | Keys.X, () => WatchConversationAsync(true)),
            Item("Reply with a &Quick Reply...", Keys.Control | Keys.Shift | Keys.Q, QuickReplyAsync),
            Item("Forward as A&ttachment", Keys.None, ForwardAsAttachmentAsync),
            Item("Mark A&ll Read", Keys.Control | Keys.Shift | Keys.A, MarkAllReadAsync),
            Item("Fla&g Message", Keys.Control | Keys.Shift | Keys.G, FlagAsync),
            Item("Remind Me Later About T&his Message...", Keys.Control | Keys.Shift | Keys.M, RemindLaterAsync),
            Item("&Save Message As...", Keys.Control | Keys.S, SaveMessageAsync),
            Item("Print...", Keys.Control | Keys.P, PrintAsync),
            Item("Message Details...", Keys.Alt | Keys.Enter, DetailsAsync),
            Item("Em&pty Deleted Items...", Keys.None, EmptyTrashAsync),
            Item("Add Sender to &Contacts", Keys.Control | Keys.Shift | Keys.C, AddSenderToContactsAsync),
            Item("&Block Sender...", Keys.Control | Keys.Shift | Keys.K, BlockSenderAsync),
            Item("Unsubscr&ibe...", Keys.Control | Keys.Shift | Keys.L, UnsubscribeAsync),
            Item("&Delete", Keys.None, DeleteAsync),
            Item("Undo Send, or Put Bac&k a Delete or Move", Keys.Control | Keys.Z, UndoAsync),
            Item("Send the Waiting Message Now", Keys.None, SendWaitingNowAsync)),
            Menu("&View",
            Item("&Check for New Mail", Keys.F5, async () => { await CheckNewMailAsync(true, true); await LoadMessagesAsync(); }),
            Item("Go to the &Inbox", Keys.Control | Keys.I, () => Ui(() => {
                // Index 0 is taken as the Inbox. Setting it goes through the folder combo's
                // SelectedIndexChanged handler, and nothing happens when the folder list is empty.
                if (_folder.Items.Count > 0) {
                    _folder.SelectedIndex = 0;
                }

                _list.Focus();
            })),
            Item("Next &Address", Keys.Control | Keys.Tab, async () => {
                // With fewer than two addresses there is nothing to cycle to, so this only speaks
                // a message.
                if (_address.Items.Count < 2) {
                    ScreenReader.Speak(this, "There's only one address.", interrupt: true);
                    return;
                }

                _loading = true;
                // The modulo wraps around. For example, with 3 addresses and index 2 selected, (2
                // + 1) % 3 = 0 goes back to the first. _loading keeps the combo handler quiet, and
                // the pending flag is cleared because the folders are loaded right here.
                _address.SelectedIndex = (_address.SelectedIndex + 1) % _address.Items.Count;
                _loading = false;
                _addressPending = false;
                ScreenReader.Speak(this, CurrentAddress ?? "", interrupt: true);
                await LoadFoldersAsync();
            }),
            Item("&Find Messages...", Keys.Control | Keys.E, FindAsync),
            Item("All Inbo&xes...", Keys.Control | Keys.Shift | Keys.I, AllInboxesAsync),
            Item("Next &Unread Message", Keys.Control | Keys.Shift | Keys.N, () => Ui(NextUnread)),
            Item("Out&box (messages waiting to be sent)...", Keys.None, () => Ui(ShowOutbox)),
            ClassicItem(),
            SortMenu(),
            UnreadOnlyItem(),
            Item("&Go to Folder...", Keys.Control | Keys.Y, () => Ui(GoToFolder)),
            Item("Reload This Folder", Keys.Control | Keys.F5, () => LoadMessagesAsync()),
            Item("New Folder...", Keys.None, NewFolderAsync),
            Item("Rename This Folder...", Keys.F2, RenameFolderAsync),
            Item("Delete This Folder...", Keys.None, DeleteFolderAsync),
            Item("Unread in &Every Address", Keys.Shift | Keys.F6, SayUnreadEverywhereAsync),
            Item("Say the &Status", Keys.F6, () => Ui(() => ScreenReader.Speak(this, _status.Text, interrupt: true)))),
            Menu("&Calendar",
            Item("&Mail (the Inbox)", Keys.Control | Keys.D1, () => Ui(() => ShowMail())),
            Item("&Calendar", Keys.Control | Keys.D2, () => Ui(() => ShowCalendar())),
            Item("Address &Book", Keys.Control | Keys.D3, () => Ui(OpenContacts)),
            new ToolStripSeparator(),
            Item("New &Appointment...", Keys.None, () => Ui(() => NewAppointment(false))),
            Item("New Meeting &Request...", Keys.None, () => Ui(() => NewAppointment(true))),
            new ToolStripSeparator(),
            Item("Acce&pt Meeting Request", Keys.Control | Keys.Shift | Keys.Y, () => AnswerSelectedMeetingAsync("ACCEPTED")),
            Item("&Tentatively Accept", Keys.Control | Keys.Shift | Keys.T, () => AnswerSelectedMeetingAsync("TENTATIVE")),
            Item("&Decline Meeting Request", Keys.Control | Keys.Shift | Keys.D, () => AnswerSelectedMeetingAsync("DECLINED")),
            Item("Remo&ve Meeting from Calendar", Keys.None, RemoveMeetingFromCalendarAsync)),
            Menu("&Help",
            Item("Report a &Problem...", Keys.None, () => Ui(() => { using var f = new ReportDialog(false); f.ShowDialog(this); })),
            Item("Suggest a &Feature...", Keys.None, () => Ui(() => { using var f = new ReportDialog(true); f.ShowDialog(this); })),
            Item("Check for &Updates...", Keys.None, () => CheckForUpdatesAsync(false)),
            Item("&Keys", Keys.F1, () => Ui(() => { using var f = new TextWindow("Keys", KeysText); f.ShowDialog(this); })),
            Item("&About Email Desk", Keys.None, () => Ui(() => {
                using var f = new TextWindow("About", "Email Desk " + Updater.CurrentDisplay + "\r\n\r\nAll your email addresses in a plain Windows program: read, write, reply, forward, move and delete, with a sound when new mail comes. Email Desk is taking over from TalkMail.\r\n\r\nCopyright 2026 Sam Rivera.");
                f.ShowDialog(this);
            })))
        });
        return main;
    }
    ToolStripMenuItem ClassicItem() {
        // The initial check state comes from the saved setting.
        var item = new ToolStripMenuItem("C&lassic Layout (choose 1.0 or 1.3 in File, Options)") { Checked = _settings.ClassicLayout };
        item.Click += (_, _) => {
            // Toggles the setting and saves it at once, then syncs the check mark so the menu
            // matches what was stored. The item is also kept in _classicItem so it can be updated
            // from elsewhere.
            _settings.ClassicLayout = !_settings.ClassicLayout;
            _settings.Save();
            item.Checked = _settings.ClassicLayout;
            Announce(_settings.ClassicLayout ? "Classic Layout is on: windows look as they did in " + _settings.ClassicName + ". Windows you open from now on use it." : "Classic Layout is off: new message windows have Bcc, Address Book, Spelling and Save Draft.");
        };
        _classicItem = item;
        return item;
    }
     async Task StartAsync() {
        // TalkMail's settings come over the first time; later runs only bring over the extras
        if (!_settings.TalkMailImported && TalkMailImport.Available) {
            ImportTalkMail(asked: false);
        } else if (_settings.TalkMailImportLevel < 7 && TalkMailImport.Available) {
            try { _status.Text = TalkMailImport.RunExtras(_settings); }
            catch (Exception ex) { Log.Error(ex, "TalkMail extras"); }
        }
        if (_settings.Addresses.Count == 0) {
            Announce("Welcome to Email Desk. Add your first email address.");
            // With no address yet, the user is asked to add one. If there is still none
            // afterwards, startup stops here and no timers, watchers or update checks are started.
            await AddAddressAsync();
            if (_settings.Addresses.Count == 0) {
                _status.Text = "No address yet. Choose File, Add an Address.";
                return;
            }
        }
        FillAddresses(_settings.LastAddress);
        Sounds.Play(Sound.SignIn);
        await LoadFoldersAsync();
        // The first mail check runs with false, before the check timer is started, and the timer
        // interval is set only after it finishes.
        await CheckNewMailAsync(false);
        _timer.Interval = CheckInterval();
        _timer.Start();
        StartClock();
        SetUpTrayAndCalendar();
        RestartWatchers();
        // Clashing rules are checked quietly only once, when rules exist and RulesChecked is not
        // yet set.
        if (_settings.Rules.Count > 0 && !_settings.RulesChecked) { CheckRules(quiet: true); } // look for rules that clash before they surprise
        await SendDueAsync(false);
        ShowDueReminders();
        Updater.CleanUp();
        // The handler is attached here rather than in the constructor, so repeated runs of
        // StartAsync would attach it more than once. The immediate call after Start checks for
        // updates without waiting six hours for the first tick.
        _updateTimer.Tick += async (_, _) => await CheckForUpdatesAsync(true);
        _updateTimer.Start();
        await CheckForUpdatesAsync(true);
    }
}
