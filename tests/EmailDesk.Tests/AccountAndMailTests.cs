/*
 * Runs against a local mail host with accounts at example.test. One test checks that a wrong
 * password and an unreachable incoming server fail with different exceptions. The other sends a
 * message with a saved copy, waits for it to arrive unread, fetches it once without marking it
 * read, then normally, and finds it in the sender's Sent folder.
 */
using MailKit.Security;

namespace EmailDesk.Tests;

/// <summary>Adding an address, reading and sending, against the local mail host.</summary>
public class AccountAndMailTests
{
    [Fact]
    public async Task TheServersCheckTheAddressAndPassword()
    {
        var account = MailAccount.Guess("me@example.test");
        Assert.Equal(("mail.example.test", "mail.example.test"), (account.ImapHost, account.SmtpHost));
        await MailService.TestAsync(account, "secret");
        // A refused sign-in is what Add an Address points at the password for.
        await Assert.ThrowsAsync<AuthenticationException>(() => MailService.TestAsync(account, "wrong"));
        // A server that can't be reached is named in the message.
        var nowhere = MailAccount.Guess("me@example.test");
        // Only the IMAP port is changed, so the connection fails while the address and password
        // stay right.
        nowhere.ImapPort = 9;
        Assert.Contains("incoming mail server", (await Assert.ThrowsAsync<IOException>(() => MailService.TestAsync(nowhere, "secret"))).Message);
    }

    [Fact]
    public async Task SentMailKeepsACopyArrivesUnreadAndIsReadWhenOpened()
    {
        using var friend = new MailService(TestData.Account("friend@example.test"));
        using var me = new MailService(TestData.Account("me@example.test"));
        string subject = "Read and send " + Guid.NewGuid();
        await friend.SendAsync(TestData.Message("friend@example.test", subject), saveCopy: true);

        // Delivery takes time, so the test waits until the subject appears before reading the
        // list.
        await TestData.Until(async () => (await me.ListAsync("INBOX", 500)).Messages.Any(m => m.Subject == subject));
        var line = (await me.ListAsync("INBOX", 500)).Messages.Single(m => m.Subject == subject);
        Assert.False(line.Seen);
        // markRead: false must leave the message unread; the next fetch with the default marks it
        // read.
        var peeked = await me.GetAsync("INBOX", line.Uid, markRead: false);
        Assert.Equal(subject, peeked.Subject);
        Assert.False((await me.ListAsync("INBOX", 500)).Messages.Single(m => m.Uid == line.Uid).Seen);
        await me.GetAsync("INBOX", line.Uid);
        Assert.True((await me.ListAsync("INBOX", 500)).Messages.Single(m => m.Uid == line.Uid).Seen);

        var sent = await friend.SpecialNameAsync(MailKit.SpecialFolder.Sent, ["Sent"]);
        Assert.Contains((await friend.ListAsync(sent!, 500)).Messages, m => m.Subject == subject);
    }
}
