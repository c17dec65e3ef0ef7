using NAudio.Wave;

namespace EmailDesk.Tests;

public class VoiceRecorderTests
{
    static void Pump(Func<bool> until)
    {
        var end = DateTime.Now.AddSeconds(10);
        while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void RecordsFromTheMicrophoneInTheSettingsAndGivesTheWav()
    {
        // ALSA's null device, there on every machine, gives silence as a microphone would give sound.
        var settings = new Settings { VoiceMicrophone = "null", VoiceStereo = true };
        using var dlg = new VoiceRecorderDialog(settings);
        dlg.Show();
        var buttons = dlg.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).OfType<Button>().ToList();
        var record = buttons.Single(b => b.Text == "&Record");
        record.PerformClick();
        var started = DateTime.Now;
        Pump(() => DateTime.Now - started > TimeSpan.FromSeconds(1));
        Assert.Equal("&Stop", record.Text);
        record.PerformClick();
        Pump(() => dlg.FilePath != null);
        using (var wav = new WaveFileReader(dlg.FilePath))
        {
            Assert.Equal((16000, 2), (wav.WaveFormat.SampleRate, wav.WaveFormat.Channels));
            Assert.InRange(wav.TotalTime.TotalSeconds, 0.8, 2);
        }
        buttons.Single(b => b.Text == "&Attach").PerformClick();
        Pump(() => dlg.DialogResult == DialogResult.OK);
        dlg.Close();
        Assert.True(File.Exists(dlg.FilePath));
    }
}
