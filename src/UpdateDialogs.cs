/*
 * Two modal dialogs carry an update through the interface: the first shows the offered version and
 * notes and returns the user's choice, and the second runs Updater.DownloadAsync with a progress
 * bar and returns the downloaded file's path. Each is built, shown and disposed inside its static
 * method, which reads a private field once ShowDialog returns. Buttons or the finished download
 * close them by setting DialogResult, and focus and speech wait until the window is shown.
 */
using System.Linq;

namespace EmailDesk;

/// <summary>An update exists: heading first, notes as a read-only text
/// field, then a decision.</summary>
public sealed class UpdateAvailableDialog : Form
{
    /// <summary>
    /// Only Install and Skip change this, so Later, Escape and the close box all report Later.
    /// </summary>
    UpdateChoice _choice = UpdateChoice.Later;

    UpdateAvailableDialog(UpdateInfo info, bool writing)
    {
        Text = "Update available - Email Desk";
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // Bytes are shown as whole megabytes, e.g. 52428800 gives ", 50 MB"; a size of 0 leaves
        // this part out.
        var size = info.Size > 0 ? $", {info.Size / 1048576.0:0} MB" : "";
        var heading = new Label
        {
            Text = $"Email Desk {info.DisplayVersion} is available{size}. "
                 + $"You have version {Updater.CurrentDisplay}.\n\n"
                 + "Install now downloads it, closes Email Desk, installs the update and opens "
                 + "Email Desk again. Your addresses, passwords and settings are kept."
                 + (writing ? "\n\nYou have a message open that you're writing. Send it or close it before installing." : ""),
            AutoSize = true, MaximumSize = new Size(560, 0),
        };

        // Each note becomes a line led by a dash, joined with CRLF, which a multiline TextBox
        // needs to break lines.
        var notes = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            Width = 560, Height = 200, AccessibleName = "What's new", BackColor = SystemColors.Window,
            Text = info.Notes.Count > 0 ? string.Join("\r\n", info.Notes.Select(n => "- " + n)) : "No notes for this version.",
        };

        var install = new Button { Text = "&Install now", AutoSize = true, Enabled = !writing };
        install.Click += (_, _) => { _choice = UpdateChoice.Install; DialogResult = DialogResult.OK; };
        var later = new Button { Text = "&Later", AutoSize = true, DialogResult = DialogResult.Cancel };
        var skip = new Button { Text = "&Skip this version", AutoSize = true };
        skip.Click += (_, _) => { _choice = UpdateChoice.Skip; DialogResult = DialogResult.OK; };
        // While a message is being written Install is disabled, so Enter goes to Later instead of
        // a default button that can't be pressed.
        AcceptButton = writing ? later : install;
        CancelButton = later;

        var actions = new FlowLayoutPanel { AutoSize = true };
        actions.Controls.AddRange(new Control[] { install, later, skip });

        Controls.Add(new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Controls =
            {
                heading,
                new Label { Text = "&What's new:", AutoSize = true, Margin = new Padding(3, 12, 3, 0) },
                notes,
                actions,
            },
        });
        // Focus and the spoken heading wait until the dialog is visible.
        Load += (_, _) => A11y.Watch(this);
        Shown += (_, _) =>
        {
            // The caret starts at the top of the notes with nothing selected, and only the
            // heading's first line, the version sentence, is spoken.
            notes.Focus();
            notes.Select(0, 0);
            ScreenReader.Speak(this, heading.Text.Split('\n')[0], interrupt: true);
        };
    }

    public static UpdateChoice Ask(IWin32Window owner, UpdateInfo info, bool writing)
    {
        using var dlg = new UpdateAvailableDialog(info, writing);
        dlg.ShowDialog(owner);
        // Read after ShowDialog returns but before the using disposes the form.
        return dlg._choice;
    }
}

/// <summary>Downloads the new version behind a window with a progress bar.
/// Label first, bar named, Cancel last, and announcements that say how far it
/// has got without a storm of percentages.</summary>
public sealed class UpdateDownloadDialog : Form
{
    readonly UpdateInfo _info;
    readonly ProgressBar _bar = new() { Width = 420, Minimum = 0, Maximum = 100, AccessibleName = "Download progress" };
    readonly Label _label = new() { AutoSize = true };
    readonly CancellationTokenSource _cts = new();
    string? _path;
    /// <summary>
    /// Highest tens already announced, so each ten is spoken once.
    /// </summary>
    int _spoken;

    UpdateDownloadDialog(UpdateInfo info)
    {
        _info = info;
        Text = "Downloading update - Email Desk";
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // Without a control box there is no close button; Escape goes to the Cancel button, and
        // RunAsync sets the result that closes the window.
        MaximizeBox = MinimizeBox = ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _label.Text = $"Downloading Email Desk {info.DisplayVersion}...";
        var cancel = new Button { Text = "Cancel", AutoSize = true };
        // Cancel only requests cancellation; the window closes once the download stops and
        // RunAsync sets the result.
        cancel.Click += (_, _) => { cancel.Enabled = false; _cts.Cancel(); };
        CancelButton = cancel;
        // Becoming the CancelButton gives it the Cancel result, which would close the dialog while
        // the download still runs; it is taken off again so only RunAsync closes it.
        cancel.DialogResult = DialogResult.None;
        Controls.Add(new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown,
            Controls = { _label, _bar, cancel },
        });
        // Starting on Shown means the modal loop is already running to deliver progress and the
        // closing result.
        Shown += async (_, _) => await RunAsync();
    }

    async Task RunAsync()
    {
        ScreenReader.Speak(this, _label.Text, interrupt: true);
        // A Progress<int> made on the UI thread runs this callback there, so it can update the
        // controls while the download runs on the thread pool. Example: 37 gives tens 30, spoken
        // if 20 was the last; 100 is never spoken.
        var progress = new Progress<int>(pct =>
        {
            _bar.Value = pct;
            _label.Text = $"Downloading Email Desk {_info.DisplayVersion}: {pct} percent";
            // Announce at tens so the screen reader has something to say
            // without reading every percentage.
            var tens = pct / 10 * 10;
            if (tens > _spoken && tens < 100) { _spoken = tens; ScreenReader.Speak(this, $"{tens} percent", interrupt: true); }
        });
        // Cancellation closes quietly, while other failures are logged and explained first. Either
        // way the result is Cancel, so Download returns null.
        try
        {
            _path = await Task.Run(() => Updater.DownloadAsync(_info, progress, _cts.Token));
            DialogResult = DialogResult.OK;
        }
        catch (OperationCanceledException) { DialogResult = DialogResult.Cancel; }
        catch (Exception ex)
        {
            Log.Error(ex, "RunAsync");
            MessageBox.Show(this, "Could not download the update:\n" + Updater.Friendly(ex),
                "Email Desk", MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Path of the download, or null if it was cancelled or failed.</summary>
    public static string? Download(IWin32Window owner, UpdateInfo info)
    {
        using var dlg = new UpdateDownloadDialog(info);
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg._path : null;
    }
}
