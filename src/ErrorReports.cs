namespace EmailDesk;

// Placeholder until the issue 'Reports and updates: Report a Problem, Suggest a Feature, automatic error reports, Check for Updates' is done
public static class ErrorReports
{
    /// <summary>Options, Send error reports.</summary>
    public static bool Automatic { get; set; }
    public static void Automatically(Exception ex, string where) => throw new NotImplementedException();
    public static Task SendAsync(string kind, string text, string from) => throw new NotImplementedException();
}
