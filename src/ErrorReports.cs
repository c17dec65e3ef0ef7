using System.Net.Http.Json;
using System.Text;

namespace EmailDesk;

/// <summary>Reports to the maker's website: the problems and suggestions the user writes, and, when
/// Options allows it, the crashes Program catches.</summary>
public static class ErrorReports
{
    /// <summary>Options, Send error reports.</summary>
    public static bool Automatic { get; set; }

    /// <summary>On the maker's website, like the update manifest; tests point it at a listener of their own.</summary>
    internal static string Address = "https://nordatia.net/emaildesk/report";

    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("EmailDesk/" + Updater.CurrentDisplay);
        return c;
    }

    /// <summary>Sends a crash on its own when Options allows it. Only the kind of error and where in
    /// Email Desk it happened go: not its message, which can quote a server or an address, and
    /// nothing from the mail.</summary>
    public static void Automatically(Exception ex, string where)
    {
        if (!Automatic) return;
        var text = new StringBuilder("Crash (" + where + ")");
        for (Exception? e = ex; e is not null; e = e.InnerException)
            text.Append('\n').Append(e.GetType().FullName).Append('\n').Append(e.StackTrace);
        try
        {
            // Waited for, a few seconds at most, because after a crash on a background thread the
            // program ends as soon as this returns; sent from the thread pool, so a wait on the UI
            // thread doesn't hold up the send itself.
            if (!Task.Run(() => SendAsync("error", text.ToString(), "")).Wait(TimeSpan.FromSeconds(10)))
                Log.Info("The error report was still being sent after 10 seconds.");
        }
        catch (Exception e) { Log.Error(e.GetBaseException(), nameof(Automatically)); }
    }

    /// <summary>Posts a report: its kind ("problem", "suggestion" or "error"), its text, and the address
    /// to answer to (empty for none). Throws when the website doesn't take it.</summary>
    public static async Task SendAsync(string kind, string text, string from)
    {
        var report = new Dictionary<string, string>
        {
            ["kind"] = kind, ["from"] = from, ["version"] = Updater.CurrentDisplay,
            ["system"] = Environment.OSVersion.ToString(), ["text"] = text,
        };
        using var resp = await Http.PostAsJsonAsync(Address, report);
        resp.EnsureSuccessStatusCode();
    }
}
