namespace EmailDesk;

/// <summary>What the Windows Forms SDK generates on newer .NET, written out for .NET Framework.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
