using System.Collections.Concurrent;
using NAudio.Wave;

namespace EmailDesk.Tests;

public class VoiceRecorderTests
{
    /// <summary>What the recorder posts back runs on the test's thread while it waits, as on the program's window thread
    /// (Mono's Windows Forms context belongs to whichever thread first made one, not always this test's).</summary>
    class Posted : SynchronizationContext
    {
        public readonly ConcurrentQueue<Action> Queue = new();
        public override void Post(SendOrPostCallback d, object? state) => Queue.Enqueue(() => d(state));
    }

    static void Pump(Posted posted, Func<bool> until)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!until() && DateTime.Now < end)
        {
            Application.DoEvents();
            while (posted.Queue.TryDequeue(out var run)) run();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void RecordsFromTheMicrophoneInTheSettingsAndGivesTheWav()
    {
        // ALSA's null device, there on every machine, gives silence as a microphone would give sound.
        var settings = new Settings { VoiceMicrophone = "null", VoiceStereo = true };
        using var dlg = new VoiceRecorderDialog(settings);
        dlg.Show();
        // Set after the window is made, which puts in Windows Forms' own.
        var posted = new Posted();
        SynchronizationContext.SetSynchronizationContext(posted);
        var buttons = dlg.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<Button>().ToList();
        var record = buttons.Single(b => b.Text == "&Record");
        record.PerformClick();
        var started = DateTime.Now;
        Pump(posted, () => DateTime.Now - started > TimeSpan.FromSeconds(1));
        Assert.Equal("&Stop", record.Text);
        record.PerformClick();
        Pump(posted, () => dlg.FilePath != null);
        using (var wav = new WaveFileReader(dlg.FilePath))
        {
            Assert.Equal((16000, 2), (wav.WaveFormat.SampleRate, wav.WaveFormat.Channels));
            Assert.InRange(wav.TotalTime.TotalSeconds, 0.8, 2);
        }
        buttons.Single(b => b.Text == "&Attach").PerformClick();
        Pump(posted, () => dlg.DialogResult == DialogResult.OK);
        dlg.Close();
        Assert.True(File.Exists(dlg.FilePath));
    }
}
