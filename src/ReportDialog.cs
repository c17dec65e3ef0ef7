namespace EmailDesk;

/// <summary>
/// Help, Report a Problem (false) and Suggest a Feature (true): what to tell the maker and an address
/// to answer to, posted to the maker's website. The dialog stays open until the report has gone,
/// and says what came of it; when it couldn't go, what was written is still there to try again.
/// </summary>
public class ReportDialog : FieldDialog
{
    public ReportDialog(bool suggestion)
        : base(suggestion ? "Suggest a Feature" : "Report a Problem")
    {
        Speak = suggestion ? "Say what you'd like Email Desk to do." : "Say what happened, and what you did just before.";
        var text = AddField(suggestion ? "&What you'd like:" : "&What happened:",
            new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 160 }, 480);
        // The address in use last is the likeliest one to answer to.
        var from = AddField("&Your email address, to answer you (may be left empty):", new TextBox { Text = Settings.Load().LastAddress });
        var send = AddButtons("&Send");
        send.Click += async (_, _) =>
        {
            if (text.Text.Trim().Length == 0) { Fail(text, suggestion ? "Say what you'd like first." : "Say what happened first."); return; }
            if (from.Text.Trim().Length > 0 && !MailService.LooksLikeAddress(from.Text)) { Fail(from, "That isn't an email address. Correct it or leave it empty."); return; }
            // Disabled while it sends, which also keeps FieldDialog from closing the dialog.
            send.Enabled = false;
            UseWaitCursor = true;
            ScreenReader.Speak(this, "Sending.", true);
            try
            {
                await ErrorReports.SendAsync(suggestion ? "suggestion" : "problem", text.Text.Trim(), from.Text.Trim());
                Sounds.Play(Sound.Sent);
                MessageBox.Show(this, "Thank you. Your " + (suggestion ? "suggestion" : "report") + " has been sent"
                    + (from.Text.Trim().Length > 0 ? ", and any answer will come to " + from.Text.Trim() + "." : "."),
                    "Email Desk", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                Log.Error(ex.GetBaseException(), "report");
                Sounds.Play(Sound.Problem);
                // On Send, so what was written stays as it is and one key tries again.
                send.Enabled = true;
                Fail(send, "It couldn't be sent: " + ex.GetBaseException().Message);
            }
            finally
            {
                if (!IsDisposed) { send.Enabled = true; UseWaitCursor = false; }
            }
        };
    }
}
