namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public static class Sounds
{
    public static bool On { set => throw new NotImplementedException(); }
    public static int Volume { set => throw new NotImplementedException(); }
    public static string Pack { set => throw new NotImplementedException(); }
    public static void Play(Sound sound) => throw new NotImplementedException();
    public static void PlayFrom(string pack, Sound sound) => throw new NotImplementedException();
}
