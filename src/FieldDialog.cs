namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public class FieldDialog : Form
{
    public FieldDialog(string title) => throw new NotImplementedException();
    protected T AddField<T>(string label, T control, int width = 320, Control? container = null) where T : Control => throw new NotImplementedException();
    protected T AddRow<T>(T control) where T : Control => throw new NotImplementedException();
    protected FlowLayoutPanel AddRow(GroupBox group) => throw new NotImplementedException();
    protected GroupBox AddGroup(string caption) => throw new NotImplementedException();
    protected void AddNote(string text, Control? container = null) => throw new NotImplementedException();
    protected TextBox AddText(string label, string text, int height) => throw new NotImplementedException();
    protected Button AddButtons(string okText, bool center = false) => throw new NotImplementedException();
    protected void VerticalMargins(int height) => throw new NotImplementedException();
    protected string Speak { set => throw new NotImplementedException(); }
    protected void Fail(Control control, string message) => throw new NotImplementedException();
}
