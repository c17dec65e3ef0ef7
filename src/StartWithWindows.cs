namespace EmailDesk;

// Placeholder until the issue 'New mail arriving: the check, POP3, push, rules on new mail, blocked senders, the tray and the hide key' is done
public static class StartWithWindows
{
    public static bool IsOn => throw new NotImplementedException();
    public static void Set(bool on) => throw new NotImplementedException();
}
