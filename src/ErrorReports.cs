namespace EmailDesk;

// Placeholder until the issue 'Reports and updates: Report a Problem, Suggest a Feature, automatic error reports, Check for Updates' is done
public static class ErrorReports
{
    public static bool Automatic { set => throw new NotImplementedException(); }
    public static void Automatically(Exception ex, string where) => throw new NotImplementedException();
    public static Task SendAsync(string kind, string text, string from) => throw new NotImplementedException();
}
