namespace EmailDesk;

// Placeholder until the issue 'Spelling, printing and voice messages' is done
public class VoiceRecorderDialog : Form
{
    public VoiceRecorderDialog(Settings settings) => throw new NotImplementedException();
    public string? FilePath => throw new NotImplementedException();
}
