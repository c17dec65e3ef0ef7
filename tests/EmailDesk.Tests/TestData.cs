using System.Reflection;
using System.Runtime.CompilerServices;
using MimeKit;

namespace EmailDesk.Tests;

/// <summary>Every test works in a data folder of its own run, never the user's: the program's
/// data folder and the older program's settings both follow XDG_CONFIG_HOME under Mono.</summary>
internal static class TestData
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "EmailDesk.Tests-" + Guid.NewGuid().ToString("N")[..8]);

    [ModuleInitializer]
    internal static void UseTemporaryHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);

    /// <summary>An account on the local mail host (../shared/mailhost) with its password saved, as Add an Address leaves it.</summary>
    public static MailAccount Account(string address)
    {
        CredentialStore.Save(MailService.CredentialName(address), address, "secret");
        return MailAccount.Guess(address);
    }

    /// <summary>Asks again for up to 30 seconds, for mail the mail host is still delivering.</summary>
    public static async Task Until(Func<Task<bool>> done)
    {
        for (var end = DateTime.Now.AddSeconds(30); !await done(); await Task.Delay(300))
            Assert.True(DateTime.Now < end, "timed out");
    }

    /// <summary>A private field's value, or what a private method returns.</summary>
    public static object? Private(object o, string name, params object?[] args)
    {
        const BindingFlags any = BindingFlags.NonPublic | BindingFlags.Instance;
        return args.Length == 0 && o.GetType().GetField(name, any) is { } f
            ? f.GetValue(o) : o.GetType().GetMethod(name, any)!.Invoke(o, args);
    }

    /// <summary>The main window, never shown, with the given address alone; its continuations run on
    /// the thread pool, as there is no message loop here.</summary>
    public static MainForm MainWindow(string address, Action<Settings> set)
    {
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var form = new MainForm();
        var s = (Settings)Private(form, "_settings")!;
        s.Addresses.Clear();
        s.Addresses.Add(address);
        s.Accounts.Add(Account(address));
        set(s);
        return form;
    }

    public static MimeMessage Message(string from, string subject, string body = "Hello", string to = "me@example.test")
    {
        var m = new MimeMessage();
        m.From.Add(MailboxAddress.Parse(from));
        m.To.Add(MailboxAddress.Parse(to));
        m.Subject = subject;
        m.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
        m.Body = new TextPart("plain") { Text = body };
        return m;
    }
}
