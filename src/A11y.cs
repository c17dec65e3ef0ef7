namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public static class A11y
{
    public static void Watch(Form form) => throw new NotImplementedException();
}
