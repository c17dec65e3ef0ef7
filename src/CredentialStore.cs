namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public static class CredentialStore
{
    public static string? Read(string target) => throw new NotImplementedException();
    public static void Save(string target, string userName, string secret) => throw new NotImplementedException();
    public static void Delete(string target) => throw new NotImplementedException();
}
