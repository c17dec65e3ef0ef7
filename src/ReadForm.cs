using System.IO;
using System.Windows.Forms;
using MimeKit;
using System.Linq;

// Reads one message in full, with the actions that made sense for it: reply, forward, delete.
// Escape closes it.

namespace EmailDesk;

public class ReadForm : Form
{
	readonly TextBox _text;
	WebBrowser? _web;
	readonly FlowLayoutPanel _buttons;
	readonly Func<Task<bool>> _delete;
	readonly Button _view = new() { AutoSize = true };
	readonly string _address;
	readonly bool _classic;
	bool _asWeb;
	bool _webLoaded;
	readonly MainForm _main;
	readonly MimeMessage _m;

	public ReadForm(MainForm main, string address, MimeMessage m, Func<Task<bool>> delete, bool asWebPage, bool classic = false)
	{
		_main = main;
		_m = m;
		_delete = delete;
		_address = address;
		_asWeb = asWebPage;
		_classic = classic;
		Text = (string.IsNullOrWhiteSpace(m.Subject) ? "(no subject)" : m.Subject) + " - Email Desk";

		// MessageBoxFont can be null, in which case the default font stays.
		Font = SystemFonts.MessageBoxFont ?? Font;
		Size = new Size(860, 620);
		StartPosition = FormStartPosition.CenterScreen;
		// Ctrl+R and the rest come to the form first while the plain text has the focus.
		KeyPreview = true;

		_text = new TextBox
		{
			Dock = DockStyle.Fill,
			Multiline = true,
			ReadOnly = true,
			ScrollBars = ScrollBars.Vertical,
			BackColor = SystemColors.Window,
			Text = MessageText.ForReading(m),
			AccessibleName = "Message",
			Visible = !asWebPage,
		};

		_buttons = new FlowLayoutPanel
		{
			Dock = DockStyle.Bottom,
			Height = 44,
			Padding = new Padding(6),
		};
		var reply = new Button { Text = "&Reply", AutoSize = true };
		var replyAll = new Button { Text = "Reply A&ll", AutoSize = true };
		var forward = new Button { Text = "For&ward", AutoSize = true };
		// With no attachments the button starts disabled, which also keeps its Alt+A mnemonic from
		// firing inside the page.
		var save = new Button { Text = "Save &Attachments...", AutoSize = true, Enabled = MessageText.AttachmentsOf(m).Count > 0 };
		var deleteButton = new Button { Text = "&Delete", AutoSize = true };
		var close = new Button { Text = "&Close", AutoSize = true };

		// The classic layout leaves out the view switch button; Alt+T and Alt+P do that there.
		if (classic)
			_buttons.Controls.AddRange(new Control[] { reply, replyAll, forward, save, deleteButton, close });
		else
			_buttons.Controls.AddRange(new Control[] { reply, replyAll, forward, save, deleteButton, _view, close });

		Controls.Add(_text);
		Controls.Add(_buttons);

		// Escape closes; the same keys that worked on the list work here too, so you don't have
		// to find a button again just because you opened the message.
		CancelButton = close;
		close.Click += (_, _) => Close();
		reply.Click += (_, _) => { Close(); main.Reply(address, m, false); };
		replyAll.Click += (_, _) => { Close(); main.Reply(address, m, true); };
		forward.Click += (_, _) => { Close(); main.Forward(address, m); };
		save.Click += (_, _) => SaveAttachments(m);
		deleteButton.Click += async (_, _) => await DeleteAsync();
		_view.Click += (_, _) => SwitchView(!_asWeb);

		KeyDown += async (_, e) =>
		{
			// Shift turns Ctrl+R into Reply All.
			if (e.Control && e.KeyCode == Keys.R) { e.SuppressKeyPress = true; Close(); main.Reply(address, m, e.Shift); }
			else if (e.Control && e.KeyCode == Keys.F) { e.SuppressKeyPress = true; Close(); main.Forward(address, m); }
			else if (e.KeyCode == Keys.Delete && !e.Control) { e.SuppressKeyPress = true; await DeleteAsync(); }
			else if (e.Control && e.Shift && (e.KeyCode == Keys.D || e.KeyCode == Keys.T || e.KeyCode == Keys.Y)) { e.SuppressKeyPress = true; await main.AnswerMeetingAsync(address, m, e.KeyCode == Keys.Y ? "ACCEPTED" : e.KeyCode == Keys.T ? "TENTATIVE" : "DECLINED"); }
			else if (_classic && e.Alt && !e.Control && e.KeyCode == Keys.T) { e.SuppressKeyPress = true; SwitchView(false); }
			else if (_classic && e.Alt && !e.Control && e.KeyCode == Keys.P) { e.SuppressKeyPress = true; SwitchView(true); }
		};

		// Watch for an assistive technology client (e.g. Narrator) so the window behaves
		// properly for it.
		Load += (_, _) => A11y.Watch(this);

		// Tear the keyboard hooking down whichever view has it.
		FormClosed += (_, _) =>
		{
			// _filter exists only once the web view has been built, so a message read only as
			// plain text has nothing to remove.
			if (_filter != null) Application.RemoveMessageFilter(_filter);
			_web?.Dispose();
		};

		Shown += (_, _) => ShowView(focus: true);
	}

	void SwitchView(bool web)
	{
		// Asking for the view already showing only says so, and nothing is rebuilt.
		if (web == _asWeb) { ScreenReader.Speak(this, web ? "It's already showing as a web page." : "It's already showing as plain text.", interrupt: true); return; }
		_asWeb = web;
		ShowView(focus: true);
		// Say so: the two views look completely different and don't speak the same way, so the
		// user shouldn't have to infer it from what a screen reader now says.
		ScreenReader.Speak(this, web ? "Showing the message as a web page." : "Showing the message as plain text.", interrupt: true);
	}

	// Built on demand: for most messages the plain text already answers the question, and a web
	// view costs a browser control and a visible pause the first time it's opened.
	WebBrowser Web()
	{
		if (_web != null) return _web;
		_web = new WebBrowser
		{
			Dock = DockStyle.Fill,
			ScriptErrorsSuppressed = true,
			// AllowNavigation is left on so a link can still be opened below; every navigation is
			// cancelled and routed there by hand.
			WebBrowserShortcutsEnabled = false,
			AllowWebBrowserDrop = false,
			IsWebBrowserContextMenuEnabled = false,    // no "Add to favorites" etc. over a message
			AccessibleName = "Message",
		};
		// The document is rendered in place at this point, so this runs for the initial render too.
		_web.Navigating += (_, e) =>
		{
			if (e.Url is null) return;
			if (e.Url.Scheme == "about")
			{
				// about:blank is us loading, about:<fragment> a "#id" scroll. Anything else is a
				// domain mail linked straight by hostname — no scheme, so IE treats it as about:.
				var frag = e.Url.OriginalString.Length > 6 ? e.Url.OriginalString[6..] : "";
				if (frag.Length == 0 || frag.StartsWith("blank", StringComparison.OrdinalIgnoreCase) || frag.StartsWith('#')) return;
				e.Cancel = true;
				// Only text shaped like a dotted host name, optionally followed by a path, query
				// or "#", is opened, and always as https; anything else is cancelled and dropped
				// without a word.
				if (System.Text.RegularExpressions.Regex.IsMatch(frag, @"^[\w-]+(\.[\w-]+)+([/?#].*)?$"))
					OpenLink("https://" + frag);
				return;
			}
			// Every other navigation, http, https and mailto included, is cancelled here and
			// handed to OpenLink, so the page itself never moves.
			e.Cancel = true;
			OpenLink(e.Url.ToString());
		};
		// target="_blank" (and window.open) arrives here without its destination, and belongs
		// in the user's browser, never a second window inside the app.
		_web.NewWindow += (_, e) => { e.Cancel = true; var href = LinkUnderFocus(); if (href != null) OpenLink(href); };
		_web.DocumentCompleted += (_, _) =>
		{
			// Fires for every subframe too; only the first should move focus, or it steals it
			// back from the user mid-read.
			if (_webLoaded) return;
			_webLoaded = true;
			// Only when the web view is still the chosen one and this window still holds the
			// focus; otherwise the load finishes without moving anything.
			if (_asWeb && ContainsFocus) FocusWeb();
		};
		Controls.Add(_web);
		_web.BringToFront();
		// The same keys apply to both views. The message filter is the only way in while the
		// page has the focus, which the form's own KeyDown never sees; it's removed again in
		// FormClosed.
		_filter = new WebKeyFilter(this);
		Application.AddMessageFilter(_filter);
		_web.DocumentText = MessageText.ForWebPage(_m, font: 12);
		return _web;
	}

	// Intercepts the form's own shortcuts only while the rendered page has the focus, because
	// then this form's KeyDown never sees them. Ignored while the plain text view is the one
	// with the focus, to not clash with a TextBox's own handling (Ctrl+R, Ctrl+F, ...).
	WebKeyFilter? _filter;
	sealed class WebKeyFilter : IMessageFilter
	{
		ReadForm f;
		public WebKeyFilter(ReadForm form) => f = form;

		const int WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104;
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		static extern bool IsChild(IntPtr parent, IntPtr child);

		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) return false;
			// After the form is disposed, or while the page is hidden behind the plain text, every
			// key passes through untouched.
			if (f.IsDisposed || f._web is null || !f._web.IsHandleCreated || !f._web.Visible) return false;
			// Only keys bound for the web view's own window, or a window inside it. Where user32
			// has no IsChild (Mono), no other window counts as inside it.
			try { if (m.HWnd != f._web.Handle && !IsChild(f._web.Handle, m.HWnd)) return false; }
			catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { return false; }
			// The low word of wParam is the virtual-key code; the modifier state is not in the
			// message, so it is read from ModifierKeys instead.
			var key = (Keys)((int)m.WParam & 0xFFFF);
			// A lone Ctrl, Shift or Alt press passes straight through, so only a full chord
			// reaches RunWebKey.
			if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu) return false;
			// True swallows the key before the page sees it; an exception lets the key through
			// rather than leaving it lost in the message loop.
			try { return f.RunWebKey(key | ModifierKeys); }
			catch (Exception ex) { Log.Error(ex, "PreFilterMessage"); return false; }
		}
	}

	// What to focus on once the page has finished rendering: the first thing to be read.
	// The browser renders in place, so this is the body of the message, same as in plain text.
	void FocusWeb()
	{
		if (_web is null) return;
		_web.Focus();
		// After the control itself: the first time a WebBrowser is focused it sets up the rest of
		// its own focus handling from the widget that had it before, and that would put focus
		// straight back where it came from.
		try { _web.Document?.Body?.Focus(); } catch (Exception) { }
	}

	void ShowView(bool focus)
	{
		// The button names the view it would switch to, and its mnemonics T and P match Alt+T and
		// Alt+P.
		_view.Text = _asWeb ? "Plain &Text" : "Web &Page";
		_text.Visible = !_asWeb;
		if (_asWeb)
		{
			// Built just now: DocumentCompleted moves the focus once the page is there.
			bool first = _web is null;
			Web().Visible = true;
			// The first build stops here; DocumentCompleted moves the focus once the page is
			// ready.
			if (first) return;
			if (focus) FocusWeb();
		}
		else
		{
			if (_web != null) _web.Visible = false;
			// Select(0, 0) leaves the caret at the start with nothing selected.
			if (focus) { _text.Focus(); _text.Select(0, 0); }
		}
	}

	// Deletes this message and closes once it's deleted.
	async Task DeleteAsync()
	{
		// When _delete reports false the message wasn't deleted and the window stays open.
		if (await _delete()) Close();
	}

	// The address under the keyboard focus inside the page, or null when there isn't one. Used
	// to intercept target="_blank" ourselves, since cancelling that navigation leaves the window
	// with no idea where it was going.
	string? LinkUnderFocus()
	{
		try
		{
			for (var el = _web?.Document?.ActiveElement; el != null; el = el.Parent)
				if ((el.TagName == "A" || el.TagName == "AREA") && el.GetAttribute("href") is { Length: > 0 } href)
					return href;
		}
		catch (Exception ex) { Log.Error(ex, "LinkUnderFocus"); }
		return null;
	}

	// Links in a message open in the user's browser or a new compose window, never inside the app.
	void OpenLink(string uri)
	{
		if (uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
		{
			// Only the address is taken; the rest of a mailto: link (subject, body) is left out.
			var addr = Uri.UnescapeDataString(uri[7..].Split('?')[0]);
			new ComposeForm(_main, _address, addr).Show();
		}
		else if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
		{
			ScreenReader.Speak(this, "Opening the link in your web browser.", interrupt: true);
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
			catch (Exception ex) { Log.Error(ex, "OpenLink"); ScreenReader.Speak(this, "Couldn't open the link.", interrupt: true); }
		}
		else ScreenReader.Speak(this, "Email Desk only opens web links and email links.", interrupt: true);
	}

	/// <summary>The same shortcuts as the plain text side, when the page has the focus instead.
	/// Returns false for any other key, so the page and screen readers still get theirs.</summary>
	bool RunWebKey(Keys keyData)
	{
		var k = keyData & Keys.KeyCode;
		bool ctrl = keyData.HasFlag(Keys.Control), alt = keyData.HasFlag(Keys.Alt);
		bool shift = keyData.HasFlag(Keys.Shift);
		// Each action is posted with BeginInvoke, so it runs after the filter has returned and the
		// key is swallowed, not from inside the message filter.
		if (k == Keys.Escape && !ctrl && !alt) { BeginInvoke(new Action(Close)); return true; }
		if (k == Keys.Delete && !ctrl && !alt) { BeginInvoke(new Action(async () => await DeleteAsync())); return true; }
		if (ctrl && !alt && k == Keys.R) { BeginInvoke(new Action(() => { Close(); _main.Reply(_address, _m, shift); })); return true; }
		if (ctrl && !alt && k == Keys.F) { BeginInvoke(new Action(() => { Close(); _main.Forward(_address, _m); })); return true; }
		// Ctrl+Shift+Y accepts, T answers tentatively and D declines, the same as the plain text
		// view's KeyDown.
		if (ctrl && shift && !alt && k is Keys.D or Keys.T or Keys.Y)
		{
			var resp = k == Keys.Y ? "ACCEPTED" : k == Keys.T ? "TENTATIVE" : "DECLINED";
			BeginInvoke(new Action(async () => await _main.AnswerMeetingAsync(_address, _m, resp)));
			return true;
		}
		if (alt && !ctrl && k == Keys.T) { BeginInvoke(new Action(() => SwitchView(false))); return true; }
		if (alt && !ctrl && k == Keys.P) { BeginInvoke(new Action(() => SwitchView(true))); return true; }
		// Alt+letter presses the enabled button with that mnemonic, as it would outside the page.
		if (alt && !ctrl && k >= Keys.A && k <= Keys.Z)
		{
			// Keys.A to Keys.Z are consecutive, so Keys.L gives 'l', which matches "Reply A&ll".
			char ch = (char)('a' + (k - Keys.A));
			var hit = _buttons.Controls.OfType<Button>().FirstOrDefault(b =>
			{
				var amp = b.Text.IndexOf('&');
				// Disabled buttons are skipped, so Alt+A does nothing on a message with no
				// attachments and the page keeps the key.
				return amp >= 0 && amp + 1 < b.Text.Length && char.ToLowerInvariant(b.Text[amp + 1]) == ch && b.Enabled;
			});
			if (hit != null) { BeginInvoke(new Action(hit.PerformClick)); return true; }
		}
		return false;
	}

	void SaveAttachments(MimeMessage m)
	{
		var list = MessageText.AttachmentsOf(m);
		// All attachments go to one folder the user picks.
		using var picker = new FolderBrowserDialog
		{
			Description = "Choose where to save " + (list.Count == 1 ? "the attachment" : $"the {list.Count} attachments"),
			SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads",
		};
		if (picker.ShowDialog(this) != DialogResult.OK) return;
		int saved = 0;
		try
		{
			for (int i = 0; i < list.Count; i++)
			{
				var name = MessageText.AttachmentName(list[i], i);
				// Invalid characters are removed, not replaced, so "a:b.txt" becomes "ab.txt".
				var safe = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
				// A name made up only of invalid characters falls back to a 1-based number, so the
				// first becomes "attachment 1".
				if (safe.Length == 0) safe = $"attachment {i + 1}";
				var path = Path.Combine(picker.SelectedPath, safe);
				// Never overwrite something that's already there, and never collide two attachments of the same name.
				for (int n = 2; File.Exists(path); n++)
					path = Path.Combine(picker.SelectedPath, $"{Path.GetFileNameWithoutExtension(safe)} ({n}){Path.GetExtension(safe)}");
				using var fs = File.Create(path);
				if (list[i] is MimePart part) part.Content?.DecodeTo(fs);
				else if (list[i] is MessagePart sub) sub.Message?.WriteTo(fs);
				// Counts only files fully written, so the warning can say how many were saved
				// before the failure.
				saved++;
			}
		}
		catch (Exception ex)
		{
			Log.Error(ex, "SaveAttachments");
			Sounds.Play(Sound.Problem);
			MessageBox.Show(this, (saved > 0 ? $"Saved {saved}, then a problem: " : "The attachments weren't saved: ") + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		Sounds.Play(Sound.Saved);
		ScreenReader.Speak(this, saved == 1 ? "Saved the attachment." : $"Saved {saved} attachments.", interrupt: true);
	}

}
