using System.Media;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EmailDesk;

/// <summary>
/// The program's sounds: the chosen pack's file for an event, else the Email Desk one (Sounds\&lt;event&gt;.wav
/// beside the program), at the volume set in Options. Each plays on a thread of its own, so the window never
/// waits for it, and a sound that can't play (no sound card) is only logged, once.
/// </summary>
public static class Sounds
{
    static bool _on = true;
    static int _volume = 100;
    static string _pack = "";
    static int _failed;
    static Thread? _last;
    static DateTime _lastStarted;

    public static bool On { set => _on = value; }
    /// <summary>0 to 100.</summary>
    public static int Volume { set => _volume = Math.Clamp(value, 0, 100); }
    /// <summary>"" = the Email Desk sounds.</summary>
    public static string Pack { set => _pack = value ?? ""; }

    public static void Play(Sound sound)
    {
        if (_on) PlayFrom(_pack, sound);
    }

    /// <summary>One event's sound from the given pack. Plays even with sounds off: the Sounds dialog
    /// calls it when the user asks to hear one.</summary>
    public static void PlayFrom(string pack, Sound sound)
    {
        int volume = _volume;
        if (volume == 0) return;
        try
        {
            // Looked up here on the window's thread: SoundPacks' cache isn't made for several threads.
            var file = (pack.Length > 0 ? SoundPacks.FileFor(pack, sound) : null)
                ?? Path.Combine(AppContext.BaseDirectory, "Sounds", sound + ".wav");
            // A sound still playing after 10 seconds means the sound device doesn't answer (Mono's
            // player waits for ever on an ALSA device it can't open): no more threads are given to it.
            if (_last is { IsAlive: true } && DateTime.Now - _lastStarted > TimeSpan.FromSeconds(10))
            {
                Failed(new IOException("The sound device doesn't answer."));
                return;
            }
            _last = new Thread(() =>
            {
                try
                {
                    using var wav = volume == 100 ? new MemoryStream(File.ReadAllBytes(file)) : Scaled(file, volume / 100f);
                    using var player = new SoundPlayer(wav);
                    player.PlaySync();
                }
                catch (Exception ex) { Failed(ex); }
            }) { IsBackground = true };
            _lastStarted = DateTime.Now;
            _last.Start();
        }
        catch (Exception ex) { Failed(ex); }
    }

    /// <summary>The file as 16-bit WAV with every sample scaled, which SoundPlayer (no volume of its own)
    /// then plays.</summary>
    static MemoryStream Scaled(string file, float volume)
    {
        using var reader = new WaveFileReader(file);
        var ms = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(ms, new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = volume }.ToWaveProvider16());
        ms.Position = 0;
        return ms;
    }

    static void Failed(Exception ex)
    {
        if (Interlocked.Exchange(ref _failed, 1) == 0) Log.Error(ex, "Sounds");
    }
}
