namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public class PopDialog : Form
{
    public PopDialog(ComboBox type, CheckBox leaveOnServer, NumericUpDown removeAfterDays, string typeLabel, string explanation) => throw new NotImplementedException();
}
