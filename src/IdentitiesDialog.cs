namespace EmailDesk;

// Placeholder until the issue 'Identities: separate sets of addresses and settings, switching, asking at start' is done
public class IdentitiesDialog : Form
{
    public IdentitiesDialog(bool startup) => throw new NotImplementedException();
    public string? SwitchTo => throw new NotImplementedException();
}
