/*
 * Checks settings for enabled message rules that move or delete and would catch nearly all mail,
 * and for Blocked Senders entries that are too broad. Each Problem holds its message and a closure
 * that changes the same Settings object, either by turning the rule off or by removing the entry.
 * RuleDoctorDialog lists the problems, all checked at first. Pressing its button gathers the
 * checked ones into ToFix without running any Fix.
 */
namespace EmailDesk;

/// <summary>Spots message rules that would move or delete everything, and the wholesale address blocks.</summary>
public static class RuleDoctor
{
    /// <summary>
    /// One problem found: the text shown for it, and what fixing it does.
    /// </summary>
    public sealed record Problem(string Text, Action Fix);

    public static List<Problem> Find(Settings s)
    {
        var problems = new List<Problem>();
        // If ParseCode gives an account and a name, the folder is shown as "name (account)".
        // Otherwise the raw code is shown.
        string Folder(string code) => RuleRunner.ParseCode(code) is var (acc, name) ? name + " (" + acc + ")" : code;
        foreach (var r in s.Rules.Where(r => r.Enabled))
        {
            // A rule that neither moves nor deletes can do no harm here, so it is skipped.
            if (r.MoveTo.Length == 0 && !r.Delete) continue;
            var does = r.Delete ? "deletes nearly all new mail" : "moves nearly all new mail to " + Folder(r.MoveTo);
            string? why = null;
            // The tests run in this order: For all messages with no conditions, then a rule with
            // no query, then a look at each field's cues.
            if (r.AllMessages && !r.HasConditions) why = "it's set to For all messages";
            else if (r.Query() == null) why = r.AccountId.Length > 0
                ? "its only condition is the address " + r.AccountId + ", so it takes all of its mail"
                : "it has no conditions";
            else
            {
                // Every place a rule can look at.
                var parts = new List<string>();
                // Cues adds one part for each field that has words. The part is the first broad
                // description among them, or null when none is broad, so null marks a narrow test.
                void Cues(string where, string text)
                {
                    var cues = Words(text).ToList();
                    if (cues.Count > 0) parts.Add(cues.Select(x => Broad(where, x, s)).FirstOrDefault(x => x != null)!);
                }
                Cues("From", r.FromContains);
                Cues("To", r.ToContains);
                Cues("CC", r.CcContains);
                Cues("Subject", r.SubjectContains);
                Cues("Message body", r.BodyContains);
                // A size or flag condition names no words, but it is one more test any message either passes or fails, so it sits among the parts the All and any-of checks count.
                if (r.LargerThanKB > 0 || r.HasAttachment || r.HighPriority) parts.Add(null!);
                // With match-all, every part must be broad. For example, From "gmail.com" with
                // Subject "invoice" gives parts [broad, null]; 1 of 2 is broad, so the rule is
                // fine. With MatchAny, that single broad part is enough.
                var broad = parts.Where(p => p != null).ToList();
                if (broad.Count > 0 && (r.MatchAny || broad.Count == parts.Count)) why = string.Join("; ", broad);
            }
            // The closure holds on to r, so Fix turns off this exact rule object and keeps it in
            // the rule list.
            if (why != null) problems.Add(new Problem($"The rule \"{r.Name}\" {does}, because {why}. Fix: turn this rule off (it's kept, so you can correct it in File, Message Rules).", () => r.Enabled = false));
        }
        // The loop runs over a copy, so Fix closures run later can remove items from the real
        // list.
        foreach (var entry in s.BlockedSenders.ToList())
        {
            var e = entry.Trim().ToLowerInvariant();
            var domain = e.TrimStart('@');
            string? why = null;
            // Anything shorter than 3 characters, or with no letter or digit, such as "@.", is
            // flagged.
            if (e.Length < 3 || !e.Any(char.IsLetterOrDigit)) why = "it's empty or too short";
            else if (!e.Contains('@') || e.StartsWith('@'))
            {
                // A bare domain or "@domain" is flagged if it is a big provider, if it is the
                // domain of one of your own addresses, or if it has no dot, as with "com".
                if (Providers.Contains(domain)) why = "it blocks everyone who uses " + domain;
                else if (s.Addresses.Any(a => a.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase))) why = "it's your own domain";
                else if (!domain.Contains('.')) why = "it blocks every address ending in ." + domain;
            }
            else if (s.Addresses.Contains(e, StringComparer.OrdinalIgnoreCase)) why = "it's your own address";
            // Fix removes every entry exactly equal to the original, untrimmed text.
            if (why != null)
                problems.Add(new Problem($"\"{entry}\" in Blocked Senders sends mail to Deleted Items, and {why}. Fix: take it off the list.", () => s.BlockedSenders.RemoveAll(b => b == entry)));
        }
        return problems;
    }

    /// <summary>
    /// Cues are split on semicolons and commas, and blank pieces are dropped.
    /// </summary>
    private static IEnumerable<string> Words(string s) =>
        s.Split([';', ','], StringSplitOptions.RemoveEmptyEntries).Select(w => w.Trim()).Where(w => w.Length > 0);

    private static readonly string[] Providers =
    [
        "gmail.com", "googlemail.com", "yahoo.com", "ymail.com", "hotmail.com", "outlook.com",
        "live.com", "msn.com", "icloud.com", "me.com", "mac.com", "aol.com", "comcast.net",
        "att.net", "sbcglobal.net", "verizon.net", "protonmail.com", "proton.me", "gmx.com",
        "gmx.net", "mail.com", "zoho.com", "groups.io"
    ];

    /// <summary>
    /// Everyday words that say nothing about which mail is meant. A cue built on one of them matches nearly everything, because every message holds it.
    /// </summary>
    private static readonly string[] CommonWords = ["re", "fw", "fwd", "the", "and", "you", "for", "com", "net", "org", "mail", "email", "www", "http", "https"];

    private static string? Broad(string where, string word, Settings s)
    {
        var w = word.Trim().Trim('<', '>', '"').ToLowerInvariant();
        if (w.Length < 3 || w.All(c => !char.IsLetterOrDigit(c)) || CommonWords.Contains(w.TrimStart('@', '.')))
            return where + " contains \"" + word + "\", which is in almost every message";
        var addresses = s.Addresses.Select(a => a.ToLowerInvariant()).ToList();
        // The domains are the text after '@' and the locals the text before it. A cue equal to
        // either counts as your own address.
        var domains = addresses.Select(a => a[(a.IndexOf('@') + 1)..]).Distinct().ToList();
        var locals = addresses.Select(a => a[..a.IndexOf('@')]).Distinct().ToList();
        if ((where == "To" || where == "CC") && (addresses.Any(a => a.Contains(w) || w.Contains(a)) || domains.Contains(w.TrimStart('@')) || locals.Contains(w)))
            return where + " contains \"" + word + "\", your own address, which is on almost all of your mail";
        if (Providers.Contains(w.TrimStart('@'))) return $"{where} contains \"{word}\", which catches everyone who uses {w.TrimStart('@')}";
        return null;
    }
}

public sealed class RuleDoctorDialog : FieldDialog
{
    public List<RuleDoctor.Problem> ToFix { get; } = [];
    private readonly CheckedListBox _list = new() { Height = 220, CheckOnClick = true, HorizontalScrollbar = true };

    public RuleDoctorDialog(List<RuleDoctor.Problem> problems) : base("Problems with your message rules - Email Desk")
    {
        AddText("About", "Email Desk found " + (problems.Count == 1 ? "1 problem" : $"{problems.Count} problems") + " that can move or delete new mail before it reaches your Inbox. Checked ones are fixed when you press Fix the Checked Ones; uncheck any you want to keep.", 60);
        AddField("&Problems found:", _list, 620);
        // Items are added checked and in the same order as problems, so row i is problems[i].
        foreach (var p in problems) _list.Items.Add(p.Text, true);
        var fix = AddButtons("&Fix the Checked Ones", center: true);
        fix.Click += (_, _) =>
        {
            // The handler only collects the checked problems; none of their Fix actions runs here.
            for (var i = 0; i < problems.Count; i++) if (_list.GetItemChecked(i)) ToFix.Add(problems[i]);
        };
        Shown += (_, _) => { _list.Focus(); if (_list.Items.Count > 0) _list.SelectedIndex = 0; };
    }
}
