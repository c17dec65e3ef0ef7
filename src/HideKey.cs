namespace EmailDesk;

// Placeholder until the issue 'New mail arriving: the check, POP3, push, rules on new mail, blocked senders, the tray and the hide key' is done
public static class HideKey
{
    public static string Name(Keys keys) => throw new NotImplementedException();
    public static bool Register(IntPtr window, Keys keys) => throw new NotImplementedException();
    public static void Unregister(IntPtr window) => throw new NotImplementedException();
}
