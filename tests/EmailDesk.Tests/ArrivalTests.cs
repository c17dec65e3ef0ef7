using System.Reflection;
using MailKit.Net.Pop3;
using MimeKit;

namespace EmailDesk.Tests;

using static TestData;

/// <summary>New mail arriving, against the local mail host. Only friend@ (checked and watched) and
/// outside@ (POP3) are used, never me@, whose mail other work relies on; every message has a
/// subject of its own, and other mail may come and go meanwhile.</summary>
public class ArrivalTests
{
    const string Friend = "friend@example.test", Outside = "outside@example.test";

    static string Unique(string word) => word + " " + Guid.NewGuid().ToString("N")[..8];

    static Task Send(string to, string subject, string from = Outside) =>
        new MailService(Account(Outside)).SendAsync(TestData.Message(from, subject, to: to), default, false);

    static async Task<List<string>> UnreadAtFriend() =>
        (await new MailService(Account(Friend)).UnreadInboxAsync()).Select(l => l.Subject).ToList();

    /// <summary>The main window checking friend@ alone.</summary>
    static MainForm Main(Action<Settings> set) => MainWindow(Friend, set);

    static async Task<string> Check(MainForm form, bool announce = true)
    {
        await (Task)Private(form, "CheckNewMailAsync", announce, true)!;
        return ((Label)Private(form, "_status")!).Text;
    }

    [Fact]
    public async Task NewMailIsSaidButNotWhatWasThereAtTheFirstLook()
    {
        using var form = Main(_ => { });
        string before = Unique("ArrivalBefore"), after = Unique("ArrivalAfter");
        await Send(Friend, before);
        await Until(async () => (await UnreadAtFriend()).Contains(before));
        // The first check after start only learns what is there.
        Assert.DoesNotContain(before, await Check(form));
        await Send(Friend, after);
        string said = "";
        await Until(async () => (said = await Check(form)).Contains(after));
        Assert.StartsWith("New mail", said);
        Assert.DoesNotContain(before, said);
    }

    [Fact]
    public async Task WatcherCallsBackWhenMailArrives()
    {
        var arrived = new TaskCompletionSource<bool>();
        using var watcher = new InboxWatcher(Account(Friend), () => arrived.TrySetResult(true));
        watcher.Start();
        // Time for it to be connected and idling before the mail arrives.
        await Task.Delay(3000);
        await Send(Friend, Unique("ArrivalPush"));
        Assert.Same(arrived.Task, await Task.WhenAny(arrived.Task, Task.Delay(20000)));
    }

    [Fact]
    public async Task RulesBlockedSendersIgnoredAndWatchedConversationsMeetNewMail()
    {
        string moved = Unique("ArrivalMoved"), forwarded = Unique("ArrivalForwarded"), ignored = Unique("ArrivalIgnored"),
            plain = Unique("ArrivalPlain"), watched = Unique("ArrivalWatched"), blocked = Unique("ArrivalBlocked");
        string blocker = "blocked-" + Guid.NewGuid().ToString("N")[..8] + "@spam.example.test";
        using var form = Main(s =>
        {
            s.Rules.Add(new MailRule { SubjectContains = moved, MoveTo = RuleRunner.Code(Friend, "Trash") });
            s.Rules.Add(new MailRule { SubjectContains = forwarded, ForwardTo = Outside });
            s.IgnoredConversations.Add(MessageText.ConversationKey(ignored));
            s.WatchedConversations.Add(MessageText.ConversationKey(watched));
            s.BlockedSenders.Add(blocker);
        });
        await Check(form, announce: false);
        foreach (var subject in new[] { moved, forwarded, ignored, plain, watched })
            await Send(Friend, subject);
        await Send(Friend, blocked, blocker);
        await Until(async () => (await UnreadAtFriend()) is var u && u.Contains(watched) && u.Contains(blocked));
        string said = await Check(form);
        Assert.DoesNotContain(moved, said);
        Assert.DoesNotContain(ignored, said);
        Assert.DoesNotContain(blocked, said);
        Assert.Contains(forwarded, said);
        // The watched conversation comes first though its message came last.
        Assert.True(said.IndexOf(watched) >= 0 && said.IndexOf(watched) < said.IndexOf(plain), said);
        var unread = await UnreadAtFriend();
        Assert.DoesNotContain(moved, unread);
        Assert.DoesNotContain(ignored, unread);
        Assert.DoesNotContain(blocked, unread);
        await Until(async () => (await new MailService(Account(Outside)).UnreadInboxAsync()).Any(l => l.Subject == "Fw: " + forwarded));
    }

    /// <summary>What outside@'s POP3 mailbox holds, by UIDL.</summary>
    static async Task<Dictionary<string, string>> OnServer()
    {
        using var pop = new Pop3Client();
        await pop.ConnectAsync("mail.example.test", 995, true);
        await pop.AuthenticateAsync(Outside, "secret");
        var uids = await pop.GetMessageUidsAsync();
        var held = new Dictionary<string, string>();
        for (int i = 0; i < uids.Count; i++)
            held[uids[i]] = (await pop.GetMessageHeadersAsync(i))[HeaderId.Subject] ?? "";
        await pop.DisconnectAsync(true);
        return held;
    }

    [Fact]
    public async Task Pop3LeavesOnTheServerRemovesAfterDaysOrTakesAtOnce()
    {
        var a = Account(Outside);
        a.Pop3 = true;
        a.ImapPort = 995;
        var s = new Settings();
        // What is there already counts as downloaded, so nothing of others' is taken below.
        await LocalStore.Instance.DownloadPop3Async(a, s);
        string kept = Unique("ArrivalKept"), taken = Unique("ArrivalTaken");
        await Send(Outside, kept, Friend);
        await Until(async () => (await OnServer()).ContainsValue(kept));
        await LocalStore.Instance.DownloadPop3Async(a, s);
        Assert.Contains(LocalStore.Instance.List(LocalStore.Inbox, int.MaxValue).Page, l => l.Subject == kept);
        var uid = (await OnServer()).Single(p => p.Value == kept).Key;

        // Downloaded more than a day ago: it goes with the next download, and only it.
        a.RemoveAfterDays = 1;
        a.PopDownloaded[uid] = DateTime.Now.AddDays(-2);
        await LocalStore.Instance.DownloadPop3Async(a, s);
        Assert.DoesNotContain(uid, (await OnServer()).Keys);

        a.LeaveOnServer = false;
        await Send(Outside, taken, Friend);
        await Until(async () => (await OnServer()).ContainsValue(taken));
        await LocalStore.Instance.DownloadPop3Async(a, s);
        Assert.DoesNotContain(taken, (await OnServer()).Values);
        Assert.Contains(LocalStore.Instance.List(LocalStore.Inbox, int.MaxValue).Page, l => l.Subject == taken);
    }

    [Theory]
    [InlineData(Friend, false)]
    [InlineData(Outside, true)]
    public async Task RulesWatchIgnoreAndDeleteFromTheServer(string address, bool pop3)
    {
        string watched = Unique("RuleWatched"), ignored = Unique("RuleIgnored"), gone = Unique("RuleGone");
        using var form = MainWindow(address, s =>
        {
            (s.Account(address)!.Pop3, s.Account(address)!.ImapPort) = (pop3, pop3 ? 995 : 993);
            s.Rules.Add(new MailRule { SubjectContains = watched, Watch = true });
            s.Rules.Add(new MailRule { SubjectContains = ignored, Ignore = true });
            s.Rules.Add(new MailRule { SubjectContains = gone, DeleteFromServer = true });
        });
        await Check(form, announce: false);
        foreach (var subject in new[] { ignored, gone, watched })
            await Send(address, subject);
        await Until(async () => new[] { ignored, gone, watched }.All((pop3 ? (await OnServer()).Values.ToList() : await UnreadAtFriend()).Contains));
        string said = await Check(form);
        Assert.Matches("Watched conversation\\. From [^:]*: " + watched, said);
        Assert.DoesNotContain(ignored, said);
        var unread = (await form.ServiceFor(address).UnreadInboxAsync()).Select(l => l.Subject).ToList();
        Assert.Contains(watched, unread);
        Assert.DoesNotContain(ignored, unread);
        // POP3 mail goes from the server at the next download; IMAP mail at once, and not to Trash.
        await Check(form);
        if (pop3) Assert.DoesNotContain(gone, (await OnServer()).Values);
        else Assert.Empty(await new MailService(Account(Friend)).SearchAsync(gone, ["INBOX", "Trash"]));
    }

    [Fact]
    public async Task RuleForAPop3AddressForwardsItsMail()
    {
        string subject = Unique("RulePopForward");
        using var form = MainWindow(Outside, s =>
        {
            (s.Account(Outside)!.Pop3, s.Account(Outside)!.ImapPort) = (true, 995);
            s.Rules.Add(new MailRule { AccountId = Outside, SubjectContains = subject, ForwardTo = Friend });
        });
        await Check(form, announce: false);
        await Send(Outside, subject, Friend);
        await Until(async () => (await OnServer()).ContainsValue(subject));
        await Check(form);
        using var friend = new MailService(Account(Friend));
        await Until(async () => (await friend.UnreadInboxAsync()).Any(l => l.Subject == "Fw: " + subject));
    }

    [Fact]
    public void HotKeyMessageBringsTheWindowBack()
    {
        // Mono has no RegisterHotKey, so the message Windows would send is sent here. (Hiding
        // again needs the window in front, which Mono only knows of under a window manager.)
        using var form = new Unstarted();
        void Press(int id) => typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(form, [System.Windows.Forms.Message.Create(form.Handle, 0x0312, (IntPtr)id, IntPtr.Zero)]);
        Press(HideKey.Id - 1);
        Assert.False(form.Visible);
        Press(HideKey.Id);
        Assert.True(form.Visible);
    }

    /// <summary>The main window without its startup (no address to add, no mail to fetch).</summary>
    sealed class Unstarted : MainForm { protected override void OnShown(EventArgs e) { } }

    [Fact]
    public void StartWithWindowsAddsAndRemovesTheRunEntry()
    {
        // The registry is the user's own (Mono keeps it under ~/.mono), so it is left as found.
        bool was = StartWithWindows.IsOn;
        try
        {
            StartWithWindows.Set(true);
            Assert.True(StartWithWindows.IsOn);
            StartWithWindows.Set(false);
            Assert.False(StartWithWindows.IsOn);
        }
        finally { StartWithWindows.Set(was); }
    }
}
