// Stands in for the Windows speech engine (System.Speech's SpeechSynthesizer), which Mono lacks.
// Only the members EmailDesk's ScreenReader uses. It speaks through Debian's espeak-ng, one
// process per prompt, in order, and appends each prompt to the file named by SPEECH_LOG when
// that is set, so a run can be read back.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    readonly object _gate = new();
    readonly Queue<(string Text, string Voice, int Rate, int Volume)> _queue = new();
    Process? _speaking;
    bool _disposed;
    string _voice = "";

    /// <summary>-10 (slow) to 10 (fast), as on Windows.</summary>
    public int Rate { get; set; }
    /// <summary>0 to 100, as on Windows.</summary>
    public int Volume { get; set; } = 100;

    public SpeechSynthesizer() => new Thread(Run) { IsBackground = true, Name = "espeak-ng" }.Start();

    /// <summary>The voices espeak-ng has, named as it lists them with spaces for its underscores,
    /// which is also how its -v option takes them. MBROLA voices are left out: they need the separate
    /// MBROLA program.</summary>
    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
    {
        var list = Process.Start(new ProcessStartInfo("espeak-ng", "--voices")
        { UseShellExecute = false, RedirectStandardOutput = true })!;
        string[] lines = list.StandardOutput.ReadToEnd().Split('\n');
        list.WaitForExit();
        // Columns: Pty Language Age/Gender VoiceName File Other Languages; the first line is the heading.
        return lines.Skip(1).Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(c => c.Length >= 5 && !c[4].StartsWith("mb/"))
            .Select(c => new InstalledVoice(c[3].Replace('_', ' '))).ToList().AsReadOnly();
    }

    public void SelectVoice(string name)
    {
        if (!GetInstalledVoices().Any(v => v.VoiceInfo.Name == name))
            throw new ArgumentException("No voice named " + name + " is installed.", nameof(name));
        _voice = name;
    }

    public Prompt SpeakAsync(string textToSpeak)
    {
        string? log = Environment.GetEnvironmentVariable("SPEECH_LOG");
        lock (_gate)
        {
            if (!string.IsNullOrEmpty(log)) File.AppendAllText(log, textToSpeak + "\n");
            _queue.Enqueue((textToSpeak, _voice, Rate, Volume));
            Monitor.PulseAll(_gate);
        }
        return new Prompt();
    }

    /// <summary>Drops what is waiting and stops what is being said.</summary>
    public void SpeakAsyncCancelAll()
    {
        lock (_gate)
        {
            _queue.Clear();
            Stop();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _queue.Clear();
            Stop();
            Monitor.PulseAll(_gate);
        }
    }

    void Stop()
    {
        try { _speaking?.Kill(); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }   // it ended meanwhile
    }

    // Says each prompt in turn, waiting for espeak-ng to finish one before starting the next.
    void Run()
    {
        while (true)
        {
            Process speaking;
            string text;
            lock (_gate)
            {
                while (_queue.Count == 0 && !_disposed) Monitor.Wait(_gate);
                if (_disposed) return;
                var p = _queue.Dequeue();
                text = p.Text;
                // Windows' rate makes speech 3 times as fast at 10 and a third as fast at -10;
                // espeak-ng speaks 175 words a minute by default and takes 80 to 450. Its amplitude
                // 100 is its normal volume, as 100 is on Windows.
                int wpm = Math.Max(80, Math.Min(450, (int)(175 * Math.Pow(3, p.Rate / 10.0))));
                var start = new ProcessStartInfo("espeak-ng",
                    (p.Voice == "" ? "" : "-v \"" + p.Voice + "\" ") + "-s " + wpm + " -a " + Math.Max(0, Math.Min(100, p.Volume)))
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                try { _speaking = speaking = Process.Start(start)!; }
                catch (Exception) { continue; }   // espeak-ng missing: the log still has the line
            }
            try
            {
                speaking.StandardInput.Write(text);
                speaking.StandardInput.Close();
            }
            catch (IOException) { }   // stopped before it read the text
            speaking.WaitForExit();
            lock (_gate) _speaking = null;
            speaking.Dispose();
        }
    }
}

/// <summary>What SpeakAsync returns; the program does not look into it.</summary>
public class Prompt
{
    internal Prompt() { }
}

public class InstalledVoice
{
    internal InstalledVoice(string name) => VoiceInfo = new VoiceInfo(name);
    public VoiceInfo VoiceInfo { get; }
    /// <summary>Every voice espeak-ng lists can be used.</summary>
    public bool Enabled => true;
}

public class VoiceInfo
{
    internal VoiceInfo(string name) => Name = name;
    public string Name { get; }
}
