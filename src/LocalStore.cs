/*
 * Keeps mail as .eml files, one directory per folder under Settings.Dir, with each folder's seen,
 * answered and flagged state in a JSON flags file beside the messages. A message's uid is a hash
 * of its file name. Get, SetFlags, Move and RemoveForGood therefore rescan the folder's files and
 * match each name's hash rather than keeping a uid table. Listing and searching parse only headers
 * and cache them per path against the file's last write time, while flags are applied fresh on
 * every call. POP3 download appends into Inbox, and ImportFrom copies files and flags in from
 * another store directory.
 */
namespace EmailDesk;

/// <summary>Mail kept on this machine — a folder per folder, plus read/flagged flags and a cache of parsed headers kept beside the mail.</summary>
public sealed class LocalStore
{
    /// <summary>
    /// The lock is an instance field, so writers exclude each other only when they share this
    /// instance.
    /// </summary>
    public static readonly LocalStore Instance = new();
    public const string Name = "Local Folders";
    public const string Inbox = "Inbox", Sent = "Sent Items", Deleted = "Deleted Items", Drafts = "Drafts", Junk = "Junk";

    public static string Root => Path.Combine(Settings.Dir, Name);
    static string Dir(string folder) => Path.Combine(Root, Normal(folder));
    /// <summary>
    /// Maps the IMAP name "INBOX" in any letter case to "Inbox"; every other name passes through
    /// unchanged, case included.
    /// </summary>
    static string Normal(string folder) => folder.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? Inbox : folder;

    /// <summary>
    /// Subfolders are searched too, so a single message in a nested user folder makes this true.
    /// </summary>
    public static bool HasMail => Directory.Exists(Root) && Directory.EnumerateFiles(Root, "*.eml", SearchOption.AllDirectories).Any();

    // A message must keep its UID for as long as it lives — replies link to it, the UI selects it, and
    // search results point at it — so the id comes from the message's own file name, never its position.
    static uint IdOf(string file)
    {
        uint h = 2166136261; // FNV-1a
        // Lowercasing first gives "A.eml" and "a.eml" the same id, in line with the
        // case-insensitive cache and flags maps.
        foreach (var c in file.ToLowerInvariant()) { h ^= c; h *= 16777619; }
        // A zero hash is mapped to 1, so no id is ever zero.
        return h == 0 ? 1 : h;
    }

    // read/starred live in a small index next to the mail; ids, subjects and addresses are parsed once and cached
    const string FlagsFile = ".talkmail-flags.json";
    /// <summary>
    /// Guards _cache and the read-modify-write of flags files.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Keyed by full path; Stamp is the file's UTC last write time, and the cached line's flag
    /// values are replaced on every read.
    /// </summary>
    readonly Dictionary<string, (DateTime Stamp, MessageLine Line)> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps file name to flags. A name missing from the map counts as Seen wherever the index is
    /// read, so a message copied in by hand shows as read.
    /// </summary>
    sealed class FlagsIndex { public Dictionary<string, MailKit.MessageFlags> Flags { get; set; } = new(StringComparer.OrdinalIgnoreCase); }

    static FlagsIndex ReadFlags(string folder)
    {
        try
        {
            var p = Path.Combine(Dir(folder), FlagsFile);
            // A file holding the JSON literal null also yields an empty index.
            if (File.Exists(p)) return System.Text.Json.JsonSerializer.Deserialize<FlagsIndex>(File.ReadAllText(p)) ?? new();
        }
        catch (Exception ex) { Log.Error(ex, "ReadFlags"); }
        // A missing or unreadable flags file is logged, not thrown, so every message then reads as
        // Seen until the next write replaces the file.
        return new();
    }
    /// <summary>
    /// Creating the directory first lets Append and Move target a folder that does not exist yet;
    /// the whole file is overwritten.
    /// </summary>
    static void WriteFlags(string folder, FlagsIndex index)
    {
        Directory.CreateDirectory(Dir(folder));
        File.WriteAllText(Path.Combine(Dir(folder), FlagsFile), System.Text.Json.JsonSerializer.Serialize(index));
    }

    /// <summary>
    /// Only .eml files directly in the folder count, not those in subfolders, and bare names are
    /// returned because ids and flag keys both come from the name.
    /// </summary>
    static List<string> Files(string folder) => Directory.Exists(Dir(folder))
        ? Directory.GetFiles(Dir(folder), "*.eml").Select(f => Path.GetFileName(f)!).ToList() : new List<string>();

    /// <summary>
    /// A linear scan hashing every name; a message moved or deleted in the meantime ends in
    /// FileNotFoundException.
    /// </summary>
    static string FileOf(string folder, MailKit.UniqueId uid)
        => Files(folder).FirstOrDefault(f => IdOf(f) == uid.Id) ?? throw new FileNotFoundException("That message isn't in " + folder + " any more.");

    /// <summary>Every folder, with the built-ins always present.</summary>
    public List<FolderInfo> Folders()
    {
        // Recreated on each call, so a built-in folder removed on disk comes back the next time
        // folders are listed.
        foreach (var b in BuiltIn) Directory.CreateDirectory(Dir(b));
        // Nested folders appear as relative paths, e.g. "Projects\Old", listed with name "Old" and
        // shown as "Projects / Old".
        var extra = Directory.GetDirectories(Root, "*", SearchOption.AllDirectories)
            .Select(d => Path.GetRelativePath(Root, d)).Where(r => !BuiltIn.Contains(r, StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.CurrentCultureIgnoreCase);
        return BuiltIn.Concat(extra).Select(f => new FolderInfo(f, Path.GetFileName(f), AttributesOf(f), f.Replace("\\", " / "))).ToList();
    }
    static readonly string[] BuiltIn = { Inbox, Sent, Drafts, Deleted, Junk };

    /// <summary>
    /// Matches the exact constant spelling; user folders get no attributes.
    /// </summary>
    internal static MailKit.FolderAttributes AttributesOf(string f) => f switch { Sent => MailKit.FolderAttributes.Sent, Deleted => MailKit.FolderAttributes.Trash, Drafts => MailKit.FolderAttributes.Drafts, Junk => MailKit.FolderAttributes.Junk, _ => 0 };

    MessageLine LineOf(string folder, string file, MailKit.MessageFlags flags)
    {
        var path = Path.Combine(Dir(folder), file);
        // The stamp is read before the lock; rewriting a file changes it and forces a fresh parse.
        var stamp = File.GetLastWriteTimeUtc(path);
        MessageLine line;
        // Header parsing runs inside the lock, so concurrent listings take turns reading files.
        lock (_gate)
            if (_cache.TryGetValue(path, out var c) && c.Stamp == stamp) line = c.Line;
            else
            {
                using var s = File.OpenRead(path);
                var headers = MimeKit.HeaderList.Load(s);
                // Takes the first mailbox of From; a missing or unparsable header yields "(unknown
                // sender)" and an empty address.
                var from = MimeKit.InternetAddressList.TryParse(headers[MimeKit.HeaderId.From] ?? "", out var fr) ? fr.Mailboxes.FirstOrDefault() : null;
                // Without a parsable Date header the file's local creation time is used.
                if (!MimeKit.Utils.DateUtils.TryParse(headers[MimeKit.HeaderId.Date] ?? "", out var date)) date = File.GetCreationTime(path);
                var messageId = headers[MimeKit.HeaderId.MessageId] ?? "";
                var contentType = headers[MimeKit.HeaderId.ContentType] ?? "";
                // The bool values for seen and answered are placeholders overwritten below; the
                // third is true only when the top-level Content-Type contains multipart/mixed, and
                // the size is the file's byte length.
                line = new MessageLine(
                    new MailKit.UniqueId(IdOf(file)),
                    from?.Name is { Length: > 0 } n ? n : from?.Address ?? "(unknown sender)", from?.Address ?? "",
                    string.IsNullOrWhiteSpace(headers[MimeKit.HeaderId.Subject]) ? "(no subject)" : headers[MimeKit.HeaderId.Subject]!.Trim(),
                    date, true, false, contentType.Contains("multipart/mixed", StringComparison.OrdinalIgnoreCase), messageId.Trim('<', '>', ' '), (ulong)new FileInfo(path).Length);
                _cache[path] = (stamp, line);
            }
        // The cache keeps a flag-free line, so flag changes never need to invalidate it.
        return line with { Seen = flags.HasFlag(MailKit.MessageFlags.Seen), Answered = flags.HasFlag(MailKit.MessageFlags.Answered), Flagged = flags.HasFlag(MailKit.MessageFlags.Flagged) };
    }

    /// <summary>The folder's messages, newest first, with totals — fast for thousands (no body parsing).</summary>
    public (List<MessageLine> Page, int Total, int Unread) List(string folder, int count)
    {
        var flags = ReadFlags(folder);
        // Every file is parsed or taken from the cache before sorting, so Total and Unread cover
        // the whole folder while Page holds only the newest count lines; a count of 0 gives an
        // empty page.
        var all = Files(folder).Select(f => LineOf(folder, f, flags.Flags.GetValueOrDefault(f, MailKit.MessageFlags.Seen)))
            .OrderByDescending(l => l.Date).ToList();
        return (all.Take(count).ToList(), all.Count, all.Count(l => !l.Seen));
    }

    /// <summary>
    /// int.MaxValue makes the page the whole folder.
    /// </summary>
    public List<MessageLine> UnreadInbox() => List(Inbox, int.MaxValue).Page.Where(l => !l.Seen).ToList();

    /// <summary>The whole message, opened from its file on demand.</summary>
    public MimeKit.MimeMessage Get(string folder, MailKit.UniqueId uid, bool markRead)
    {
        var file = FileOf(folder, uid);
        var message = MimeKit.MimeMessage.Load(Path.Combine(Dir(folder), file));
        // Marked only after the load succeeds, so a message that fails to open stays unread.
        if (markRead) SetFlags(folder, new[] { uid }, MailKit.MessageFlags.Seen, true);
        return message;
    }

    /// <summary>
    /// Uids with no matching file are ignored, and the flags file is rewritten even when nothing
    /// matched.
    /// </summary>
    public void SetFlags(string folder, IList<MailKit.UniqueId> uids, MailKit.MessageFlags flag, bool on)
    {
        lock (_gate)
        {
            var index = ReadFlags(folder);
            foreach (var f in Files(folder).Where(f => uids.Any(u => u.Id == IdOf(f))))
            {
                // Example: a file with no entry, cleared of Seen, gets an explicit None entry and
                // reads as unread from then on.
                var cur = index.Flags.GetValueOrDefault(f, MailKit.MessageFlags.Seen);
                index.Flags[f] = on ? cur | flag : cur & ~flag;
            }
            WriteFlags(folder, index);
        }
    }

    /// <summary>Stores an already-formed message into a folder.</summary>
    public MailKit.UniqueId Append(string folder, MimeKit.MimeMessage message, MailKit.MessageFlags flags)
    {
        folder = Normal(folder);
        Directory.CreateDirectory(Dir(folder));
        // date + a short random suffix
        var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..8]}.eml";
        // The name is the UTC time to the millisecond plus eight hex digits of a GUID, and the
        // returned uid is derived from it.
        message.WriteTo(Path.Combine(Dir(folder), name));
        // The given flags are stored explicitly, so 0 leaves the message unread; POP3 download
        // passes 0.
        lock (_gate) { var index = ReadFlags(folder); index.Flags[name] = flags; WriteFlags(folder, index); }
        return new MailKit.UniqueId(IdOf(name));
    }

    public IList<MailKit.UniqueId> Move(string from, IList<MailKit.UniqueId> uids, string to, bool copy = false)
    {
        from = Normal(from); to = Normal(to);
        var moved = new List<MailKit.UniqueId>();
        lock (_gate)
        {
            // Both indexes are read once and written once after the loop, under the lock.
            var src = ReadFlags(from); var dst = ReadFlags(to);
            Directory.CreateDirectory(Dir(to));
            foreach (var f in Files(from).Where(f => uids.Any(u => u.Id == IdOf(f))))
            {
                var name = f;
                // On a name clash the moved file gets a four-hex suffix, e.g. "a.eml" becomes
                // "a-1f3c.eml", and so a new uid; callers must use the returned ids for the
                // destination.
                if (File.Exists(Path.Combine(Dir(to), name))) name = Path.GetFileNameWithoutExtension(f) + "-" + Guid.NewGuid().ToString("N")[..4] + ".eml";
                if (copy) File.Copy(Path.Combine(Dir(from), f), Path.Combine(Dir(to), name));
                else File.Move(Path.Combine(Dir(from), f), Path.Combine(Dir(to), name));
                // Flags travel with the message; a missing source entry becomes an explicit Seen.
                dst.Flags[name] = src.Flags.GetValueOrDefault(f, MailKit.MessageFlags.Seen);
                // A copy leaves the source entry in place, and the source index is then not
                // rewritten.
                if (!copy) src.Flags.Remove(f);
                moved.Add(new MailKit.UniqueId(IdOf(name)));
            }
            WriteFlags(to, dst);
            if (!copy) WriteFlags(from, src);
        }
        // Ids come in source file order, not in the order uids were given.
        return moved;
    }

    /// <summary>
    /// Null uids means every message in the folder; a file that fails to delete is logged, keeps
    /// its flag entry and is not counted.
    /// </summary>
    public int RemoveForGood(string folder, IList<MailKit.UniqueId>? uids)
    {
        var removed = 0;
        lock (_gate)
        {
            var index = ReadFlags(folder);
            foreach (var f in Files(folder).Where(f => uids == null || uids.Any(u => u.Id == IdOf(f))))
                try { File.Delete(Path.Combine(Dir(folder), f)); index.Flags.Remove(f); removed++; }
                catch (Exception ex) { Log.Error(ex, "RemoveForGood"); }
            WriteFlags(folder, index);
        }
        return removed;
    }

    /// <summary>Moves messages to Deleted Items; deleting from Deleted Items removes them for good.</summary>
    public (string, IList<MailKit.UniqueId>) Delete(string folder, IList<MailKit.UniqueId>? uids)
    {
        folder = Normal(folder);
        // Null means every message, so Delete(folder, null) empties the folder.
        uids ??= new List<MailKit.UniqueId>(Files(folder).Select(f => new MailKit.UniqueId(IdOf(f))));
        // Nothing remains anywhere, so an empty folder name and no ids come back.
        if (folder.Equals(Deleted, StringComparison.OrdinalIgnoreCase)) { RemoveForGood(folder, uids); return ("", new List<MailKit.UniqueId>()); }
        // Returns the destination and the ids the messages have there.
        return (Deleted, Move(folder, uids, Deleted));
    }

    public MailKit.UniqueId? FindById(string folder, string messageId)
    {
        // Trimmed the same way LineOf stores ids, and compared case-insensitively; null when no
        // file matches.
        var id = messageId.Trim('<', '>', ' ');
        var flags = ReadFlags(folder);
        return Files(folder).Select(f => LineOf(folder, f, flags.Flags.GetValueOrDefault(f, MailKit.MessageFlags.Seen))).FirstOrDefault(l => l.MessageId.Equals(id, StringComparison.OrdinalIgnoreCase))?.Uid;
    }

    public string CreateFolder(string name)
    {
        // Invalid file name characters are dropped, directory separators among them, so "a/b"
        // becomes the single folder "ab".
        var clean = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
        Directory.CreateDirectory(Dir(clean));
        return clean;
    }

    public string RenameFolder(string folder, string newName)
    {
        // The check runs on the normalized name in any case, so "INBOX" is refused as well.
        if (BuiltIn.Contains(Normal(folder), StringComparer.OrdinalIgnoreCase)) throw new IOException("Inbox, Sent Items, Drafts, Deleted Items and Junk can't be renamed.");
        var clean = string.Concat(newName.Split(Path.GetInvalidFileNameChars())).Trim();
        // The folder stays under its parent: renaming "Projects\Old" to "New" gives
        // "Projects\New".
        Directory.Move(Dir(folder), Path.Combine(Path.GetDirectoryName(Dir(folder))!, clean));
        return Path.GetRelativePath(Root, Path.Combine(Path.GetDirectoryName(Dir(folder))!, clean));
    }

    public bool DeleteFolder(string folder)
    {
        if (BuiltIn.Contains(Normal(folder), StringComparer.OrdinalIgnoreCase)) throw new IOException("Inbox, Sent Items, Drafts, Deleted Items and Junk can't be deleted.");
        // Recursive, so subfolders, messages and the flags file all go.
        Directory.Delete(Dir(folder), true);
        return true;
    }

    /// <summary>
    /// Maps special folders to the built-in names; any other kind gives null.
    /// </summary>
    public static string? Special(MailKit.SpecialFolder s) => s switch
    {
        MailKit.SpecialFolder.Trash => Deleted, MailKit.SpecialFolder.Junk => Junk, MailKit.SpecialFolder.Sent => Sent, MailKit.SpecialFolder.Drafts => Drafts, _ => null,
    };

    /// <summary>Searches everything stored. Subject and sender first; bodies too when that finds nothing.</summary>
    public List<(string Folder, MessageLine Line)> Search(string text, IList<string> folders)
    {
        var hits = new List<(string Folder, MessageLine Line)>();
        // The body fallback is decided per message: a file whose subject and sender both miss is
        // loaded whole and its body text searched.
        foreach (var folder in folders)
        {
            var flags = ReadFlags(folder);
            foreach (var file in Files(folder))
            {
                var line = LineOf(folder, file, flags.Flags.GetValueOrDefault(file, MailKit.MessageFlags.Seen));
                var found = line.Subject.Contains(text, StringComparison.CurrentCultureIgnoreCase) || line.From.Contains(text, StringComparison.CurrentCultureIgnoreCase) || line.FromAddress.Contains(text, StringComparison.CurrentCultureIgnoreCase);
                // A message that fails to load or yield its body is counted as no match.
                if (!found) try { found = MessageText.Body(MimeKit.MimeMessage.Load(Path.Combine(Dir(folder), file))).Contains(text, StringComparison.CurrentCultureIgnoreCase); } catch (Exception) { }
                if (found) hits.Add((folder, line));
            }
        }
        // Matches from all folders are sorted together, and only the newest 300 are kept.
        return hits.OrderByDescending(x => x.Line.Date).Take(300).ToList();
    }

    public int MarkAllRead(string folder)
    {
        // The count returned is how many were unread before marking.
        var uids = List(folder, int.MaxValue).Page.Where(l => !l.Seen).Select(l => l.Uid).ToList();
        if (uids.Count > 0) SetFlags(folder, uids, MailKit.MessageFlags.Seen, true);
        return uids.Count;
    }

    public int MoveBlocked(List<string> blocked)
    {
        // Only unread Inbox mail is checked; an empty sender address is replaced by a placeholder
        // so a MailboxAddress can still be built.
        var uids = UnreadInbox().Where(l => Blocking.IsBlocked([new MimeKit.MailboxAddress(l.From, l.FromAddress.Length > 0 ? l.FromAddress : "unknown@invalid")], blocked)).Select(l => l.Uid).ToList();
        if (uids.Count > 0) Move(Inbox, uids, Deleted);
        return uids.Count;
    }

    // ---------------------------------------------------------------- POP3

    /// <summary>Downloads the messages not fetched before into the Inbox and removes from the server what the account's settings say to.</summary>
    public async Task<List<MailKit.UniqueId>> DownloadPop3Async(MailAccount a, Settings s, CancellationToken cancel = default)
    {
        var got = new List<MailKit.UniqueId>();
        // Timeout is in milliseconds, two minutes per operation.
        using var pop = new MailKit.Net.Pop3.Pop3Client { Timeout = 120_000 };
        // Port 995 means TLS from the start. Any other port needs STARTTLS, so the password is
        // never sent unencrypted.
        await pop.ConnectAsync(a.ImapHost, a.ImapPort, MailService.Security(a.ImapPort), cancel);
        // With no stored credential an empty password is tried.
        await pop.AuthenticateAsync(a.Login, CredentialStore.Read(MailService.CredentialName(a.Email)) ?? "", cancel);

        // Without UIDL, positions become keys "n0", "n1", and so on.
        IList<string> uids = pop.Capabilities.HasFlag(MailKit.Net.Pop3.Pop3Capabilities.UIDL) ? await pop.GetMessageUidsAsync(cancel) : Enumerable.Range(0, pop.Count).Select(e => "n" + e).ToList();
        var remove = new List<int>();
        for (var i = 0; i < uids.Count; i++)
        {
            var uid = uids[i];
            // A known uid is not downloaded again; when holds its first download time.
            if (!a.PopDownloaded.TryGetValue(uid, out var when))
            {
                var message = await pop.GetMessageAsync(i, cancel);
                got.Add(Append(Inbox, message, 0));
                a.PopDownloaded[uid] = when = DateTime.Now;
                // continue skips the age check, since the message is already queued for removal.
                if (!a.LeaveOnServer) { remove.Add(i); continue; }
            }
            // Mail a rule deleted from the server since the last download is found by its Message-ID.
            else if (a.PopRemove.Count > 0 && a.PopRemove.Contains(((await pop.GetMessageHeadersAsync(i, cancel))[MimeKit.HeaderId.MessageId] ?? "").Trim('<', '>', ' '))) remove.Add(i);
            // Example: with RemoveAfterDays 7, a message first downloaded ten days ago is queued;
            // 0 turns age removal off.
            if (a.LeaveOnServer && a.RemoveAfterDays > 0 && when < DateTime.Now.AddDays(-a.RemoveAfterDays)) remove.Add(i);
        }
        // Distinct, because a message can be queued by both a rule and its age; POP3 only marks
        // deletions, so the indexes stay valid during the session.
        foreach (var i in remove.Distinct()) await pop.DeleteMessageAsync(i, cancel);
        var onServer = new HashSet<string>(uids);
        // Forgets keys no longer on the server and those just deleted; an unknown key's IndexOf is
        // -1 and never matches.
        foreach (var k in a.PopDownloaded.Keys.Where(k => !onServer.Contains(k) || remove.Contains(uids.IndexOf(k))).ToList()) a.PopDownloaded.Remove(k);
        // Without UIDL the messages kept close up behind the ones deleted, so their keys move down
        // to the positions they have at the next download.
        if (!pop.Capabilities.HasFlag(MailKit.Net.Pop3.Pop3Capabilities.UIDL) && remove.Count > 0)
        {
            // Example: of n0, n1 and n2 with n1 deleted, n0 and n2's times are kept and renumbered
            // as n0 and n1.
            var kept = uids.Where(a.PopDownloaded.ContainsKey).Select(k => a.PopDownloaded[k]).ToList();
            a.PopDownloaded.Clear();
            for (var i = 0; i < kept.Count; i++) a.PopDownloaded["n" + i] = kept[i];
        }
        // Passing true sends QUIT, which is when the server carries out the marked deletions.
        await pop.DisconnectAsync(true, cancel);
        // Settings are saved only when something changed, so PopDownloaded survives restarts. What
        // rules marked for removal has been looked for on the server now, found or not.
        if (got.Count > 0 || remove.Count > 0 || a.PopRemove.Count > 0) { a.PopRemove.Clear(); s.Save(); }
        return got;
    }

    // ---------------------------------------------------------------- migration

    /// <summary>Copies a previous local store (folders, messages and their flags) into this one, missing messages only. Returns how many were imported.</summary>
    public static int ImportFrom(string talkMailLocal)
    {
        // A missing source gives 0 imported.
        if (!Directory.Exists(talkMailLocal)) return 0;
        int added = 0;
        foreach (var dir in new[] { talkMailLocal }.Concat(Directory.GetDirectories(talkMailLocal, "*", SearchOption.AllDirectories)))
        {
            var relative = Path.GetRelativePath(talkMailLocal, dir);
            // The source root itself is skipped, so .eml files lying directly in it are not
            // imported.
            if (relative == ".") continue;
            // Only a top-level "Outbox" is renamed to "TalkMail Outbox"; an Outbox nested deeper
            // keeps its name.
            var target = Path.Combine(Root, relative.Equals("Outbox", StringComparison.OrdinalIgnoreCase) ? "TalkMail Outbox" : relative);
            var files = Directory.GetFiles(dir, "*.eml");
            if (files.Length == 0) continue;
            Directory.CreateDirectory(target);
            // Unreadable source flags are ignored, and the imported messages then default to Seen.
            var index = new FlagsIndex { };
            try
            {
                var sp = Path.Combine(dir, FlagsFile);
                if (File.Exists(sp)) index = System.Text.Json.JsonSerializer.Deserialize<FlagsIndex>(File.ReadAllText(sp)) ?? new();
            }
            catch (Exception) { }
            // Back to a Root-relative folder name so ReadFlags and WriteFlags resolve the same
            // directory.
            var folder = Path.GetRelativePath(Root, target);
            var flags = ReadFlags(folder);
            foreach (var source in files)
            {
                var name = Path.GetFileName(source);
                // Files already present by name are skipped, which lets a repeated import add only
                // missing messages.
                if (!File.Exists(Path.Combine(target, name)))
                {
                    File.Copy(source, Path.Combine(target, name));
                    flags.Flags[name] = index.Flags.GetValueOrDefault(name, MailKit.MessageFlags.Seen);
                    added++;
                }
            }
            // Rewritten even when nothing was added, and without taking the instance lock.
            WriteFlags(folder, flags);
        }
        return added;
    }
}
