namespace EmailDesk;

// Placeholder until the issue 'Identities: separate sets of addresses and settings, switching, asking at start' is done
public static class Identities
{
    public static string Current() => throw new NotImplementedException();
    public static bool AskAtStart { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public static List<string> All() => throw new NotImplementedException();
    public static void SetCurrent(string name) => throw new NotImplementedException();
}
