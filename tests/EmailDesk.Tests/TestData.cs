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

    /// <summary>Asks again for up to 20 seconds, for mail the mail host is still delivering.</summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> ask, Func<T, bool> done)
    {
        var until = DateTime.Now.AddSeconds(20);
        T answer;
        while (!done(answer = await ask()) && DateTime.Now < until) await Task.Delay(300);
        return answer;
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
