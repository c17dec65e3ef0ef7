// Stands in for NAudio.WinMM's WaveInEvent (Windows' winmm.dll recording, which Mono lacks): the
// same members the voice recorder calls, recording from ALSA through Debian's arecord.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    readonly SynchronizationContext? _context = SynchronizationContext.Current;
    Process? _arecord;
    volatile bool _stopping;

    /// <summary>Which of the devices DeviceCount counts; below 0 is ALSA's default one.</summary>
    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    /// <summary>Raised on the recording thread, as the real one does.</summary>
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    /// <summary>Raised where the recorder was made (the window's thread), as the real one does.</summary>
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public static int DeviceCount => Devices().Count;
    public static WaveInCapabilities GetCapabilities(int devNumber) => new(Devices()[devNumber]);

    /// <summary>ALSA's devices by name, as "arecord -L" lists them (each name starts a line; its description is indented below).</summary>
    static List<string> Devices()
    {
        using var p = Process.Start(new ProcessStartInfo("arecord", "-L") { RedirectStandardOutput = true, UseShellExecute = false })!;
        var names = p.StandardOutput.ReadToEnd().Split('\n').Where(l => l.Length > 0 && !char.IsWhiteSpace(l[0])).ToList();
        p.WaitForExit();
        return names;
    }

    public void StartRecording()
    {
        var f = WaveFormat;
        var device = DeviceNumber < 0 ? "default" : Devices()[DeviceNumber];
        _stopping = false;
        _arecord = Process.Start(new ProcessStartInfo("arecord", $"-q -D \"{device}\" -t raw -f S{f.BitsPerSample}_LE -r {f.SampleRate} -c {f.Channels}")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        var p = _arecord;
        new Thread(() => Capture(p, f)) { IsBackground = true }.Start();
    }

    public void StopRecording()
    {
        _stopping = true;
        try { _arecord?.Kill(); } catch (InvalidOperationException) { }
    }

    void Capture(Process p, WaveFormat f)
    {
        Exception? error = null;
        try
        {
            var stream = p.StandardOutput.BaseStream;
            var buffer = new byte[f.AverageBytesPerSecond / 10];
            var clock = Stopwatch.StartNew();
            long total = 0;
            int n;
            // Once stopped, what a clockless device has run ahead into the pipe is left unread.
            while (!_stopping && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, n));
                // A device with no clock of its own (ALSA's null device, or one reading a file) gives
                // samples as fast as they are read: keep to the sample rate, as a microphone does.
                total += n;
                long ahead = total * 1000 / f.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
            p.WaitForExit();
            if (!_stopping && p.ExitCode != 0)
                error = new InvalidOperationException("The microphone can't be used: " + p.StandardError.ReadToEnd().Trim());
        }
        catch (Exception ex) { error = ex; }
        finally { p.Dispose(); }
        void Stopped(object? _) => RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        if (_context == null) Stopped(null); else _context.Post(Stopped, null);
    }

    public void Dispose() => StopRecording();
}

public readonly struct WaveInCapabilities
{
    internal WaveInCapabilities(string name) => ProductName = name;
    public string ProductName { get; }
}
