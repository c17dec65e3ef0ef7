namespace EmailDesk;

// Placeholder until the issue 'The address book: contacts and groups, choosing recipients, adding senders' is done
public class ContactsDialog : Form
{
    public ContactsDialog(bool choosing) => throw new NotImplementedException();
    public List<Contact> WriteTo => throw new NotImplementedException();
    public List<Contact> Chosen => throw new NotImplementedException();
    public string ChosenField => throw new NotImplementedException();
}
