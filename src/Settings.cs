/*
 * Holds every preference and account as one object that is stored whole as indented JSON. The
 * static members choose the folder: beside the program when portable.txt is there, otherwise the
 * roaming AppData EmailDesk folder, with a non-empty Identity nesting it under Identities. Load
 * falls back to defaults when the file is missing or unreadable, then guesses an account for each
 * listed address that has none. Save writes a temporary file and moves it over settings.json.
 * JsonIgnore members are derived on each read and never stored.
 */
namespace EmailDesk;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Email Desk's preferences and mail accounts, kept in settings.json under
/// the data folder (beside the program when it runs portable).
/// </summary>
public class Settings
{
    /// <summary>
    /// Checked once, when the type is first used, so adding or removing portable.txt only takes
    /// effect after a restart.
    /// </summary>
    public static bool Portable { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.txt"));
    /// <summary>
    /// Dir is recomputed on every read, so setting this redirects later loads, saves, logs and the
    /// user's sound packs; for example "Work" gives BaseDir\Identities\Work.
    /// </summary>
    public static string Identity { get; set; } = "";

    public static string BaseDir
    {
        get
        {
            if (Portable)
                return Path.Combine(AppContext.BaseDirectory, "Email Desk Data");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EmailDesk");
        }
    }

    public static string Dir
    {
        get
        {
            if (Identity.Length > 0)
                return Path.Combine(BaseDir, "Identities", Identity);
            return BaseDir;
        }
    }

    private static string FilePath => Path.Combine(Dir, "settings.json");
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static Settings Load()
    {
        var settings = new Settings();
        try
        {
            // A missing file keeps the defaults, and a file holding only the JSON null gives a
            // fresh Settings.
            if (File.Exists(FilePath))
                settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception ex) { Log.Error(ex, "Load"); }
        foreach (var address in settings.Addresses)
            if (settings.Account(address) == null)
                settings.Accounts.Add(MailAccount.Guess(address));
        return settings;
    }

    public MailAccount? Account(string address) =>
        Accounts.FirstOrDefault(x => x.Email.Equals(address, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only a null account signature falls back to the global one. An account whose Signature is ""
    /// gets "", and an unknown address gets the global signature.
    /// </summary>
    public string SignatureFor(string address) => Account(address)?.Signature ?? Signature;

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this, Options));
            // Renaming the finished temp file leaves the old settings.json whole if serializing or
            // writing fails. Failures are only logged, so callers cannot tell that a save failed.
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception ex) { Log.Error(ex, "Save"); }
    }

    public bool TalkMailImported { get; set; }

    /// <summary>Windows' high-contrast mode is on.</summary>
    [JsonIgnore] public bool HighContrast => SystemInformation.HighContrast;

    public int TalkMailImportLevel { get; set; }

    public bool CheckSpellingBeforeSend { get; set; }

    public bool SendWaitOn { get; set; } = true;

    /// <summary>
    /// SendWait turns this into the hold: on with 10 gives 10 seconds, off gives 0 whatever this
    /// holds.
    /// </summary>
    public int UndoSendSeconds { get; set; } = 10;

    /// <summary>What Send holds for: zero when waiting is off.</summary>
    [JsonIgnore] public int SendWait => SendWaitOn ? UndoSendSeconds : 0;

    public bool AddRepliedToContacts { get; set; }

    public int BackgroundSpeech { get; set; }

    public int VoiceRate { get; set; }

    /// <summary>
    /// Any ClassicVersion other than "1.3", an unknown value included, counts as 1.0 here and in
    /// ClassicName.
    /// </summary>
    [JsonIgnore] public bool Classic10 => ClassicLayout && ClassicVersion != "1.3";
    [JsonIgnore] public string ClassicName => "Email Desk " + (ClassicVersion == "1.3" ? "1.3" : "1.0");

    /// <summary>
    /// With no enum converter in Options, this enum is stored as its number.
    /// </summary>
    public SortBy SortBy { get; set; }
    public bool SortReversed { get; set; }

    public bool SayColumnNames { get; set; }

    public bool HideRead { get; set; }

    public bool RequestReadReceipt { get; set; }

    public bool RulesChecked { get; set; }

    public bool VoiceRaw { get; set; }

    public bool VoiceStereo { get; set; }

    public bool SpeakNewMail { get; set; } = true;

    public bool MinimizeToTray { get; set; }

    public bool CloseToTray { get; set; }

    public bool StartInTray { get; set; }

    /// <summary>The account addresses; Load guesses an account for any that has none.</summary>
    public List<string> Addresses { get; set; } = new();
    public string LastAddress { get; set; } = "";
    public bool SoundsOn { get; set; } = true;
    public int Volume { get; set; } = 80;

    /// <summary>
    /// These initializers are also the values for properties an older settings.json lacks, since
    /// deserializing starts from a new Settings.
    /// </summary>
    public int CheckMinutes { get; set; } = 2;
    public int ShowCount { get; set; } = 300;
    public bool ReadAsWebPage { get; set; } = true;
    public bool AskBeforeDelete { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public string SkippedVersion { get; set; } = "";

    public List<MailAccount> Accounts { get; set; } = new();
    public string Signature { get; set; } = "";
    public bool SignatureOnNew { get; set; } = true;
    public bool SignatureOnReplies { get; set; } = true;
    public bool SpellIgnoreUppercase { get; set; } = true;
    public bool SpellIgnoreNumbers { get; set; } = true;
    public bool SpellIgnoreQuoted { get; set; } = true;

    public List<string> BlockedSenders { get; set; } = new();

    public List<MailRule> Rules { get; set; } = new();

    public bool ClassicLayout { get; set; } = true;
    public string VoiceName { get; set; } = "";
    public int VoiceVolume { get; set; } = 100;

    /// <summary>"1.0" for the menu-bar build, "1.3" for the message-window one.</summary>
    public string ClassicVersion { get; set; } = "1.0";
    public bool SayRead { get; set; } = true;

    public bool SayDate { get; set; } = true;

    public bool SendErrorReports { get; set; } = true;

    public List<string> QuickReplies { get; set; } = new();

    /// <summary>The sound pack the sounds come from; "" is the Desk programs'
    /// own sounds.</summary>
    public string SoundPack { get; set; } = "";

    public ReceiptMode ReceiptResponse { get; set; } = ReceiptMode.Ask;

    public List<string> ReceiptsHandled { get; set; } = new();

    public bool PushMail { get; set; } = true;

    public List<string> WatchedConversations { get; set; } = new();
    public List<string> IgnoredConversations { get; set; } = new();

    public List<Snooze> Snoozes { get; set; } = new();
    public string CalendarView { get; set; } = "Day";
    public int DefaultReminderMinutes { get; set; } = 15;

    public string VoiceMicrophone { get; set; } = "";

    /// <summary>The shortcut that shows and hides Email Desk from any app
    /// (Ctrl+Shift+E by default).</summary>
    public System.Windows.Forms.Keys HideKey { get; set; } =
        System.Windows.Forms.Keys.Control
        | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.E;

    public List<Reminder> Reminders { get; set; } = new();
}
