namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public static class ScreenReader
{
    public static void Speak(Control owner, string text, bool interrupt = false) => throw new NotImplementedException();
    public static bool Running => throw new NotImplementedException();
    public static bool AppInFront() => throw new NotImplementedException();
    public static int BackgroundSpeech { set => throw new NotImplementedException(); }
    public static string VoiceName { set => throw new NotImplementedException(); }
    public static int VoiceRate { set => throw new NotImplementedException(); }
    public static int VoiceVolume { set => throw new NotImplementedException(); }
    public static IEnumerable<string> WindowsVoices() => throw new NotImplementedException();
    public static void SpeakWithWindowsVoice(string text, bool interrupt) => throw new NotImplementedException();
}
