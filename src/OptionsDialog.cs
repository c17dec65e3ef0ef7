/*
 * Builds the Options dialog around one Settings object. Each control is created already showing
 * the current value, and numeric values are clamped where a saved value could fall outside the
 * control's range. Two drop-downs follow their check box, and the list of send delays gains an
 * extra entry when the saved delay is not one of the presets. Settings is written in only one
 * place: the FormClosing handler, and only when the result is OK. The voice test button is the
 * exception, because it pushes the picked voice straight to ScreenReader, and Start with Windows
 * is read from and written to the system rather than to Settings.
 */
using System.Windows.Forms;

namespace EmailDesk;

/// <summary>The Options dialog.</summary>
public class OptionsDialog : FieldDialog
{
    public OptionsDialog(Settings s) : base("Options - Email Desk")
    {
        // AddRow and AddField hand back the control they placed, so each local here both lays out
        // a row and is read again in the FormClosing handler; a new option needs its control kept
        // in a local the same way.
        CheckBox sounds = AddRow(new CheckBox { Text = "Play &sounds", Checked = s.SoundsOn });
        NumericUpDown volume = AddField("Sound &volume (0 to 100):",
            new NumericUpDown { Minimum = 0, Maximum = 100, Value = s.Volume }, 80);
        CheckBox speak = AddRow(new CheckBox { Text = "Say who &new mail is from", Checked = s.SpeakNewMail });
        NumericUpDown minutes = AddField("&Check for new mail every (minutes):",
            new NumericUpDown { Minimum = 1, Maximum = 60, Value = s.CheckMinutes }, 80);
        // The object initializer sets Minimum and Maximum before Value, and the clamp keeps a
        // saved value outside 50 to 5000 from being rejected by NumericUpDown; a saved 20 shows as
        // 50 and is saved as 50 on OK.
        NumericUpDown count = AddField("&Messages to show in a folder (newest first):",
            new NumericUpDown { Minimum = 50, Maximum = 5000, Increment = 50,
                Value = Math.Clamp(s.ShowCount, 50, 5000) }, 80);
        CheckBox web = AddRow(new CheckBox
        { Text = "Show messages as &web pages, with their own formatting, like TalkMail", Checked = s.ReadAsWebPage });
        CheckBox classicOn = AddRow(new CheckBox { Text = "Use the C&lassic Layout", Checked = s.ClassicLayout });
        ComboBox classicBox = AddField("Classic Layout looks like:",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 360);
        classicBox.Items.AddRange(new object[]
        {
            "Email Desk 1.0 (reading window: Reply, Reply All, Forward, Save Attachments, Delete, Close)",
            "Email Desk 1.3 (also a Web Page / Plain Text button)"
        });
        // Any ClassicVersion other than "1.3", empty or unknown included, shows the 1.0 item, and
        // OK then writes "1.0" back.
        classicBox.SelectedIndex = s.ClassicVersion == "1.3" ? 1 : 0;
        // Enabled state is set once here and then kept in step by the handler below; the choice is
        // still saved on OK while the box is disabled.
        classicBox.Enabled = classicOn.Checked;
        classicOn.CheckedChanged += (_, _) => classicBox.Enabled = classicOn.Checked;
        CheckBox ask = AddRow(new CheckBox
        { Text = "As&k before deleting (when off, Delete deletes straight away and Ctrl+Z puts it back)",
            Checked = s.AskBeforeDelete });
        CheckBox waitOn = AddRow(new CheckBox { Text = "&Wait before sending mail, so Ctrl+Z can bring it back",
            Checked = s.SendWaitOn });
        ComboBox waitBox = AddField("Send mail a&fter:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 200);
        // waits runs parallel to waitBox's items, so item i means waits[i] seconds; the OK handler
        // reads the delay back by index, so both must keep the same order.
        int[] waits = { 0, 3, 5, 10, 15, 20, 30, 45, 60 };
        foreach (int w in waits) waitBox.Items.Add(w == 0 ? "Immediately" : $"{w} seconds");
        int at = Array.IndexOf(waits, s.UndoSendSeconds);
        // A saved delay that isn't a preset is kept rather than lost. For example, a saved 7 gives
        // IndexOf -1, so "7 seconds" becomes item 9 and waits gains 7 at index 9. The FormClosing
        // lambda captures the variable waits, so it sees this longer array.
        if (at < 0) { waitBox.Items.Add($"{s.UndoSendSeconds} seconds"); waits = [.. waits, s.UndoSendSeconds]; at = waits.Length - 1; }
        waitBox.SelectedIndex = at;
        waitBox.Enabled = waitOn.Checked;
        waitOn.CheckedChanged += (_, _) => waitBox.Enabled = waitOn.Checked;
        CheckBox spell = AddRow(new CheckBox { Text = "Check the s&pelling before sending", Checked = s.CheckSpellingBeforeSend });
        CheckBox upper = AddRow(new CheckBox { Text = "Spelling skips words in capi&tals", Checked = s.SpellIgnoreUppercase });
        CheckBox nums = AddRow(new CheckBox { Text = "Spelling skips words with num&bers", Checked = s.SpellIgnoreNumbers });
        CheckBox quoted = AddRow(new CheckBox { Text = "Spelling skips the &original message in replies", Checked = s.SpellIgnoreQuoted });
        CheckBox replied = AddRow(new CheckBox
        { Text = "Add people I &reply to to the address book", Checked = s.AddRepliedToContacts });
        CheckBox sayRead = AddRow(new CheckBox
        { Text = "Message list says \"Unread\" in front of unread messages", Checked = s.SayRead });
        CheckBox sayDate = AddRow(new CheckBox
        { Text = "Message list says the date", Checked = s.SayDate });
        CheckBox sayNames = AddRow(new CheckBox
        { Text = "Message list says From, Subject and Date before each part", Checked = s.SayColumnNames });
        CheckBox reports = AddRow(new CheckBox
        { Text = "Send error reports to Syrono by themselves (never anything from your mail)",
            Checked = s.SendErrorReports });
        CheckBox startup = AddRow(new CheckBox
        { Text = "Start Email Desk when Windows starts", Checked = StartWithWindows.IsOn });
        CheckBox minTray = AddRow(new CheckBox
        { Text = "Minimizing hides Email Desk in the tray (it keeps checking mail)",
            Checked = s.MinimizeToTray });
        CheckBox closeTray = AddRow(new CheckBox
        { Text = "Closing hides Email Desk in the tray (File, Exit really closes it)",
            Checked = s.CloseToTray });
        CheckBox startTray = AddRow(new CheckBox
        { Text = "Start hidden in the tray", Checked = s.StartInTray });
        KeyBox hideKey = AddField("Key that hides and shows Email Desk from any program:",
            new KeyBox { Keys = s.HideKey }, 220);
        NumericUpDown remind = AddField("Calendar: usual reminder (minutes before):",
            new NumericUpDown { Minimum = 0, Maximum = 10080,
                Value = Math.Clamp(s.DefaultReminderMinutes, 0, 10080) }, 90);
        CheckBox push = AddRow(new CheckBox
        { Text = "Get new mail instantly (watch each Inbox; otherwise it only checks every few minutes)",
            Checked = s.PushMail });
        // Read receipts: ask for one on messages sent, and what to do when one arrives.
        CheckBox askReceipt = AddRow(new CheckBox
        { Text = "Ask for a read receipt on messages I send",
            Checked = s.RequestReadReceipt });
        ComboBox receipt = AddField("When a message asks for a read receipt:",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 300);
        receipt.Items.AddRange(new object[] { "Never send one", "Ask me each time", "Always send one" });
        // The enum value is used directly as the item index, so these three items must stay in the
        // order of ReceiptMode's values; the OK handler casts the index back the same way.
        receipt.SelectedIndex = (int)s.ReceiptResponse;
        // What speaks when the window is hidden or isn't the one in front; the voice list is every
        // voice Windows has installed.
        ComboBox bgSpeech = AddField("When Email Desk is hidden or isn't the window I'm in, speak with:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 380);
        bgSpeech.Items.AddRange(new object[] { "The Windows voice (the voice, speed and volume below)", "My screen reader", "Both" });
        // Clamping keeps an out-of-range saved number from making SelectedIndex throw; for
        // example, 5 selects "Both".
        bgSpeech.SelectedIndex = Math.Clamp(s.BackgroundSpeech, 0, 2);
        ComboBox voiceName = AddField("Windows voice:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 380);
        // Item 0 stands for the default voice, which is stored as an empty string here, in the
        // test button and on OK.
        voiceName.Items.Add("Windows' default voice");
        foreach (string v in ScreenReader.WindowsVoices()) voiceName.Items.Add(v);
        // IndexOf gives -1 for an empty name or for a saved voice that is no longer installed, and
        // Math.Max turns that into item 0.
        voiceName.SelectedIndex = Math.Max(0, voiceName.Items.IndexOf(s.VoiceName));
        NumericUpDown voiceRate = AddField("Windows voice speed (-10 slow to 10 fast):", new NumericUpDown { Minimum = -10, Maximum = 10,
            Value = Math.Clamp(s.VoiceRate, -10, 10) }, 80);
        NumericUpDown voiceVolume = AddField("Windows voice volume (0 to 100):", new NumericUpDown { Minimum = 0, Maximum = 100,
            Value = Math.Clamp(s.VoiceVolume, 0, 100) }, 80);
        // Hear the one just picked: it doesn't have to be saved first.
        Button test = AddRow(new Button { Text = "Test the Windows voice", AutoSize = true });
        test.Click += (_, _) =>
        {
            // These are set at once on ScreenReader, so the test uses the choices as they stand;
            // a cancel puts the saved ones back.
            ScreenReader.VoiceRate = (int)voiceRate.Value;
            ScreenReader.VoiceVolume = (int)voiceVolume.Value;
            // Index 0 maps to an empty name, matching how VoiceName is saved on OK.
            ScreenReader.VoiceName = voiceName.SelectedIndex > 0 ? voiceName.Text : "";
            ScreenReader.SpeakWithWindowsVoice("New mail. 1 new message in Inbox.", true);
        };
        CheckBox upd = AddRow(new CheckBox
        { Text = "Check for &updates to Email Desk", Checked = s.CheckForUpdates });
        AddButtons("OK");
        // Nothing here applies until OK, so clicking Cancel or pressing Escape leaves Settings alone:
        // the copying into Settings happens here, and only after OK confirmed the dialog.
        FormClosing += (_, _) =>
        {
            // FormClosing also fires for Cancel, Escape and the window's close box, so only an OK
            // result goes past this line.
            if (DialogResult != DialogResult.OK) return;
            s.SoundsOn = sounds.Checked;
            s.Volume = (int)volume.Value;
            s.SpeakNewMail = speak.Checked;
            s.CheckMinutes = (int)minutes.Value;
            s.ShowCount = (int)count.Value;
            s.ReadAsWebPage = web.Checked;
            s.ClassicLayout = classicOn.Checked;
            // Only index 1 saves "1.3"; anything else saves "1.0".
            s.ClassicVersion = classicBox.SelectedIndex == 1 ? "1.3" : "1.0";
            s.AskBeforeDelete = ask.Checked;
            s.CheckForUpdates = upd.Checked;
            s.SendWaitOn = waitOn.Checked;
            // Math.Max turns a missing selection (-1) into the first entry, 0 seconds, so indexing
            // waits cannot fail.
            s.UndoSendSeconds = waits[Math.Max(0, waitBox.SelectedIndex)];
            s.CheckSpellingBeforeSend = spell.Checked;
            s.SpellIgnoreUppercase = upper.Checked;
            s.SpellIgnoreNumbers = nums.Checked;
            s.SpellIgnoreQuoted = quoted.Checked;
            s.AddRepliedToContacts = replied.Checked;
            // Start with Windows is set on the system only when it changed.
            if (startup.Checked != StartWithWindows.IsOn) StartWithWindows.Set(startup.Checked);
            s.MinimizeToTray = minTray.Checked;
            s.CloseToTray = closeTray.Checked;
            s.StartInTray = startTray.Checked;
            s.HideKey = hideKey.Keys;
            s.DefaultReminderMinutes = (int)remind.Value;
            s.PushMail = push.Checked;
            s.RequestReadReceipt = askReceipt.Checked;
            // The same -1 guard applies here, giving the first receipt choice.
            s.ReceiptResponse = (ReceiptMode)Math.Max(0, receipt.SelectedIndex);
            s.BackgroundSpeech = Math.Max(0, bgSpeech.SelectedIndex);
            // The item's text is the voice name, except for item 0, which saves an empty name
            // meaning the Windows default.
            s.VoiceName = voiceName.SelectedIndex > 0 ? voiceName.Text : "";
            s.VoiceRate = (int)voiceRate.Value;
            s.VoiceVolume = (int)voiceVolume.Value;
            s.SayRead = sayRead.Checked;
            s.SayDate = sayDate.Checked;
            s.SayColumnNames = sayNames.Checked;
            s.SendErrorReports = reports.Checked;
        };
    }
}
