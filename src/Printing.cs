namespace EmailDesk.Widgets;

// Placeholder until the issue 'Spelling, printing and voice messages' is done
public static class Printing
{
    public static void Print(IWin32Window owner, string title, List<string> texts) => throw new NotImplementedException();
}
