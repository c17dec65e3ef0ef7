namespace EmailDesk;

using System.Text.Json.Serialization;

/// <summary>One account's servers and credentials.</summary>
public class MailAccount
{
    public static MailAccount Guess(string email)
    {
        // The lowered, trimmed address becomes both Email and UserName.
        email = email.Trim().ToLowerInvariant();
        // Everything after the first '@' is the domain. An address without '@' gets an empty
        // domain and falls through to the last case.
        var domain = email.Contains('@') ? email[(email.IndexOf('@') + 1)..] : "";
        var (imap, smtp, port) = domain switch
        {
            "gmail.com" or "googlemail.com" => ("imap.gmail.com", "smtp.gmail.com", 465),
            "icloud.com" or "me.com" or "mac.com" => ("imap.mail.me.com", "smtp.mail.me.com", 587),
            "yahoo.com" or "ymail.com" or "rocketmail.com" => ("imap.mail.yahoo.com", "smtp.mail.yahoo.com", 465),
            "aol.com" => ("imap.aol.com", "smtp.aol.com", 465),
            _ => ("mail." + domain, "mail." + domain, 465),
        };
        return new MailAccount { Email = email, UserName = email, ImapHost = imap, SmtpHost = smtp, SmtpPort = port };
    }

    /// <summary>"Use Microsoft for this account?" when an Outlook.com,
    /// Hotmail.com, Live.com or MSN.com address is added</summary>
    public static bool IsMicrosoftAddress(string email)
    {
        // Unlike Guess, this takes the part after the last '@'.
        var domain = email.Trim().ToLowerInvariant().Split('@').LastOrDefault() ?? "";
        return domain is "outlook.com" or "hotmail.com" or "live.com" or "msn.com";
    }

    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public string ReplyTo { get; set; } = "";
    public bool LeaveOnServer { get; set; } = true;
    public Dictionary<string, DateTime> PopDownloaded { get; set; } = new();
    /// <summary>Message-IDs of downloaded mail that a rule deleted from the server: removed there at the next download.</summary>
    public List<string> PopRemove { get; set; } = new();

    public bool Pop3 { get; set; }
    public int RemoveAfterDays { get; set; }
    public string Organization { get; set; } = "";

    /// <summary>The "Local Folders" entry, which is not a mail account.</summary>
    [JsonIgnore]
    public bool IsLocal => Email == "Local Folders";

    public string? Signature { get; set; }

    /// <summary>Login name: the explicit UserName, else the address.</summary>
    public string Login => UserName.Length > 0 ? UserName : Email;

    /// <summary>
    /// This goes by the server rather than the address, so any address set up on imap.gmail.com
    /// counts.
    /// </summary>
    public bool IsGmail => ImapHost.Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase);
}
