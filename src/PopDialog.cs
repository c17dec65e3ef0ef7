namespace EmailDesk;

/// <summary>
/// The POP settings of the address being added: which kind of server it is, and what happens to
/// mail on the server once it is downloaded. It shows the Add an Address dialog's own controls, so
/// what is chosen here is what that dialog saves.
/// </summary>
public class PopDialog : FieldDialog
{
    public PopDialog(ComboBox type, CheckBox leaveOnServer, NumericUpDown removeAfterDays, string typeLabel, string explanation)
        : base("POP Settings - Email Desk")
    {
        var about = AddText("About POP", explanation, 120);
        AddField(typeLabel, type, 220);
        leaveOnServer.Text = "&Leave a copy of the mail on the server";
        AddRow(leaveOnServer);
        AddField("&Remove it from the server after this many days (0 keeps it):", removeAfterDays, 80);
        AddButtons("OK", true);
        Shown += (_, _) => { about.Focus(); about.Select(0, 0); };
        // The controls belong to the Add an Address dialog: they are handed back, not disposed with this one.
        FormClosed += (_, _) => { foreach (var c in new Control[] { type, leaveOnServer, removeAfterDays }) c.Parent?.Controls.Remove(c); };
    }
}
