using System.Text.Json;

namespace EmailDesk;

/// <summary>
/// A mail rule: the conditions a message must meet and what to do with it, mirroring
/// the server rules the other clients use.
/// </summary>
public class MailRule
{
    public string Name { get; set; } = "New Mail Rule";
    public bool Enabled { get; set; } = true;
    public string FromContains { get; set; } = "";
    public string ToContains { get; set; } = "";
    public string CcContains { get; set; } = "";
    public string SubjectContains { get; set; } = "";
    public string BodyContains { get; set; } = "";
    public bool AllMessages { get; set; }                       // every message, no conditions
    public bool MatchAny { get; set; }                          // all of / any of the conditions
    /// <summary>
    /// Kilobytes, 1024 bytes each, and 0 means no size test: 50 means more than 51200 bytes.
    /// </summary>
    public int LargerThanKB { get; set; }
    public bool HasAttachment { get; set; }
    public bool HighPriority { get; set; }

    // What to do, combining as on the server.
    public string AccountId { get; set; } = "";                 // only this account's mail; "" = all
    /// <summary>
    /// A folder code, "imap:&lt;account&gt;:&lt;folder&gt;" or "local:&lt;folder&gt;", or "" for
    /// none.
    /// </summary>
    public string MoveTo { get; set; } = "";
    public string CopyTo { get; set; } = "";
    public bool Delete { get; set; }
    public string ForwardTo { get; set; } = "";
    public bool MarkRead { get; set; }
    public bool Flag { get; set; }
    public bool Watch { get; set; }
    public bool Ignore { get; set; }
    public bool StopProcessing { get; set; }
    public bool DeleteFromServer { get; set; }

    // Built-in searches the IMAP protocol understands, so a rule can file many
    // messages on the server as one (the way mail clients' rules work) instead of
    // fetching each.
    private static IEnumerable<string> Words(string s) =>
        s.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0);

    /// <summary>
    /// Each filled condition becomes one part, and the words within it are joined by Or. For
    /// example, "a; b,c" in From gives FromContains(a) Or FromContains(b) Or FromContains(c).
    /// </summary>
    private List<MailKit.Search.SearchQuery> Parts()
    {
        var parts = new List<MailKit.Search.SearchQuery>();
        void Any(string text, Func<string, MailKit.Search.SearchQuery> make)
        {
            // One condition or several, separated by a semicolon or comma, matching any of them.
            var words = Words(text).ToList();
            if (words.Count == 0) return;
            // Aggregate has no seed, so it needs at least one word, which the check above ensures.
            parts.Add(words.Select(make).Aggregate((a, b) => a.Or(b)));
        }
        Any(FromContains, MailKit.Search.SearchQuery.FromContains);
        Any(ToContains, MailKit.Search.SearchQuery.ToContains);
        Any(CcContains, MailKit.Search.SearchQuery.CcContains);
        Any(SubjectContains, MailKit.Search.SearchQuery.SubjectContains);
        Any(BodyContains, MailKit.Search.SearchQuery.BodyContains);
        if (LargerThanKB > 0) parts.Add(MailKit.Search.SearchQuery.LargerThan(LargerThanKB * 1024));
        // On the server, an attachment is judged by a multipart/mixed Content-Type header. Matches
        // instead looks at the message's actual attachments.
        if (HasAttachment) parts.Add(MailKit.Search.SearchQuery.HeaderContains("Content-Type", "multipart/mixed"));
        if (HighPriority) parts.Add(MailKit.Search.SearchQuery.HeaderContains("X-Priority", "1").Or(MailKit.Search.SearchQuery.HeaderContains("Importance", "high")));
        return parts;
    }

    /// <summary>
    /// Rebuilds the parts on every call.
    /// </summary>
    public bool HasConditions => Parts().Count > 0;

    /// <summary>
    /// The server-side search for this rule's conditions -- combined with And or Or,
    /// each built-in one a condition; every message when only all messages is chosen,
    /// null when nothing is chosen.
    /// </summary>
    public MailKit.Search.SearchQuery? Query()
    {
        var parts = Parts();
        if (parts.Count == 0) return AllMessages ? MailKit.Search.SearchQuery.All : null;
        // Once any condition is set, AllMessages no longer matters.
        return parts.Aggregate((a, b) => MatchAny ? a.Or(b) : a.And(b));
    }

    /// <summary>Whether a message meets this rule, for when it was fetched.</summary>
    public bool Matches(MimeKit.MimeMessage m, string accountId, long size)
    {
        bool Has(string text, string inWhat) => Words(text).Any(w => inWhat.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        if (AccountId.Length > 0 && AccountId != accountId) return false;
        if (AllMessages && !HasConditions) return true;
        var tests = new List<bool>();
        if (Words(FromContains).Any()) tests.Add(Has(FromContains, m.From.ToString()));
        if (Words(ToContains).Any()) tests.Add(Has(ToContains, m.To.ToString()));
        if (Words(CcContains).Any()) tests.Add(Has(CcContains, m.Cc.ToString()));
        if (Words(SubjectContains).Any()) tests.Add(Has(SubjectContains, m.Subject ?? ""));
        if (Words(BodyContains).Any()) tests.Add(Has(BodyContains, MessageText.Body(m)));
        // The multiplication is done in long so it can't overflow int.
        if (LargerThanKB > 0) tests.Add(size > LargerThanKB * 1024L);
        if (HasAttachment) tests.Add(MessageText.AttachmentsOf(m).Any());
        if (HighPriority) tests.Add(m.Priority == MimeKit.MessagePriority.Urgent || m.Importance == MimeKit.MessageImportance.High || (int)m.XPriority <= 2);
        // A rule with no conditions and without AllMessages matches nothing.
        if (tests.Count == 0) return false;
        return MatchAny ? tests.Any(t => t) : tests.All(t => t);
    }

    /// <summary>
    /// Whether a message's envelope and size are enough to say -- the From, To, Cc and
    /// subject conditions need only the envelope, so the applier can move a message in
    /// its folder without downloading it. Null when a header or a body condition needs
    /// the rest of it, or the size is needed but unknown.
    /// </summary>
    public bool? MatchesEnvelope(MailKit.Envelope? e, ulong? size, string accountId)
    {
        bool Has(string text, string inWhat) => Words(text).Any(w => inWhat.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        // Formats each mailbox as "Name <address>", so a word can match either the display name or
        // the address.
        string Both(MimeKit.InternetAddressList list) => string.Join(" ", list.Mailboxes.Select(m => m.Name + " <" + m.Address + ">"));
        if (AccountId.Length > 0 && AccountId != accountId) return false;
        if (AllMessages && !HasConditions) return true;
        // Body, attachment and priority tests need more than the envelope, so the answer is "can't
        // tell".
        if (e is null || Words(BodyContains).Any() || HasAttachment || HighPriority) return null;
        var tests = new List<bool>();
        // The From test also looks at the Sender.
        if (Words(FromContains).Any()) tests.Add(Has(FromContains, Both(e.From) + " " + Both(e.Sender)));
        if (Words(ToContains).Any()) tests.Add(Has(ToContains, Both(e.To)));
        if (Words(CcContains).Any()) tests.Add(Has(CcContains, Both(e.Cc)));
        if (Words(SubjectContains).Any()) tests.Add(Has(SubjectContains, e.Subject ?? ""));
        if (LargerThanKB > 0)
        {
            if (size is null) return null;
            tests.Add(size > (ulong)LargerThanKB * 1024UL);
        }
        // With nothing left to test, only a rule pinned to an account counts as a match.
        if (tests.Count == 0) return AccountId.Length > 0;
        return MatchAny ? tests.Any(t => t) : tests.All(t => t);
    }

    public string Describe(Func<string, string> folderName)
    {
        var conditions = new List<string>();
        // As in Query, "all messages" is shown only when no other condition is set.
        if (AllMessages && !HasConditions) conditions.Add("all messages");
        if (FromContains.Length > 0) conditions.Add("From contains " + FromContains);
        if (ToContains.Length > 0) conditions.Add("To contains " + ToContains);
        if (CcContains.Length > 0) conditions.Add("Cc contains " + CcContains);
        if (SubjectContains.Length > 0) conditions.Add("Subject contains " + SubjectContains);
        if (BodyContains.Length > 0) conditions.Add("message contains " + BodyContains);
        if (LargerThanKB > 0) conditions.Add($"larger than {LargerThanKB} KB");
        if (HasAttachment) conditions.Add("has an attachment");
        if (HighPriority) conditions.Add("high priority");
        var actions = new List<string>();
        if (MoveTo.Length > 0) actions.Add("move to " + folderName(MoveTo));
        if (CopyTo.Length > 0) actions.Add("copy to " + folderName(CopyTo));
        if (Delete) actions.Add("delete it");
        if (ForwardTo.Length > 0) actions.Add("forward to " + ForwardTo);
        if (MarkRead) actions.Add("mark as read");
        if (Flag) actions.Add("flag it");
        if (Watch) actions.Add("watch the conversation");
        if (Ignore) actions.Add("ignore the conversation");
        if (DeleteFromServer) actions.Add("delete it from the server");
        if (StopProcessing) actions.Add("stop processing more rules");
        return $"{Name}{(Enabled ? "" : " (off)")}: " +
               $"when {(conditions.Count == 0 ? "nothing chosen" : string.Join(MatchAny ? " or " : " and ", conditions))}, " +
               $"{(actions.Count == 0 ? "do nothing" : string.Join(", ", actions))}.";
    }

    /// <summary>
    /// Every member is a string, bool or int, so the shallow copy can be changed without touching
    /// the original.
    /// </summary>
    public MailRule Clone() => (MailRule)MemberwiseClone();
}
