/*
 * Records from a chosen microphone into a WAV file in its own temporary folder, then lets the user
 * play it back and attach it. Start saves the chosen microphone and options, opens the file writer
 * and starts the recorder. The Record button toggles between starting and stopping. Stopping, or
 * failing, always ends in Stopped, which releases the writer and recorder and, on success, enables
 * Listen and Attach. Closing mid-recording is deferred until Stopped has finished the file.
 */
using System.Media;
using NAudio.Wave;

namespace EmailDesk;

/// <summary>Records a voice message from a microphone, to listen to and then attach as a WAV file.</summary>
public class VoiceRecorderDialog : FieldDialog
{
    readonly Settings _settings;
    readonly ComboBox _microphone;
    readonly CheckBox _stereo, _raw;
    readonly Button _record, _listen, _attach;
    /// <summary>A folder of its own, so the attachment can keep a plain name.</summary>
    readonly string _path = Path.Combine(Path.GetTempPath(), "EmailDesk-voice", Guid.NewGuid().ToString("N"), "Voice message.wav");
    /// <summary>
    /// Non-null exactly while a recording is running; the Record button and the closing handler use
    /// this as the recording state.
    /// </summary>
    WaveInEvent? _recorder;
    WaveFileWriter? _writer;
    SoundPlayer? _player;
    /// <summary>
    /// Set when the window is asked to close mid-recording, so that Stopped finishes the close.
    /// </summary>
    bool _recorded, _closing;

    /// <summary>The recording, once there is one.</summary>
    public string? FilePath => _recorded ? _path : null;

    public VoiceRecorderDialog(Settings settings)
        : base("Voice Message - Email Desk")
    {
        _settings = settings;
        _microphone = AddField("&Microphone:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        // Device indexes follow list order, so SelectedIndex later serves as DeviceNumber.
        for (int i = 0; i < WaveInEvent.DeviceCount; i++) _microphone.Items.Add(WaveInEvent.GetCapabilities(i).ProductName);
        // The one used last time, while it's still there; otherwise the first.
        if (_microphone.Items.Count > 0) _microphone.SelectedIndex = Math.Max(0, _microphone.Items.IndexOf(settings.VoiceMicrophone));
        _stereo = AddRow(new CheckBox { Text = "Record in s&tereo", Checked = settings.VoiceStereo });
        _raw = AddRow(new CheckBox { Text = "Record ra&w: all the quality the microphone gives, a larger file", Checked = settings.VoiceRaw });
        _record = AddRow(new Button { Text = "&Record", Enabled = _microphone.Items.Count > 0 });
        _listen = AddRow(new Button { Text = "&Listen", Enabled = false });
        _attach = AddButtons("&Attach");
        _attach.Enabled = false;
        Speak = _microphone.Items.Count == 0 ? "No microphone was found." : "Record starts recording, and stops it.";

        _record.Click += (_, _) => { if (_recorder == null) Start(); else _recorder.StopRecording(); };
        _listen.Click += (_, _) =>
        {
            // Each Listen reloads the file, so it plays the latest recording.
            _player?.Dispose();
            _player = new SoundPlayer(_path);
            _player.Play();
        };
        FormClosing += (_, e) =>
        {
            // A recording still going is stopped first; the window closes once its file is whole.
            if (_recorder != null) { e.Cancel = true; _closing = true; _recorder.StopRecording(); return; }
            _player?.Dispose();
            // Any close other than OK, such as Cancel, discards the recording.
            if (DialogResult != DialogResult.OK) File.Delete(_path);
        };
    }

    void Start()
    {
        _settings.VoiceMicrophone = (string)_microphone.SelectedItem!;
        _settings.VoiceStereo = _stereo.Checked;
        _settings.VoiceRaw = _raw.Checked;
        _settings.Save();
        // Playback is stopped before the writer overwrites the file it reads.
        _player?.Stop();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Voice quality (16 kHz) keeps a message small enough to mail; raw keeps the 44.1 kHz the microphone gives.
        var format = new WaveFormat(_raw.Checked ? 44100 : 16000, 16, _stereo.Checked ? 2 : 1);
        // The handler writes through this local, not the field, which Stopped sets to null.
        var writer = _writer = new WaveFileWriter(_path, format);
        _recorder = new WaveInEvent { DeviceNumber = _microphone.SelectedIndex, WaveFormat = format };
        _recorder.DataAvailable += (_, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
        _recorder.RecordingStopped += (_, e) => Stopped(e.Exception);
        // Keeps FilePath null while a new recording overwrites the file.
        _recorded = false;
        _listen.Enabled = _attach.Enabled = false;
        try { _recorder.StartRecording(); }
        catch (Exception ex) { Stopped(ex); return; }
        _record.Text = "&Stop";
        ScreenReader.Speak(this, "Recording.");
    }

    void Stopped(Exception? error)
    {
        // Read before Dispose, which finishes the file.
        var length = _writer!.TotalTime;
        _writer.Dispose();
        _recorder!.Dispose();
        _writer = null;
        _recorder = null;
        _record.Text = "&Record";
        // Close raises FormClosing again, now with _recorder null, so the window really closes.
        if (_closing) { Close(); return; }
        if (error != null)
        {
            Log.Error(error, nameof(VoiceRecorderDialog));
            Fail(_record, "The recording stopped: " + error.Message);
            return;
        }
        _recorded = true;
        _listen.Enabled = _attach.Enabled = true;
        // Math.Round rounds halves to even, so 2.5 s is said as 2; 0.4 s rounds to 0 and is said
        // as 1.
        ScreenReader.Speak(this, $"Recorded {Math.Max(1, (int)Math.Round(length.TotalSeconds))} seconds. Listen plays it back; Attach puts it on the message.");
    }
}
