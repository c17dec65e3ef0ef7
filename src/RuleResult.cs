using MailKit;
using MimeKit;

// The outcome of running the mail rules over new mail.

namespace EmailDesk;

// What a run of the rules did, and the work it left to do.
public sealed class RuleResult
{
    /// <summary>
    /// Counts per action for this run; a run that matched nothing leaves zeros and empty lists.
    /// </summary>
    public int Moved, Copied, Deleted;
    public List<string> FiledTo = new();
    public List<(MimeMessage Msg, string To)>        Forwards  = new();
    // Has to leave the server from whichever account owns the IMAP connection, so these come
    // back as queued work rather than being sent in place.
    public List<(MimeMessage Msg, string Target, bool Move, UniqueId Uid)> Elsewhere = new();
    // Conversations to watch or ignore, and the Message-IDs of mail in Local Folders whose copy on
    // its POP3 server goes at the next download; the caller keeps them in the settings.
    public List<(string Key, bool Ignore)> Conversations = new();
    public List<string> FromServer = new();
}
