/*
 * Copies a mail program's saved accounts and settings from its settings.json, and the
 * contacts.json, calendar.json and Local Folders beside it, into a Settings object. Run does the
 * full import. It turns each stored account into a MailAccount, moves its password under the app's
 * own credential name, and takes over the signature. It then calls Extras for everything else and
 * saves once. Extras and RunExtras read TalkMailImportLevel so a later run only brings in what an
 * earlier one had not; the level ends at 7. Describe turns Run's Result into the text shown to the
 * user.
 */
using System.Text.Json;

namespace EmailDesk;

/// <summary>Imports TalkMail's saved accounts and settings into Email Desk.</summary>
public static class TalkMailImport
{
    /// <summary>
    /// The file sits under the user's roaming application-data folder. The contacts, calendar and
    /// Local Folders paths used below are found through this file's directory.
    /// </summary>
    public static string SettingsFile => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), "TalkMail", "settings.json");

    /// <summary>
    /// This only checks that the file exists, not that it parses. Run and RunExtras still throw
    /// when the file is not valid JSON.
    /// </summary>
    public static bool Available => File.Exists(SettingsFile);

    /// <summary>
    /// Added and Skipped hold lower-cased addresses, and each Skipped entry carries its reason in
    /// brackets. Signature tells whether the signature was taken over. Extras holds the sentence
    /// that Extras returned.
    /// </summary>
    public record Result(List<string> Added, List<string> Skipped, bool Signature,
        string Extras = "");

    /// <summary>
    /// The file is parsed before s is touched, so a parse failure throws with the settings
    /// unchanged.
    /// </summary>
    public static Result Run(Settings s)
    {
        // These local readers do not throw on a missing or wrongly typed property. Str gives "",
        // Int gives its default, and Bool is false unless the value is literally true.
        string Str(JsonElement n, string name) =>
            n.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        int Int(JsonElement n, string name, int def) =>
            n.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32() : def;
        bool Bool(JsonElement n, string name) =>
            n.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        var added = new List<string>();
        var skipped = new List<string>();
        bool signature = false;

        using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
        var root = doc.RootElement;

        if (root.TryGetProperty("Accounts", out var accounts)
            && accounts.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in accounts.EnumerateArray())
            {
                var email = Str(a, "Email").Trim().ToLowerInvariant();
                if (email.Length == 0) continue;
                // An address already in s.Addresses is left alone, so a second import adds nothing
                // for it.
                if (s.Addresses.Contains(email, StringComparer.OrdinalIgnoreCase))
                    { skipped.Add(email + " (already in Email Desk)"); continue; }
                if (Str(a, "Kind") == "Microsoft")
                    { skipped.Add(email + " (Microsoft sign-in isn't in Email Desk yet)"); continue; }

                // The secret is looked up by the source account's Id, not by its address.
                string password = CredentialStore.Read("TalkMail:" + Str(a, "Id") + ":password");
                if (string.IsNullOrEmpty(password))
                    { skipped.Add(email + " (TalkMail has no saved password for it; add it with File, Add an Address)"); continue; }

                // UserName falls back to the address, and the ports default to 993 and 465.
                // LeaveOnServer is true unless the file holds an explicit false, so a missing
                // value keeps mail on the server.
                var acc = new MailAccount
                {
                    Email = email,
                    UserName = Str(a, "UserName") is { Length: > 0 } u ? u : email,
                    DisplayName = Str(a, "DisplayName"),
                    ImapHost = Str(a, "ImapHost"),
                    ImapPort = Int(a, "ImapPort", 993),
                    SmtpHost = Str(a, "SmtpHost"),
                    SmtpPort = Int(a, "SmtpPort", 465),
                    ReplyTo = Str(a, "ReplyTo"),
                    Organization = Str(a, "Organization"),
                    Pop3 = Bool(a, "Pop3"),
                    LeaveOnServer = !a.TryGetProperty("LeaveOnServer", out var lv)
                        || lv.ValueKind != JsonValueKind.False,
                    RemoveAfterDays = Int(a, "RemoveAfterDays", 0)
                };
                // Download dates are kept only for POP accounts, keyed by property name. Any entry
                // whose value isn't a parseable date is dropped on its own.
                if (acc.Pop3 && a.TryGetProperty("PopDownloaded", out var pd)
                             && pd.ValueKind == JsonValueKind.Object)
                    foreach (var p in pd.EnumerateObject())
                        if (p.Value.TryGetDateTime(out var when))
                            acc.PopDownloaded[p.Name] = when;

                // This check comes after the password read. An account with no password is
                // reported for that, not for its servers, and a skipped account is never saved.
                if (acc.ImapHost.Length == 0 || acc.SmtpHost.Length == 0)
                    { skipped.Add(email + " (its servers aren't filled in)"); continue; }

                // Save the password under Email Desk's name for the account.
                CredentialStore.Save(MailService.CredentialName(email), email, password);
                // Any existing account with this address, ignoring case, is removed first, so the
                // address ends up with one entry in s.Accounts.
                s.Accounts.RemoveAll(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                s.Accounts.Add(acc);
                s.Addresses.Add(email);
                added.Add(email);
            }
        }

        // The signature is taken only when the app has none, so an existing signature is never
        // replaced.
        var theirs = Str(root, "Signature").TrimEnd();
        if (theirs.Length > 0 && s.Signature.Length == 0)
        {
            s.Signature = theirs;
            // The source stores the negative flag. A missing NoSignatureOnReplies therefore means
            // signatures go on replies.
            s.SignatureOnReplies = !Bool(root, "NoSignatureOnReplies");
            signature = true;
        }

        // Extras runs even when no account was added, and it changes s directly. The single Save
        // below covers both.
        string extras = Extras(s, root);

        s.TalkMailImported = true;
        s.Save();
        return new Result(added, skipped, signature, extras);
    }

    /// <summary>Brings in TalkMail's other day-to-day things -- contacts, rules, blocked
    /// senders, your spelling and sending choices, your reply-to address and
    /// organisation, and more -- alongside whatever the account import got.</summary>
    public static string Extras(Settings s, JsonElement root)
    {
        // Each entry is a short phrase such as "3 contacts", and all of them are joined into one
        // sentence at the end.
        var brought = new List<string>();

        // Contacts (and their groups) that Email Desk doesn't already have.
        string contactsFile = Path.Combine(Path.GetDirectoryName(SettingsFile)!, "contacts.json");
        if (File.Exists(contactsFile))
        {
            // A failure here is logged and does not stop the rules, settings and calendar steps
            // that follow.
            try
            {
                var list = JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(contactsFile))
                           ?? [];
                int count = 0;
                // A group comes in when no existing group has the same name under current-culture
                // case-insensitive comparison. A person comes in when Contacts.Contains doesn't
                // know the address and the address has an @, so an entry with Email "bob" is
                // passed over.
                foreach (var c in list)
                    // Skip anything that isn't someone to email -- a group always counts.
                    if (!(c.IsGroup
                            ? Contacts.All.Any(x => x.IsGroup
                                && x.Name.Equals(c.Name, StringComparison.CurrentCultureIgnoreCase))
                            : Contacts.Contains(c.Email))
                        && (c.IsGroup || c.Email.Contains('@')))
                    { Contacts.All.Add(c); count++; }
                // Contacts are saved only when at least one was added.
                if (count > 0) { Contacts.Save(); brought.Add(count == 1 ? "1 contact" : $"{count} contacts"); }
            }
            catch (Exception ex) { Log.Error(ex, "importing TalkMail contacts"); }
        }

        // Message rules.  TalkMail names its account an Id and spells a rule's
        // "Move to" folder "imap:<account Id>:<path>"; Email Desk names the account by
        // its address.  A rule whose folder can't be worked out comes in switched off.
        if (s.Rules.Count == 0 && root.TryGetProperty("Rules", out var rarr)
            && rarr.ValueKind == JsonValueKind.Array)
        {
            try
            {
                var ids = new Dictionary<string, string>();   // TalkMail Id -> address
                // The map is built from every account in the file, not only the ones Run added.
                // Rules for accounts skipped as already present still resolve.
                if (root.TryGetProperty("Accounts", out var acct) && acct.ValueKind == JsonValueKind.Array)
                    foreach (var a in acct.EnumerateArray())
                        if (a.TryGetProperty("Id", out var id) && a.TryGetProperty("Email", out var em))
                            ids[id.GetString() ?? ""] = (em.GetString() ?? "").ToLowerInvariant();

                // Rules come in only when s has none, so running the import again does not
                // duplicate them.
                var rules = JsonSerializer.Deserialize<List<MailRule>>(rarr.GetRawText()) ?? [];
                int off = 0;
                // For "imap:a1:INBOX/Work" with a1 known, rest is "a1:INBOX/Work", c is 2, and the
                // result is RuleRunner.Code for a1's address and "INBOX/Work". A "local:" code
                // passes through unchanged. Any other code, including an imap code with an unknown
                // Id, is kept as it is but switches the rule off.
                string Map(string code, MailRule r)
                {
                    // An empty code means the rule has no target, so the rule stays enabled.
                    if (code.Length == 0) return "";
                    if (code.StartsWith("imap:", StringComparison.Ordinal))
                    {
                        var rest = code[5..];
                        int c = rest.IndexOf(':');
                        if (c > 0 && ids.TryGetValue(rest[..c], out var who))
                            return RuleRunner.Code(who, rest[(c + 1)..]);
                    }
                    if (code.StartsWith("local:", StringComparison.Ordinal)) return code;
                    // Testing Enabled first means a rule whose Move and Copy targets both fail is
                    // counted in off only once.
                    if (r.Enabled) { r.Enabled = false; off++; }
                    return code;
                }
                foreach (var r in rules)
                {
                    // A known Id becomes its address, and a value that already contains @ is kept.
                    // Anything else becomes empty.
                    var addr = r.AccountId.Length > 0
                        && ids.TryGetValue(r.AccountId, out var a) ? a
                        : r.AccountId.Contains('@') ? r.AccountId : "";
                    r.AccountId = addr;
                    r.MoveTo = Map(r.MoveTo, r);
                    r.CopyTo = Map(r.CopyTo, r);
                }
                s.Rules.AddRange(rules);
                if (rules.Count > 0)
                    brought.Add((rules.Count == 1 ? "1 message rule" : $"{rules.Count} message rules")
                        + (off > 0 ? $" ({off} pointing at folders Email Desk couldn't find are turned off)" : ""));
            }
            catch (Exception ex) { Log.Error(ex, "importing TalkMail rules"); }
        }

        // Empty entries are skipped, and so are senders already blocked, ignoring case.
        if (root.TryGetProperty("BlockedSenders", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            int count = 0;
            foreach (var b in arr.EnumerateArray())
            {
                string? text = b.GetString();
                if (text is { Length: > 0 }
                    && !s.BlockedSenders.Contains(text, StringComparer.OrdinalIgnoreCase))
                { s.BlockedSenders.Add(text); count++; }
            }
            if (count > 0) brought.Add(count == 1 ? "1 blocked sender" : $"{count} blocked senders");
        }

        // Spelling and sending choices.
        bool? B(string name)
        {
            // A missing or non-boolean value gives null, which leaves the matching setting at its
            // current value.
            if (!root.TryGetProperty(name, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            };
        }
        if (B("CheckSpellingBeforeSend") is { } check) s.CheckSpellingBeforeSend = check;
        if (B("SpellIgnoreUppercase") is { } ic) s.SpellIgnoreUppercase = ic;
        if (B("SpellIgnoreNumbers") is { } inum) s.SpellIgnoreNumbers = inum;
        if (B("SpellIgnoreQuoted") is { } iq) s.SpellIgnoreQuoted = iq;
        if (B("AddRepliedToContacts") is { } ar) s.AddRepliedToContacts = ar;
        // The value is kept within 0..60, so 90 becomes 60 and -5 becomes 0.
        if (root.TryGetProperty("UndoSendSeconds", out var us) && us.ValueKind == JsonValueKind.Number)
            s.UndoSendSeconds = Math.Clamp(us.GetInt32(), 0, 60);
        // This phrase is added on every run, whether or not any of these values were present.
        brought.Add("your spelling and sending choices");

        // Your reply-to address and organisation, where your accounts have none of their own.
        if (root.TryGetProperty("Accounts", out var accs) && accs.ValueKind == JsonValueKind.Array)
            foreach (var a in accs.EnumerateArray())
            {
                // Only accounts that s.Account returns are touched, including ones Run skipped as
                // already present. ReplyTo and Organization are filled only where they are empty.
                string em = (a.TryGetProperty("Email", out var e) ? e.GetString() ?? "" : "").ToLowerInvariant();
                var acc = s.Account(em);
                if (acc is null) continue;
                if (acc.ReplyTo.Length == 0 && a.TryGetProperty("ReplyTo", out var rt)
                                            && rt.ValueKind == JsonValueKind.String)
                    acc.ReplyTo = rt.GetString() ?? "";
                if (acc.Organization.Length == 0 && a.TryGetProperty("Organization", out var og)
                                                 && og.ValueKind == JsonValueKind.String)
                    acc.Organization = og.GetString() ?? "";
            }

        // Read-receipt choices, push mail, and the conversations watched or ignored.
        if (B("RequestReadReceipt") is { } rrr) s.RequestReadReceipt = rrr;
        // A number is clamped to 0..2 and cast, so 5 becomes 2. A string is parsed as a
        // ReceiptMode name, and if that fails the current mode stays.
        if (root.TryGetProperty("ReceiptResponse", out var rsp))
            s.ReceiptResponse = rsp.ValueKind == JsonValueKind.Number
                ? (ReceiptMode)Math.Clamp(rsp.GetInt32(), 0, 2)
                : Enum.TryParse<ReceiptMode>(rsp.GetString(), out var rm) ? rm : s.ReceiptResponse;
        if (B("PushMail") is { } pm) s.PushMail = pm;
        // Both lists are filled in place through this pair table. Empty ids and ids already
        // present are skipped.
        foreach (var (key, all) in new[]
        {
            ("WatchedConversations", s.WatchedConversations),
            ("IgnoredConversations", s.IgnoredConversations),
        })
            if (root.TryGetProperty(key, out var sv) && sv.ValueKind == JsonValueKind.Array)
                foreach (var v in sv.EnumerateArray())
                    if (v.ValueKind == JsonValueKind.String)
                    {
                        var sid = v.GetString();
                        if (sid is { Length: > 0 } && !all.Contains(sid)) all.Add(sid);
                    }

        // Below level 5, the Local Folders have not been brought in yet.
        if (s.TalkMailImportLevel < 5)
            try
            {
                // Only a positive return from ImportFrom is reported.
                int n = LocalStore.ImportFrom(Path.Combine(Path.GetDirectoryName(SettingsFile)!, "Local Folders"));
                if (n > 0) brought.Add($"{n} messages from TalkMail's Local Folders");
            }
            catch (Exception ex) { Log.Error(ex, "importing TalkMail Local Folders"); }

        // Below level 6, the calendar, voice, tray and reminder values have not been brought in
        // yet.
        if (s.TalkMailImportLevel < 6)
        {
            try
            {
                // The calendar: TalkMail's account Ids become the address Email Desk
                // files each appointment under.
                string talkCal = Path.Combine(Path.GetDirectoryName(SettingsFile)!, "calendar.json");
                // The calendar is written only when the app has no calendar.json yet, so an
                // existing calendar is never overwritten.
                string desk = Path.Combine(Settings.Dir, "calendar.json");
                if (File.Exists(talkCal) && !File.Exists(desk))
                {
                    var ids = new Dictionary<string, string>();
                    if (root.TryGetProperty("Accounts", out var calendarAccounts) && calendarAccounts.ValueKind == JsonValueKind.Array)
                        foreach (var a in calendarAccounts.EnumerateArray())
                            if (a.TryGetProperty("Id", out var i) && a.TryGetProperty("Email", out var e))
                                ids[i.GetString() ?? ""] = (e.GetString() ?? "").ToLowerInvariant();

                    // The file is parsed as a mutable node tree so AccountId values can be
                    // rewritten in place. A file whose top level isn't an array is ignored.
                    var talk = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(talkCal))
                        as System.Text.Json.Nodes.JsonArray;
                    if (talk is not null)
                    {
                        foreach (var item in talk.OfType<System.Text.Json.Nodes.JsonObject>())
                        {
                            // An Id that isn't in the map is left as it is.
                            string? id = item["AccountId"]?.GetValue<string>();
                            if (id is { Length: > 0 } && ids.TryGetValue(id, out var who))
                                item["AccountId"] = who;
                        }
                        Directory.CreateDirectory(Settings.Dir);
                        File.WriteAllText(desk,
                            talk.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                        // An empty array still writes the file but adds nothing to the summary.
                        if (talk.Count > 0)
                            brought.Add(talk.Count == 1 ? "1 calendar appointment"
                                                        : $"{talk.Count} calendar appointments");
                    }
                }
            }
            catch (Exception ex) { Log.Error(ex, "importing TalkMail's calendar"); }

            // The voice and the tray.
            if (root.TryGetProperty("VoiceMicrophone", out var mic) && mic.ValueKind == JsonValueKind.String)
                s.VoiceMicrophone = mic.GetString() ?? "";
            if (B("VoiceRaw") is { } raw) s.VoiceRaw = raw;
            if (B("VoiceStereo") is { } st) s.VoiceStereo = st;
            if (B("MinimizeToTray") is { } mtt) s.MinimizeToTray = mtt;
            if (B("CloseToTray") is { } ctt) s.CloseToTray = ctt;
            if (B("StartInTray") is { } sit) s.StartInTray = sit;
            if (root.TryGetProperty("DefaultReminderMinutes", out var drm)
                && drm.ValueKind == JsonValueKind.Number)
                s.DefaultReminderMinutes = drm.GetInt32();
        }

        // Speech choices are read on every call, whatever the level.
        ImportSpeech(s, root);

        // Setting the level to 7 marks every step as done. Saving is left to the caller.
        s.TalkMailImportLevel = 7;
        // brought always holds at least the spelling phrase, so this sentence always names
        // something.
        return "Also brought in from TalkMail: " + string.Join(", ", brought) + ".";
    }

    /// <summary>Brings in the speech choices: background speech, and the voice's name,
    /// speed and volume.</summary>
    private static void ImportSpeech(Settings s, JsonElement root)
    {
        // Values are clamped to their ranges; a VoiceRate of 15 becomes 10, and a VoiceVolume of
        // 150 becomes 100.
        if (root.TryGetProperty("BackgroundSpeech", out var bs) && bs.ValueKind == JsonValueKind.Number)
            s.BackgroundSpeech = Math.Clamp(bs.GetInt32(), 0, 2);
        if (root.TryGetProperty("VoiceName", out var vn) && vn.ValueKind == JsonValueKind.String)
            s.VoiceName = vn.GetString() ?? "";
        if (root.TryGetProperty("VoiceRate", out var vr) && vr.ValueKind == JsonValueKind.Number)
            s.VoiceRate = Math.Clamp(vr.GetInt32(), -10, 10);
        if (root.TryGetProperty("VoiceVolume", out var vv) && vv.ValueKind == JsonValueKind.Number)
            s.VoiceVolume = Math.Clamp(vv.GetInt32(), 0, 100);
    }

    /// <summary>Brings in TalkMail's speech choices and anything else newer than the last import.</summary>
    public static string RunExtras(Settings s)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
        // At level 6 or above only the speech choices remain to import. Below 6, the whole Extras
        // pass runs.
        if (s.TalkMailImportLevel >= 6)
        {
            ImportSpeech(s, doc.RootElement);
            s.TalkMailImportLevel = 7;
            s.Save();
            return "Brought in TalkMail's speech choices (File, Options).";
        }
        string result = Extras(s, doc.RootElement);
        s.Save();
        return result;
    }

    /// <summary>
    /// Paragraphs are joined with a blank line using CRLF. With Added holding two addresses, the
    /// count line reads "Brought in 2 addresses from TalkMail, with their saved passwords: ...".
    /// </summary>
    public static string Describe(Result r)
    {
        var lines = new List<string>();
        // The welcome paragraph appears only when at least one address was added.
        if (r.Added.Count > 0)
            lines.Add("Welcome to Email Desk, TalkMail's new name! Email Desk replaces "
                + "TalkMail: all the features you know and love from TalkMail are here, in "
                + "a simpler layout (an Address box, a Folder box and the messages), with "
                + "new things too. Your addresses, passwords, signature, contacts, rules, "
                + "calendar and Local Folders came with you. Press F1 any time for the keys. "
                + "Help, Report a Problem or Suggest a Feature goes straight to Sam.");
        lines.Add(r.Added.Count > 0
            ? $"Brought in {r.Added.Count} address{(r.Added.Count == 1 ? "" : "es")} from TalkMail, "
              + $"with their saved passwords: {string.Join(", ", r.Added)}. "
              + "Their mail is on the servers, so it's all here."
            : "No new addresses came from TalkMail.");
        if (r.Signature)
            lines.Add("TalkMail's signature is now Email Desk's signature (File, Signatures).");
        if (r.Extras.Length > 0)
            lines.Add(r.Extras);
        // Skipped reasons are joined with semicolons because each reason may itself contain
        // commas.
        if (r.Skipped.Count > 0)
            lines.Add("Left out: " + string.Join("; ", r.Skipped) + ".");
        return string.Join("\r\n\r\n", lines);
    }
}
