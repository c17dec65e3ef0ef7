/*
 * Tests how blocked entries match senders, that the local store moves blocked mail to Deleted
 * Items, and that the rule editor and rules dialog work on copies and keep every field. The last
 * test runs three rules against a live mail host in two new folders and deletes both folders
 * afterwards, even on failure.
 */
using System.Text.Json;
using EmailDesk.Imap;
using MimeKit;

namespace EmailDesk.Tests;

public class BlockingAndRulesDialogTests
{
    /// <summary>
    /// Checks one parsed sender against a fresh list built from the entries given.
    /// </summary>
    static bool Blocked(string from, params string[] list) => Blocking.IsBlocked([MailboxAddress.Parse(from)], [.. list]);

    [Fact]
    public void BlockedEntriesAreWholeAddressesOrDomainsWithoutCase()
    {
        Assert.True(Blocked("Spam@Example.com", "spam@example.COM"));
        Assert.False(Blocked("nospam@example.com", "spam@example.com"));
        Assert.True(Blocked("a@example.com", "@EXAMPLE.com"));
        // Entries are trimmed, and a bare domain also matches its subdomains, but not a domain
        // that only ends in the same letters; empty and "@" entries match nothing.
        Assert.True(Blocked("a@example.com", " example.com "));
        Assert.True(Blocked("a@news.example.com", "example.com"));
        Assert.False(Blocked("a@badexample.com", "example.com", "@ample.com", "", "@"));
    }

    [Fact]
    public void BlockedSendersNewMailGoesToDeletedItems()
    {
        var store = LocalStore.Instance;
        // A random domain keeps mail left in the shared store by earlier runs from changing the
        // count of one.
        var domain = "blocked" + Guid.NewGuid().ToString("N")[..6] + ".test";
        var spam = store.Append("Inbox", TestData.Message("ads@" + domain, "Offer"), 0);
        var kept = store.Append("Inbox", TestData.Message("friend@example.test", "Lunch"), 0);
        // MoveBlocked returns how many messages it moved.
        Assert.Equal(1, store.MoveBlocked(["@" + domain]));
        Assert.DoesNotContain(store.List("Inbox", 1000).Page, l => l.Uid == spam);
        Assert.Contains(store.List("Inbox", 1000).Page, l => l.Uid == kept);
        Assert.Contains(store.List(LocalStore.Deleted, 1000).Page, l => l.FromAddress == "ads@" + domain);
    }

    [Fact]
    public void ChangingARuleKeepsWhatWasNotChangedAndWorksOnACopy()
    {
        var rule = new MailRule
        {
            Name = "Everything", Enabled = false, FromContains = "friend@", ToContains = "me@", CcContains = "boss", SubjectContains = "a; b",
            BodyContains = "lunch", AllMessages = true, MatchAny = true, LargerThanKB = 50, HasAttachment = true, HighPriority = true,
            AccountId = "me@example.test", MoveTo = "imap:me@example.test:Friends", CopyTo = "imap:gone@example.test:Old", Delete = true,
            ForwardTo = "outside@example.test", MarkRead = true, Flag = true, Watch = true, Ignore = true, StopProcessing = true, DeleteFromServer = true,
        };
        // The rule's CopyTo folder isn't in this list, so it must be kept by its code for the rule
        // to come back unchanged.
        List<(string, string)> folders = [("imap:me@example.test:INBOX", "me@example.test: Inbox"), ("imap:me@example.test:Friends", "me@example.test: Friends")];
        using var editor = new RuleEditor(rule, folders, ["me@example.test"], false);
        var back = editor.Rule;
        Assert.NotSame(rule, back);
        // Comparing the serialized forms covers every property, so any field the editor failed to
        // load or read back would show here.
        Assert.Equal(JsonSerializer.Serialize(rule), JsonSerializer.Serialize(back));
    }

    [Fact]
    public void RulesAreReorderedAndTurnedOffOnACopyAndSaidWithFolderNames()
    {
        var rules = new List<MailRule> { new() { Name = "First", AllMessages = true, Flag = true }, new() { Name = "Second", FromContains = "x", MoveTo = "local:Kept" } };
        // The last argument is the rule to select when the dialog opens.
        using var dialog = new RulesDialog(rules, [("local:Kept", "Local Folders: Kept")], [], rules[1]);
        // The dialog is shown so its controls exist and can be found and clicked.
        dialog.Show();
        var list = All(dialog).OfType<ListBox>().Single();
        Assert.Equal("Second: when From contains x, move to Local Folders: Kept.", list.SelectedItem);
        Button("Move &Up").PerformClick();
        Button("Turn On or &Off").PerformClick();
        Assert.Equal(["Second", "First"], dialog.Rules.Select(r => r.Name));
        Assert.False(dialog.Rules[0].Enabled);
        // The caller's rules keep their order and state, since the dialog works on copies.
        Assert.True(rules[1].Enabled);
        Assert.Equal("First", rules[0].Name);
        dialog.Close();

        Button Button(string text) => All(dialog).OfType<Button>().Single(b => b.Text == text);
    }

    /// <summary>
    /// Walks every descendant control, each parent before its children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public async Task RulesMoveFlagAndForwardImapMail()
    {
        using var svc = new MailService(TestData.Account("me@example.test"));
        var tag = Guid.NewGuid().ToString("N")[..8];
        var folder = (await svc.CreateFolderAsync("Rules " + tag))!;
        var filed = (await svc.CreateFolderAsync("Rules " + tag + " filed"))!;
        try
        {
            await svc.AppendAsync(folder, TestData.Message("friend@example.test", "Plans " + tag), false);
            await svc.AppendAsync(folder, TestData.Message("outside@example.test", "Plans " + tag), false);
            var rules = new List<MailRule>
            {
                new() { FromContains = "friend@example.test", MoveTo = RuleRunner.Code("me@example.test", filed), Flag = true, ForwardTo = "outside@example.test" },
                // Handed back to go to Local Folders, so the delete below leaves it to the caller.
                new() { FromContains = "outside@example.test", MoveTo = "local:Rules " + tag },
                new() { AllMessages = true, Delete = true },
            };
            var result = await RuleRunner.RunAsync(svc, folder, null, rules);
            // The first rule moves and forwards the friend's message, the second hands the outside
            // message back, nothing is deleted, and the outside message is the only one left in
            // the folder.
            Assert.Equal((1, 1, 0, 1), (result.Moved, result.Forwards.Count, result.Deleted, result.Elsewhere.Count));
            var moved = Assert.Single((await svc.ListAsync(filed, 10)).Messages);
            Assert.True(moved.Flagged);
            Assert.Equal("outside@example.test", Assert.Single((await svc.ListAsync(folder, 10)).Messages).FromAddress);
        }
        finally
        {
            // Removed in finally so failed runs don't leave folders behind.
            await svc.DeleteFolderAsync(folder);
            await svc.DeleteFolderAsync(filed);
        }
    }
}
