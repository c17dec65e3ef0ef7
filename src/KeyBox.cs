namespace EmailDesk;

// Placeholder until the issue 'New mail arriving: the check, POP3, push, rules on new mail, blocked senders, the tray and the hide key' is done
public class KeyBox : TextBox
{
    public Keys Keys { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
}
