/*
 * Checks the one-time import from the older program. The test writes that program's settings,
 * contacts, calendar and a local folder with one message and its flags, and stores passwords under
 * its Id-keyed credential names. TalkMailImport.Run then runs twice under a fresh identity: the
 * first run adds the account that has a password and gives a reason for each skipped one; the
 * second adds nothing. It ends by checking that the rest came across, with account Ids rewritten
 * to addresses.
 */
using System.Text.Json;

namespace EmailDesk.Tests;

[Collection("Identity")]
public class ImportTests
{
    [Fact]
    public void TheOlderProgramsFolderComesAcrossOnceWithReasonsForWhatIsLeftOut()
    {
        // The older program's folder, as TalkMailImport reads it; its password store entry is keyed by Id.
        var from = Path.GetDirectoryName(TalkMailImport.SettingsFile)!;
        var saved = Path.Combine(from, "Local Folders", "Saved");
        Directory.CreateDirectory(saved);
        string Json(object o) => JsonSerializer.Serialize(o);
        // Three accounts: one with a saved password, one of a kind this program cannot sign in to,
        // and one with no saved password.
        File.WriteAllText(TalkMailImport.SettingsFile, Json(new
        {
            Accounts = new object[]
            {
                new { Id = "7", Email = "Me@Example.test", ImapHost = "mail.example.test", SmtpHost = "mail.example.test" },
                new { Id = "8", Email = "someone@outlook.com", Kind = "Microsoft" },
                new { Id = "9", Email = "friend@example.test", ImapHost = "mail.example.test", SmtpHost = "mail.example.test" },
            },
            Signature = "Regards\r\n",
            Rules = new[] { new { Name = "Work", AccountId = "7", SubjectContains = "work", MoveTo = "imap:7:Work", CopyTo = "local:Saved" } },
            BlockedSenders = new[] { "spam@junk.test" },
        }));
        // A group's members are kept as addresses.
        File.WriteAllText(Path.Combine(from, "contacts.json"), Json(new[]
        {
            new Contact { Name = "Ann", Email = "ann@example.test" },
            new Contact { Name = "Pals", IsGroup = true, Members = ["ann@example.test", "friend@example.test"] },
        }));
        File.WriteAllText(Path.Combine(from, "calendar.json"), Json(new[]
            { new Appointment { Uid = "u1", AccountId = "7", Title = "Dentist", Start = new DateTime(2026, 7, 14, 10, 0, 0) } }));
        File.WriteAllText(Path.Combine(saved, "a.eml"), "From: ann@example.test\r\nSubject: Kept\r\n\r\nHi\r\n");
        File.WriteAllText(Path.Combine(saved, ".talkmail-flags.json"), "{\"Flags\":{\"a.eml\":4}}");
        // Passwords are stored under the older program's names, keyed by account Id; account 9
        // gets none.
        CredentialStore.Save("TalkMail:7:password", "me@example.test", "secret");
        CredentialStore.Save("TalkMail:8:password", "someone@outlook.com", "secret");

        // A new identity starts with empty settings, so nothing already imported gets in the way.
        Settings.Identity = "import" + Guid.NewGuid().ToString("N")[..6];
        try
        {
            var s = new Settings();
            var first = TalkMailImport.Run(s);
            // Added holds the address in lower case, while the source had capitals.
            Assert.Equal(["me@example.test"], first.Added);
            Assert.Equal(["someone@outlook.com (Microsoft sign-in isn't in Email Desk yet)",
                "friend@example.test (TalkMail has no saved password for it; add it with File, Add an Address)"], first.Skipped);
            // The password is moved to this program's credential name for the address.
            Assert.Equal("secret", CredentialStore.Read(MailService.CredentialName("me@example.test")));
            Assert.Empty(s.Accounts[0].DisplayName);

            // The second run adds nothing, keeps one account and explains the skip.
            var second = TalkMailImport.Run(s);
            Assert.Empty(second.Added);
            Assert.StartsWith("me@example.test (already in Email Desk)", second.Skipped[0]);
            Assert.Single(s.Accounts);
            var rule = Assert.Single(s.Rules);
            // Id 7 in the rule becomes the address, including inside the imap: target, while the
            // local: target stays as it was.
            Assert.Equal(("me@example.test", "imap:me@example.test:Work", "local:Saved"), (rule.AccountId, rule.MoveTo, rule.CopyTo));
            Assert.Equal(["spam@junk.test"], s.BlockedSenders);
            Assert.Equal(["ann@example.test", "friend@example.test"], Contacts.All.Single(c => c.IsGroup).Members);
            Assert.Equal(2, Contacts.All.Count);
            // The appointment's AccountId is rewritten from the Id to the address too.
            Assert.Equal("me@example.test", Assert.Single(Calendar.All()).AccountId);
            var kept = Assert.Single(LocalStore.Instance.List("Saved", 10).Page);
            // The message's flags come across with it.
            Assert.True(kept.Flagged && !kept.Seen);

            // The signature shows in File, Signatures, and OK keeps it.
            Assert.Equal("Regards", s.Signature);
            using var d = new SignaturesDialog(s);
            string shown = "";
            // The signature is read from the dialog's text box before OK is pressed, then checked
            // as unchanged.
            Dialogs.Run(d, () => shown = Dialogs.Find<TextBox>(d).Text);
            Assert.Equal("Regards", shown);
            Assert.Equal("Regards", s.Signature);
        }
        finally { Settings.Identity = ""; }
    }
}
