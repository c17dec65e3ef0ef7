namespace EmailDesk;

// Placeholder until the issue 'The address book: contacts and groups, choosing recipients, adding senders' is done
public class Contact
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool IsGroup { get; set; }
}

// Placeholder until the issue 'The address book: contacts and groups, choosing recipients, adding senders' is done
public static class Contacts
{
    public static List<Contact> All => throw new NotImplementedException();
    public static bool Contains(string email) => throw new NotImplementedException();
    public static void Add(string name, string email) => throw new NotImplementedException();
    public static void Save() => throw new NotImplementedException();
    public static string Format(Contact c) => throw new NotImplementedException();
}
