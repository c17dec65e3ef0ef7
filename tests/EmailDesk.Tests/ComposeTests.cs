using MimeKit;

namespace EmailDesk.Tests;

using static TestData;

/// <summary>Replies and forwards as the main window opens them: what the message says and how it is threaded.</summary>
public class ComposeTests
{
    const string Me = "me@example.test";

    static (string Body, MimeMessage Built) Opened()
    {
        var compose = Application.OpenForms.OfType<ComposeForm>().Last();
        try
        {
            var body = ((TextBox)Private(compose, "_body")!).Text;
            // Built as a draft is, so a forward with no one in To yet is built too.
            return (body, (MimeMessage)Private(compose, "BuildMessage", false, null)!);
        }
        finally { compose.Close(); compose.Dispose(); }
    }

    [Fact]
    public void ReplyAndForwardCarryQuickTextSignatureAndThreading()
    {
        using var main = MainWindow(Me, s => { s.Signature = "Sam at the desk"; s.SignatureOnReplies = true; });
        var original = Message("friend@example.test", "Plans for Friday", "Shall we meet?");
        original.References.Add("<earlier@example.test>");

        main.Reply(Me, original, false, "Yes, see you then.");
        var (body, reply) = Opened();
        Assert.StartsWith("Yes, see you then.", body);
        // The signature sits above the quoted original.
        Assert.True(body.IndexOf("-- \r\nSam at the desk") is var sig and > 0 && sig < body.IndexOf("----- Original Message -----"), body);
        Assert.Equal(("Re: Plans for Friday", original.MessageId), (reply.Subject, reply.InReplyTo));
        Assert.Equal(["earlier@example.test", original.MessageId!], reply.References);
        // An address with no name goes out under the address alone.
        Assert.Equal(Me, reply.From.ToString());

        main.Forward(Me, original);
        var (_, forward) = Opened();
        Assert.Equal("Fw: Plans for Friday", forward.Subject);
        Assert.Contains(original.MessageId, forward.References);
    }

    [Fact]
    public void ReplyAllAndDraftsKeepEveryoneAndTheirAddress()
    {
        using var main = MainWindow(Me, s => s.Addresses.Add("friend@example.test"));
        // An address that ends another one already in Cc is someone else.
        var original = Message("outside@example.test", "Team lunch");
        original.Cc.Add(MailboxAddress.Parse("jimbob@example.test"));
        original.Cc.Add(MailboxAddress.Parse("bob@example.test"));
        main.Reply(Me, original, true);
        Assert.Equal(["jimbob@example.test", "bob@example.test"], Opened().Built.Cc.Mailboxes.Select(m => m.Address));

        // A draft goes out from its own address, whatever the case it was saved in.
        var draft = Message("FRIEND@example.test", "Draft", to: "outside@example.test");
        ComposeForm.FromDraft(main, Me, "Drafts", new MailKit.UniqueId(1), draft).Show();
        Assert.Equal("friend@example.test", Opened().Built.From.Mailboxes.Single().Address);

        // One good address beside an entry with no "@" is refused, not sent without that person.
        Assert.False(ComposeForm.ParseList("friend@example.test; bob", new InternetAddressList()));
    }
}
