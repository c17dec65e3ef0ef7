namespace EmailDesk;

// Placeholder until the issue 'Spelling, printing and voice messages' is done
public static class Spelling
{
    public static bool CheckBox(IWin32Window owner, TextBox box, Settings settings, bool offerIgnoreAll) => throw new NotImplementedException();
}
