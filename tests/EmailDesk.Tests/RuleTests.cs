/*
 * Tests MailRule matching and the search query it builds, RuleDoctor's findings and their fixes,
 * and RuleRunner applying rules to messages in the local store.
 */
using MailKit.Search;

namespace EmailDesk.Tests;

public class RuleTests
{
    [Fact]
    public void MatchesNeedsEveryConditionUnlessAnyIsChosen()
    {
        var m = TestData.Message("friend@example.test", "Lunch on Friday");
        // The semicolon separates the words to look for. Neither is in "Lunch on Friday", so the
        // rule fails while every condition is needed, but the From match is enough once MatchAny
        // is on.
        var rule = new MailRule { FromContains = "friend@", SubjectContains = "dinner; supper" };
        Assert.False(rule.Matches(m, "me@example.test", 100));
        rule.MatchAny = true;
        Assert.True(rule.Matches(m, "me@example.test", 100));
        // A rule for another address never matches.
        rule.AccountId = "other@example.test";
        Assert.False(rule.Matches(m, "me@example.test", 100));
    }

    [Fact]
    public void SizeIsInKilobytes()
    {
        var m = TestData.Message("a@example.test", "x");
        var rule = new MailRule { LargerThanKB = 50 };
        // 50 KB is 51,200 bytes, and the size must be strictly larger than that.
        Assert.False(rule.Matches(m, "", 51200));
        Assert.True(rule.Matches(m, "", 51201));
    }

    [Fact]
    public void QueryIsNullWithoutConditionsAndAllForEveryMessage()
    {
        Assert.Null(new MailRule().Query());
        Assert.Same(SearchQuery.All, new MailRule { AllMessages = true }.Query());
        // With a subject condition present, the query is a text search and not All, even though
        // AllMessages is also set.
        Assert.NotNull(new MailRule { AllMessages = true, SubjectContains = "x" }.Query() as TextSearchQuery);
    }

    [Fact]
    public void DoctorFindsRulesAndBlocksThatTakeEverything()
    {
        var s = new Settings { Addresses = { "me@example.test" } };
        s.Rules.Add(new MailRule { Name = "All", AllMessages = true, MoveTo = "imap:me@example.test:Old" });
        s.Rules.Add(new MailRule { Name = "Gmail", FromContains = "gmail.com", MoveTo = "imap:me@example.test:G" });
        s.Rules.Add(new MailRule { Name = "Narrow", FromContains = "gmail.com", SubjectContains = "invoice", Delete = true });
        s.BlockedSenders.AddRange(["@gmail.com", "example.test", "spam@somewhere.test"]);
        var found = RuleDoctor.Find(s);
        // Four findings are expected. The checks name the rules "All" and "Gmail" and a block that
        // covers the user's own domain, which is example.test here.
        Assert.Equal(4, found.Count);
        Assert.Contains(found, p => p.Text.Contains("\"All\""));
        Assert.Contains(found, p => p.Text.Contains("\"Gmail\""));
        Assert.Contains(found, p => p.Text.Contains("your own domain"));
        // The fix turns the rule off and keeps it.
        found[0].Fix();
        Assert.False(s.Rules[0].Enabled);
    }

    [Fact]
    public void RulesOnLocalMailMoveCopyAndStop()
    {
        var store = LocalStore.Instance;
        var a = store.Append("Inbox", TestData.Message("friend@example.test", "rules move " + Guid.NewGuid()), 0);
        var b = store.Append("Inbox", TestData.Message("other@example.test", "rules stay " + Guid.NewGuid()), 0);
        var rules = new List<MailRule>
        {
            new() { FromContains = "friend@", MoveTo = "local:Friends", MarkRead = true },
            new() { AllMessages = true, CopyTo = "local:Everything", StopProcessing = true },
            new() { AllMessages = true, Delete = true },
        };
        // Message a matches the first rule, so it is moved to Friends and marked read, and no
        // later rule touches it. Message b is copied by the second rule, whose StopProcessing
        // keeps the delete rule from running, so b stays in Inbox.
        var result = RuleRunner.RunLocal([a, b], rules, "Local Folders");
        Assert.Equal((1, 1, 0), (result.Moved, result.Copied, result.Deleted));
        var moved = Assert.Single(store.List("Friends", 10).Page);
        Assert.True(moved.Seen);
        Assert.Contains(store.List("Inbox", 100).Page, l => l.Uid == b);
    }
}
