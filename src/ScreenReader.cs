using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Windows.Forms.Automation;

namespace EmailDesk;

/// <summary>
/// Says things: through the screen reader when one runs (a UI Automation notification, which
/// screen readers speak), otherwise with the Windows voice. While Email Desk isn't the window
/// in front, BackgroundSpeech picks which of the two speaks. Speaking never throws and never
/// waits for the speech.
/// </summary>
public static class ScreenReader
{
    static readonly object Gate = new();
    static int _background;
    static string _voiceName = "";
    static int _voiceRate, _voiceVolume = 100;

    /// <summary>While Email Desk isn't in front: 0 the Windows voice, 1 the screen reader, 2 both.</summary>
    public static int BackgroundSpeech { set => _background = value; }
    /// <summary>"" is Windows' default voice.</summary>
    public static string VoiceName { set { lock (Gate) _voiceName = value ?? ""; } }
    /// <summary>-10 (slow) to 10 (fast).</summary>
    public static int VoiceRate { set { lock (Gate) _voiceRate = value; } }
    /// <summary>0 to 100.</summary>
    public static int VoiceVolume { set { lock (Gate) _voiceVolume = value; } }

    /// <summary>Windows says a screen reader is running (each one sets this flag, Narrator too).</summary>
    public static bool Running
    {
        get
        {
            try { return SystemParametersInfo(SPI_GETSCREENREADER, 0, out int on, 0) && on != 0; }
            // Without user32 (Mono) nothing tells of a screen reader, so none is taken to run.
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }

    /// <summary>The window the user is in belongs to Email Desk.</summary>
    public static bool AppInFront()
    {
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out uint process);
            return process == (uint)Process.GetCurrentProcess().Id;
        }
        // Without user32 (Mono), one of our forms being the active one is the same question.
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return Form.ActiveForm != null; }
    }

    /// <summary>Says the text; interrupt cuts off what is still being said.</summary>
    public static void Speak(Control owner, string text, bool interrupt = false)
    {
        bool reader = Running, front = reader && AppInFront();
        bool toReader = reader && (front || _background != 0);
        bool toVoice = !reader || (!front && _background != 1);
        // A notification the screen reader can't be given (Windows before 10 version 1709, or
        // one that isn't listening for them) is said with the voice, so nothing is lost.
        if (toReader && !Notify(owner, text, interrupt)) toVoice = true;
        if (toVoice) SpeakWithWindowsVoice(text, interrupt);
    }

    /// <summary>The installed Windows voices' names, for the Options dialog.</summary>
    public static IEnumerable<string> WindowsVoices()
    {
        try { return Voice.Names(); }
        catch (Exception e) { Log.Error(e); return []; }
    }

    /// <summary>Says the text with the Windows voice (its name, speed and volume as set), screen
    /// reader or not.</summary>
    public static void SpeakWithWindowsVoice(string text, bool interrupt)
    {
        // Speech is never worth an error in the caller: a voice that can't be had is logged.
        try { lock (Gate) Voice.Say(text, interrupt); }
        catch (Exception e) { Log.Error(e); }
    }

    static bool Notify(Control owner, string text, bool interrupt)
    {
        try { return RaiseNotification(owner, text, interrupt); }
        catch (Exception e) { Log.Error(e); return false; }
    }

    // Kept apart (and not inlined) so that a Windows Forms without UI Automation notifications
    // fails here, inside Notify's catch, and not in Speak.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool RaiseNotification(Control owner, string text, bool interrupt)
    {
        if (owner.IsDisposed) return false;
        // The accessible object belongs to the control's own thread.
        if (owner.InvokeRequired) { owner.BeginInvoke(new Action(() => Notify(owner, text, interrupt))); return true; }
        return owner.AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other,
            interrupt ? AutomationNotificationProcessing.ImportantMostRecent : AutomationNotificationProcessing.All, text);
    }

    // The System.Speech members are only touched inside this class, so a missing System.Speech
    // fails inside the callers' catch. The synthesizer is made when first needed, and made again
    // when the voice changes (which also brings back Windows' default voice for "").
    static class Voice
    {
        static SpeechSynthesizer? _synth;
        static string? _voice;

        public static void Say(string text, bool interrupt)
        {
            if (_synth == null || _voice != _voiceName)
            {
                _synth?.Dispose();
                _synth = new SpeechSynthesizer();
                _voice = _voiceName;
                // A saved voice that is no longer installed (or is turned off) leaves the default one.
                if (_voiceName != "")
                    try { _synth.SelectVoice(_voiceName); }
                    catch (Exception e) when (e is ArgumentException or InvalidOperationException) { Log.Error(e); }
            }
            if (interrupt) _synth.SpeakAsyncCancelAll();
            _synth.Rate = Math.Clamp(_voiceRate, -10, 10);
            _synth.Volume = Math.Clamp(_voiceVolume, 0, 100);
            _synth.SpeakAsync(text);
        }

        public static List<string> Names()
        {
            using var synth = new SpeechSynthesizer();
            return synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
        }
    }

    const uint SPI_GETSCREENREADER = 0x0046;
    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SystemParametersInfo(uint action, uint param, out int value, uint winIni);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
}
