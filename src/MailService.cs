using System.IO.Compression;
using System.Runtime.CompilerServices;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using DateTime = System.DateTime;
using MessageFlags = MailKit.MessageFlags;
using SpecialFolder = MailKit.SpecialFolder;
using StringSplitOptions = System.StringSplitOptions;

namespace EmailDesk;

/// <summary>Talks to one mail account, one command at a time.</summary>
/// <remarks>
/// <para>A single <see cref="ImapClient"/> must only ever run one command at a time.
/// The background check and the window both want the server, so every operation goes
/// through <see cref="RunAsync{T}"/>, which makes whoever arrives second wait.</para>
///
/// <para>The connection is kept open between commands; when it has been idle for a while
/// the next command checks it, and reconnects and signs in again if it has gone.</para>
/// </remarks>
public sealed class MailService : IDisposable
{
    public MailAccount Account { get; }

    /// <summary>True for a <see cref="MailAccount.IsLocal"/> address - the files are the mailbox.</summary>
    public bool IsLocal => _local != null;

    /// <summary>The account's e-mail address.</summary>
    public string Address => Account.Email;

    /// <summary>The local store, for local and POP3 accounts; null for IMAP ones.</summary>
    private readonly LocalStore? _local;

    /// <summary>Special folders already found, per connection.</summary>
    private static readonly ConditionalWeakTable<ImapClient, Dictionary<SpecialFolder, IMailFolder>> Specials = new();

    private readonly ImapClient _imap;
    private readonly SemaphoreSlim _gate;
    private DateTime _lastUsed;

    public MailService(MailAccount account)
    {
        Account = account;
        // POP3 mail is downloaded into the same local store as local accounts, so both take the
        // _local branch in every method below.
        _local = account.IsLocal || account.Pop3 ? LocalStore.Instance : null;
        _imap = new ImapClient { Timeout = 60000 };
        _gate = new SemaphoreSlim(1, 1);
        _lastUsed = DateTime.MinValue;
    }

    /// <summary>The key the account's password is saved under.</summary>
    public static string CredentialName(string address) => "EmailDesk:" + address.ToLowerInvariant();

    /// <summary>SSL from the start on the implicit-TLS ports, STARTTLS everywhere else.</summary>
    internal static SecureSocketOptions Security(int port) =>
        port is 465 or 993 or 995 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

    private string Password =>
        CredentialStore.Read(CredentialName(Address))
        ?? throw new AuthenticationException("No password is saved for " + Address + ". Choose File, Add an Address and type it again.");

    /// <summary>
    /// Opens a folder read-write, or, when it already is, just sends a NOOP so the folder
    /// stays selected and the server reports anything that arrived in the meantime.
    /// </summary>
    public static async Task KeepOpenAsync(ImapClient imap, IMailFolder f, CancellationToken cancel)
    {
        // A folder open read-only is reopened read-write, because flags, moves and expunges need
        // write access.
        if (f.IsOpen && f.Access == FolderAccess.ReadWrite)
        {
            await imap.NoOpAsync(cancel);
            return;
        }

        await f.OpenAsync(FolderAccess.ReadWrite, cancel);
    }

    /// <summary>Run one command against the live connection and remember when it finished.</summary>
    public async Task<T> RunAsync<T>(Func<ImapClient, Task<T>> work, CancellationToken cancel = default)
    {
        await _gate.WaitAsync(cancel);
        // The gate is taken before the try, so a cancel while waiting leaves nothing to release.
        // Release sits in finally, so a command that throws never leaves the gate held and the
        // next caller can still get in.
        try { return await work(await ImapAsync(cancel)); }
        // A connection that went away (timeout, server reboot) is simply redone once.
        catch (Exception e) when (e is IOException or ServiceNotConnectedException or ImapProtocolException
                               or System.Net.Sockets.SocketException or TimeoutException)
        {
            Log.Info($"{Address}: reconnecting after {e.GetType().Name}");
            try { await _imap.DisconnectAsync(false, cancel); } catch (Exception) { }
            return await work(await ImapAsync(cancel));
        }
        finally { _lastUsed = DateTime.UtcNow; _gate.Release(); }
    }

    private async Task<ImapClient> ImapAsync(CancellationToken cancel)
    {
        // A connection idle for more than 45 seconds may have been dropped by the server:
        // a quick NOOP finds out, and a dead one is closed so it's opened again below.
        if (_imap.IsConnected && DateTime.UtcNow - _lastUsed > TimeSpan.FromSeconds(45))
        {
            int normal = _imap.Timeout;
            try
            {
                // A short probe timeout (8 s, not the normal 60 s), so checking a stale connection
                // doesn't hold up the window for a minute.
                _imap.Timeout = 8000;
                await _imap.NoOpAsync(cancel);
            }
            catch (Exception e) when (e is not OperationCanceledException || !cancel.IsCancellationRequested)
            {
                Log.Info($"{Address}: idle connection was dead ({e.GetType().Name}), reconnecting");
                try { await _imap.DisconnectAsync(false); } catch (Exception) { }
            }
            finally { _imap.Timeout = normal; }
        }

        if (!_imap.IsConnected)
            await _imap.ConnectAsync(Account.ImapHost, Account.ImapPort, Security(Account.ImapPort), cancel);

        if (!_imap.IsAuthenticated)
            await _imap.AuthenticateAsync(Account.Login, Password, cancel);

        return _imap;
    }

    private static bool LocalDo(Action a)
    {
        a();
        return true;
    }

    private static bool LocalDo<T>(Func<T> f)
    {
        f();
        return true;
    }

    private (string Folder, UniqueId? Uid) LocalDelete(string folder, UniqueId uid)
    {
        var (to, moved) = _local!.Delete(folder, [uid]);
        // The local store reports no destination Uid when it purged rather than moved. That
        // becomes null, as in the IMAP path.
        return (to, moved.Count > 0 ? (UniqueId?)moved[0] : null);
    }

    /// <summary>Signs in to the incoming and the outgoing server once, to check an account's settings.</summary>
    public static async Task TestAsync(MailAccount a, string password, CancellationToken cancel = default)
    {
        if (a.Pop3)
        {
            using var pop = new Pop3Client { Timeout = 30000 };
            // The POP3 server is stored in the ImapHost and ImapPort fields. Off port 995 it needs
            // STARTTLS, as IMAP does, so the password never goes out unencrypted.
            try { await pop.ConnectAsync(a.ImapHost, a.ImapPort, Security(a.ImapPort), cancel); }
            catch (Exception e) when (e is not OperationCanceledException) { throw new IOException($"Couldn't reach the incoming (POP3) server {a.ImapHost}: {e.Message}", e); }
            // Sign-in errors pass through as they are. Only failures to connect are rewrapped as
            // IOException naming the server.
            await pop.AuthenticateAsync(a.Login, password, cancel);
            await pop.DisconnectAsync(true, cancel);
        }
        else
        {
            using var imap = new ImapClient { Timeout = 30000 };
            try
            {
                await imap.ConnectAsync(a.ImapHost, a.ImapPort, Security(a.ImapPort), cancel);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                throw new IOException($"Couldn't reach the incoming mail server {a.ImapHost}: {e.Message}", e);
            }
            await imap.AuthenticateAsync(a.Login, password, cancel);
            await imap.DisconnectAsync(true, cancel);
        }

        // The outgoing server is checked for both account kinds, after the incoming one succeeds.
        using var smtp = new SmtpClient { Timeout = 30000 };
        try
        {
            await smtp.ConnectAsync(a.SmtpHost, a.SmtpPort, Security(a.SmtpPort), cancel);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            throw new IOException($"Couldn't reach the outgoing mail server {a.SmtpHost}: {e.Message}", e);
        }
        await smtp.AuthenticateAsync(a.Login, password, cancel);
        await smtp.DisconnectAsync(true, cancel);
    }

    /// <summary>True when the text parses as an address whose domain has a dot.</summary>
    public static bool LooksLikeAddress(string address)
    {
        return MailboxAddress.TryParse(address.Trim(), out var a) && a.Address.Contains('@') && a.Address.Split('@')[1].Contains('.');
    }

    /// <summary>
    /// Moves messages into another folder.
    /// Returns the destination's new numbers, in order, when the server says.
    /// </summary>
    public Task<IList<UniqueId>> MoveToAsync(string fromFolder, IList<UniqueId> uids, string toFolder, CancellationToken cancel = default)
    {
        if (_local != null)
            return Task.FromResult(_local.Move(fromFolder, uids, toFolder, copy: false));

        // MailKit sends UID MOVE and falls back to copying and deleting on its own.
        return RunAsync<IList<UniqueId>>(async imap =>
        {
            var from = await imap.GetFolderAsync(fromFolder, cancel);
            var to = await imap.GetFolderAsync(toFolder, cancel);
            await KeepOpenAsync(imap, from, cancel);
            var r = await from.MoveToAsync(uids, to, cancel);
            return new List<UniqueId>(r.Destination);
        }, cancel);
    }

    /// <summary>
    /// Searches the given folders for text in the subject, the sender or the body,
    /// newest first and at most 300. Folders whose search fails are skipped.
    /// </summary>
    public Task<List<(string Folder, MessageLine Msg)>> SearchAsync(string text, IList<string> folders, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.Search(text, folders));

        return RunAsync(async imap =>
        {
            var all = new List<(string Folder, MessageLine Msg)>();
            var query = SearchQuery.SubjectContains(text).Or(SearchQuery.FromContains(text)).Or(SearchQuery.BodyContains(text));
            foreach (string name in folders)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    var folder = await imap.GetFolderAsync(name, cancel);
                    await KeepOpenAsync(imap, folder, cancel);
                    var found = await folder.SearchAsync(query, cancel);
                    if (found.Count > 0)
                    {
                        // Only the newest 300 hits are fetched; the list is capped at 300 anyway.
                        var chunk = found.Skip(Math.Max(0, found.Count - 300)).ToList();
                        foreach (var m in await folder.FetchAsync(chunk, MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.UniqueId, cancel))
                        {
                            var from = m.Envelope?.From?.Mailboxes.FirstOrDefault();
                            all.Add((name, new MessageLine(m.UniqueId,
                                string.IsNullOrEmpty(from?.Name) ? from?.Address ?? "(unknown sender)" : from.Name,
                                from?.Address ?? "",
                                string.IsNullOrWhiteSpace(m.Envelope?.Subject) ? "(no subject)" : m.Envelope.Subject.Trim(),
                                m.Envelope?.Date ?? m.InternalDate ?? DateTimeOffset.Now,
                                m.Flags?.HasFlag(MessageFlags.Seen) ?? true,
                                m.Flags?.HasFlag(MessageFlags.Answered) ?? false,
                                false,
                                m.Envelope?.MessageId ?? "",
                                0,
                                false)));
                        }
                    }
                }
                catch (Exception e) when (e is not OperationCanceledException and not IOException and not ServiceNotConnectedException)
                {
                    Log.Error(e, $"searching {name}");
                }
            }
            return all.OrderByDescending(f => f.Msg.Date).Take(300).ToList();
        }, cancel);
    }

    /// <summary>Stores a draft in the account's own Drafts folder, replacing an earlier copy if given.</summary>
    public Task<string> SaveDraftAsync(MimeMessage message, (string Folder, UniqueId Uid)? old, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDraft(message, old));

        return RunAsync(async imap =>
        {
            var drafts = await SpecialAsync(imap, SpecialFolder.Drafts, ["Drafts", "Draft"], cancel)
                ?? throw new IOException("This address has no Drafts folder.");
            // The new copy is appended before the old one is removed. If the append fails the
            // earlier draft is still there. If the removal fails there are two copies rather than
            // none.
            await drafts.AppendAsync(message, MessageFlags.Draft | MessageFlags.Seen, cancel);
            if (old != null)
                await RemoveForGoodAsync(imap, old.Value.Folder, old.Value.Uid, cancel);
            return drafts.FullName;
        }, cancel);
    }

    /// <summary>Removes an earlier copy of a draft the window is replacing.</summary>
    public Task DeleteDraftAsync(string folder, UniqueId uid, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.RemoveForGood(folder, [uid]));

        return RunAsync(async imap =>
        {
            await RemoveForGoodAsync(imap, folder, uid, cancel);
            return true;
        }, cancel);
    }

    /// <summary>Stores a draft in the local Drafts folder and drops the copy it replaces.</summary>
    private string LocalDraft(MimeMessage message, (string Folder, UniqueId Uid)? old)
    {
        _local!.Append("Drafts", message, MessageFlags.Draft | MessageFlags.Seen);
        if (old != null) _local.RemoveForGood(old.Value.Folder, [old.Value.Uid]);
        return "Drafts";
    }

    public static Task<IMailFolder?> FindSpecialAsync(ImapClient imap, SpecialFolder special, string[] names, CancellationToken cancel)
        => SpecialAsync(imap, special, names, cancel);

    /// <summary>Purges a message from an IMAP account for good.</summary>
    private static async Task RemoveForGoodAsync(ImapClient imap, string folderName, UniqueId uid, CancellationToken cancel)
    {
        var folder = await imap.GetFolderAsync(folderName, cancel);
        await KeepOpenAsync(imap, folder, cancel);
        await folder.AddFlagsAsync(uid, MessageFlags.Deleted, true, cancel);
        // UID EXPUNGE removes just these copies; the standard expunge
        // removes what's marked deleted in the whole folder.
        if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus))
            await folder.ExpungeAsync([uid], cancel);
        else
            await folder.ExpungeAsync(cancel);
    }

    /// <summary>Moves unread Inbox messages from blocked senders to Trash. Returns how many.</summary>
    public Task<int> MoveBlockedAsync(List<string> blocked, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.MoveBlocked(blocked));

        return RunAsync(async imap =>
        {
            // With no blocked senders nothing is searched. Without a Trash folder nothing is moved
            // and 0 is returned. Only unread Inbox mail is checked.
            if (blocked.Count == 0) return 0;
            var inbox = imap.Inbox;
            var trash = await SpecialAsync(imap, SpecialFolder.Trash, ["Trash", "Deleted Items", "Deleted Messages"], cancel);
            if (trash == null) return 0;

            await KeepOpenAsync(imap, inbox, cancel);
            var ids = await inbox.SearchAsync(SearchQuery.NotSeen, cancel);
            var hit = new List<UniqueId>();
            if (ids.Count > 0)
                foreach (var m in await inbox.FetchAsync(ids, MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId, cancel))
                    if (m.Envelope?.From != null && Blocking.IsBlocked(m.Envelope.From.Mailboxes, blocked))
                        hit.Add(m.UniqueId);
            if (hit.Count > 0)
                await inbox.MoveToAsync(hit, trash, cancel);
            return hit.Count;
        }, cancel);
    }

    /// <summary>Sets or clears one flag on several messages.</summary>
    public Task<bool> SetFlagsAsync(string folderName, IList<UniqueId> uids, MessageFlags flag, bool on, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDo(() => _local.SetFlags(folderName, uids, flag, on)));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);
            if (on) await folder.AddFlagsAsync(uids, flag, true, cancel);
            else await folder.RemoveFlagsAsync(uids, flag, true, cancel);
            return true;
        }, cancel);
    }

    /// <summary>Marks every unread message in a folder as read on the server. Returns how many it had.</summary>
    public Task<int> MarkAllReadAsync(string folderName, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.MarkAllRead(folderName));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);
            var unread = await folder.SearchAsync(SearchQuery.NotSeen, cancel);
            if (unread.Count > 0) await folder.AddFlagsAsync(unread, MessageFlags.Seen, true, cancel);
            // The count is taken before marking, so it is how many were unread, 0 for a folder
            // with none.
            return unread.Count;
        }, cancel);
    }

    /// <summary>Copies messages to another folder.</summary>
    public Task<bool> CopyToAsync(string fromFolder, IList<UniqueId> uids, string toFolder, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDo(() => _local.Move(fromFolder, uids, toFolder, copy: true)));

        return RunAsync(async imap =>
        {
            var from = await imap.GetFolderAsync(fromFolder, cancel);
            var to = await imap.GetFolderAsync(toFolder, cancel);
            await KeepOpenAsync(imap, from, cancel);
            await from.CopyToAsync(uids, to, cancel);
            return true;
        }, cancel);
    }

    /// <summary>Permanently removes every message in a folder (empty Trash / Junk). Returns the count.</summary>
    public Task<int> EmptyFolderAsync(string folderName, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.RemoveForGood(folderName, null));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);
            var uids = await folder.SearchAsync(SearchQuery.All, cancel);
            // An empty folder sends no STORE or EXPUNGE and returns 0.
            if (uids.Count > 0)
            {
                await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, cancel);
                if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                    await folder.ExpungeAsync(uids, cancel);
                else
                    await folder.ExpungeAsync(cancel);
            }
            return uids.Count;
        }, cancel);
    }

    /// <summary>The full name of one of the account's special folders, or null when it has none.</summary>
    public Task<string?> SpecialNameAsync(SpecialFolder special, string[] names, CancellationToken cancel = default)
    {
        // Local and POP3 accounts use fixed folder names, so the names argument is not used there.
        if (_local != null) return Task.FromResult((string?)LocalStore.Special(special));

        return RunAsync(async imap =>
            (await SpecialAsync(imap, special, names, cancel))?.FullName,
            cancel);
    }

    /// <summary>Renames a folder.</summary>
    public Task<string?> RenameFolderAsync(string folderName, string newName, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.RenameFolder(folderName, newName));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await folder.RenameAsync(folder.ParentFolder, newName, cancel);
            return (string?)folder.FullName;   // the new name, otherwise the stored path goes stale
        }, cancel);
    }

    /// <summary>Deletes a folder.</summary>
    public Task<bool> DeleteFolderAsync(string folderName, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.DeleteFolder(folderName));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            // A refused unsubscribe doesn't stop the delete.
            try { await folder.UnsubscribeAsync(cancel); } catch (Exception) { }
            await folder.DeleteAsync(cancel);
            return true;
        }, cancel);
    }

    /// <summary>Creates a top-level folder and subscribes to it.</summary>
    public Task<string?> CreateFolderAsync(string name, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.CreateFolder(name));

        return RunAsync(async imap =>
        {
            // Created under the first personal namespace, so the path gets that namespace's prefix
            // and separator. true asks for a folder that holds messages.
            var folder = await imap.GetFolder(imap.PersonalNamespaces[0]).CreateAsync(name, true, cancel);
            if (folder == null) throw new IOException("The server didn't make the folder.");
            // The folder already exists at this point, so a failed subscribe is ignored rather
            // than reported.
            try { await folder.SubscribeAsync(cancel); } catch (Exception) { }
            return (string?)folder.FullName;
        }, cancel);
    }

    /// <summary>Every folder the account has, Inbox first, then the ones that matter, then by name.</summary>
    public Task<List<FolderInfo>> FoldersAsync(CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.Folders());

        return RunAsync(async imap =>
        {
            // Folders that can't be selected or don't exist (pure containers) are left out, since
            // they can't hold messages.
            var all = (await imap.GetFoldersAsync(imap.PersonalNamespaces[0], false, cancel))
                .Where(f => !f.Attributes.HasFlag(FolderAttributes.NonExistent) && !f.Attributes.HasFlag(FolderAttributes.NoSelect))
                .ToList();
            // Listing from PersonalNamespaces[0] can come back without the Inbox (it isn't always
            // under that prefix), so it's added here.
            var inbox = imap.Inbox;
            if (inbox != null && !all.Any(f => f.FullName.Equals("INBOX", System.StringComparison.OrdinalIgnoreCase) || f.FullName == inbox.FullName))
                all.Insert(0, inbox);
            return all
                .OrderBy(f => f == imap.Inbox || f.FullName.Equals("INBOX", System.StringComparison.OrdinalIgnoreCase) ? 0
                            : f.Attributes.HasFlag(FolderAttributes.Drafts) ? 1
                            : f.Attributes.HasFlag(FolderAttributes.Sent) ? 2
                            : f.Attributes.HasFlag(FolderAttributes.Junk) ? 3
                            : f.Attributes.HasFlag(FolderAttributes.Trash) ? 4 : 5)
                .ThenBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(f => new FolderInfo(f.FullName, f.Name, f.Attributes, MessageText.FolderName(f)))
                .ToList();
        }, cancel);
    }

    /// <summary>
    /// The newest <paramref name="count"/> messages of a folder, newest first, with the
    /// folder's total and unread counts.
    /// </summary>
    public Task<(List<MessageLine> Messages, int Total, int Unseen)> ListAsync(string folderName, int count, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.List(folderName, count));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);

            var lines = new List<MessageLine>();
            int unseen = 0;
            if (folder.Count > 0)
            {
                // Date, subject and flags in one round trip instead of two.
                int first = Math.Max(0, folder.Count - count);
                var summaries = await folder.FetchAsync(first, -1,
                    MessageSummaryItems.Envelope | MessageSummaryItems.Flags |
                    MessageSummaryItems.BodyStructure | MessageSummaryItems.InternalDate |
                    MessageSummaryItems.Size | MessageSummaryItems.UniqueId, cancel);

                foreach (var m in summaries)
                {
                    var from = m.Envelope?.From?.Mailboxes.FirstOrDefault();
                    lines.Add(new MessageLine(
                        m.UniqueId,
                        string.IsNullOrEmpty(from?.Name) ? from?.Address ?? "(unknown sender)" : from.Name,
                        from?.Address ?? "",
                        string.IsNullOrWhiteSpace(m.Envelope?.Subject) ? "(no subject)" : m.Envelope.Subject.Trim(),
                        m.Envelope?.Date ?? m.InternalDate ?? DateTimeOffset.Now,
                        m.Flags?.HasFlag(MessageFlags.Seen) ?? true,
                        m.Flags?.HasFlag(MessageFlags.Answered) ?? false,
                        m.Attachments.Any(),
                        m.Envelope?.MessageId ?? "",
                        m.Size ?? 0,
                        m.Flags?.HasFlag(MessageFlags.Flagged) ?? false));
                }
                // The unread total covers the whole folder, not just the fetched window.
                var unread = await folder.SearchAsync(SearchQuery.NotSeen, cancel);
                unseen = unread.Count;
            }
            // Fetched in ascending sequence order, so reversing puts the newest first.
            lines.Reverse();   // newest first
            return (lines, folder.Count, unseen);
        }, cancel);
    }

    /// <summary>The Inbox messages not yet read, for the notification.</summary>
    public Task<List<MessageLine>> UnreadInboxAsync(CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.UnreadInbox());

        return RunAsync(async imap =>
        {
            var inbox = imap.Inbox;
            await KeepOpenAsync(imap, inbox, cancel);
            var ids = await inbox.SearchAsync(SearchQuery.NotSeen, cancel);
            var lines = new List<MessageLine>();
            if (ids.Count > 0)
            {
                var items = await inbox.FetchAsync(ids, MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId, cancel);
                foreach (var m in items)
                {
                    var from = m.Envelope?.From?.Mailboxes.FirstOrDefault();
                    lines.Add(new MessageLine(
                        m.UniqueId,
                        string.IsNullOrEmpty(from?.Name) ? from?.Address ?? "" : from.Name,
                        from?.Address ?? "",
                        m.Envelope?.Subject ?? "",
                        m.Envelope?.Date ?? DateTimeOffset.Now,
                        false, false, false, "", 0, false));
                }
            }
            return lines;
        }, cancel);
    }

    /// <summary>
    /// Reads a whole message; <paramref name="markRead"/> also marks it read on the server.
    /// </summary>
    public Task<MimeMessage> GetAsync(string folderName, UniqueId uid, bool markRead = true, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.Get(folderName, uid, markRead));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);
            var msg = await folder.GetMessageAsync(uid, cancel);
            if (markRead)
                await folder.AddFlagsAsync(uid, MessageFlags.Seen, true, cancel);
            return msg;
        }, cancel);
    }

    /// <summary>Set or clear one flag on a single message.</summary>
    public Task SetFlagAsync(string folderName, UniqueId uid, MessageFlags flag, bool on, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDo(() => _local.SetFlags(folderName, [uid], flag, on)));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);

            if (on) await folder.AddFlagsAsync(uid, flag, true, cancel);
            else await folder.RemoveFlagsAsync(uid, flag, true, cancel);
            return true;
        }, cancel);
    }

    /// <summary>Appends a message to a folder.</summary>
    public Task<bool> AppendAsync(string folderName, MimeMessage message, bool seen, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDo(() => _local.Append(folderName, message, seen ? MessageFlags.Seen : MessageFlags.None)));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            // The folder isn't opened first; IMAP APPEND works on an unselected folder.
            await folder.AppendAsync(message, seen ? MessageFlags.Seen : MessageFlags.None, cancel);
            return true;
        }, cancel);
    }

    /// <summary>A special folder, found once per connection and remembered.</summary>
    private static async Task<IMailFolder?> SpecialAsync(ImapClient imap, SpecialFolder special, string[] names, CancellationToken cancel)
    {
        // Results are kept per ImapClient instance. This service reuses one client across
        // reconnects, so a lookup outlives a reconnect. A null result is cached too, so a missing
        // folder isn't searched for again on that client.
        var known = Specials.GetOrCreateValue(imap);
        if (known.TryGetValue(special, out var cached)) return cached;
        return known[special] = await FindAsync(imap, special, names, cancel);
    }

    // The server's SPECIAL-USE folder when it names one, otherwise a folder with one of the usual names.
    private static async Task<IMailFolder?> FindAsync(ImapClient imap, SpecialFolder special, string[] names, CancellationToken cancel)
    {
        if (imap.Capabilities.HasFlag(ImapCapabilities.SpecialUse))
        {
            // Any failure here just falls back to matching by name below.
            try { if (imap.GetFolder(special) is { } def) return def; } catch (Exception) { }
        }
        var all = await imap.GetFoldersAsync(imap.PersonalNamespaces[0], false, cancel);
        // Matches on the folder's own name, not its full path, ignoring case. The first match in
        // listing order wins.
        return all.FirstOrDefault(f => names.Any(n => f.Name.Equals(n, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Deletes a message. Moves it to the account's Trash folder if it has one.</summary>
    public Task<(string Folder, UniqueId? Uid)> DeleteAsync(string folderName, UniqueId uid, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDelete(folderName, uid));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            var trash = await SpecialAsync(imap, SpecialFolder.Trash, ["Trash", "Deleted Items", "Deleted Messages"], cancel);
            await KeepOpenAsync(imap, folder, cancel);

            // Already in Trash, or no Trash at all: the message is purged for good. The empty
            // folder name and null Uid tell the caller there is nothing to undo.
            if (trash == null || trash.FullName == folder.FullName)
            {
                await folder.AddFlagsAsync(uid, MessageFlags.Deleted, true, cancel);
                if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                    await folder.ExpungeAsync([uid], cancel);
                else
                    await folder.ExpungeAsync(cancel);
                return ("", default(UniqueId?));
            }

            var moved = await folder.MoveToAsync(uid, trash, cancel);
            return (trash.FullName, moved);
        }, cancel);
    }

    /// <summary>Deletes many messages in one pass; null deletes every message in the folder.</summary>
    /// <remarks>
    /// Returns the folder the mail went to and its new Uids there, for an undo - empty
    /// string when it was deleted for good (in Trash already, or no Trash folder).
    /// </remarks>
    public Task<(string Folder, IList<UniqueId> Moved)> DeleteManyAsync(string folderName, IList<UniqueId>? uids, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.Delete(folderName, uids));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            var trash = await SpecialAsync(imap, SpecialFolder.Trash, ["Trash", "Deleted Items", "Deleted Messages"], cancel);
            await KeepOpenAsync(imap, folder, cancel);
            // A null list means every message in the folder. The search runs after the folder is
            // opened, so it sees the current contents.
            uids ??= await folder.SearchAsync(SearchQuery.All, cancel);
            IList<UniqueId> moved = new List<UniqueId>();
            if (uids.Count > 0)
            {
                if (trash == null || trash.FullName == folder.FullName)
                {
                    await folder.AddFlagsAsync(uids, MessageFlags.Deleted, true, cancel);
                    if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus))
                        await folder.ExpungeAsync(uids, cancel);
                    else
                        await folder.ExpungeAsync(cancel);
                    // Cleared so the empty-string result below signals a permanent delete. moved
                    // stays an empty list.
                    trash = null;
                }
                else
                    moved = new List<UniqueId>((await folder.MoveToAsync(uids, trash, cancel)).Destination);
            }
            return (trash?.FullName ?? "", moved);
        }, cancel);
    }

    /// <summary>Moves many messages to another folder in one server pass.</summary>
    public Task<bool> MoveManyAsync(string fromFolder, IList<UniqueId> uids, string toFolder, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDo(() => _local.Move(fromFolder, uids, toFolder, copy: false)));

        return RunAsync(async imap =>
        {
            var from = await imap.GetFolderAsync(fromFolder, cancel);
            var to = await imap.GetFolderAsync(toFolder, cancel);
            await KeepOpenAsync(imap, from, cancel);
            await from.MoveToAsync(uids, to, cancel);
            return true;
        }, cancel);
    }

    /// <summary>Moves a single message.</summary>
    public Task<bool> MoveAsync(string fromFolder, UniqueId uid, string toFolder, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(LocalDo(() => _local.Move(fromFolder, [uid], toFolder, copy: false)));

        return RunAsync(async imap =>
        {
            var from = await imap.GetFolderAsync(fromFolder, cancel);
            var to = await imap.GetFolderAsync(toFolder, cancel);
            await KeepOpenAsync(imap, from, cancel);
            await from.MoveToAsync(uid, to, cancel);
            return true;
        }, cancel);
    }

    /// <summary>
    /// The copy of a message that's already there, looked up by Message-Id so a draft
    /// can be replaced when its Uid isn't known.
    /// </summary>
    public Task<UniqueId?> FindByIdAsync(string folderName, string messageId, CancellationToken cancel = default)
    {
        if (_local != null) return Task.FromResult(_local.FindById(folderName, messageId));

        return RunAsync(async imap =>
        {
            var folder = await imap.GetFolderAsync(folderName, cancel);
            await KeepOpenAsync(imap, folder, cancel);
            var found = await folder.SearchAsync(SearchQuery.HeaderContains("Message-Id", messageId), cancel);
            // Several copies can share a Message-Id. The last, highest Uid is the copy added most
            // recently.
            return found.Count > 0 ? found[found.Count - 1] : (UniqueId?)null;
        }, cancel);
    }

    /// <summary>
    /// Sends the message, then files a copy in Sent unless saveCopy is false or the account is
    /// Gmail. The Reply-To and Organization added below change the caller's message object, so the
    /// Sent copy carries them too.
    /// </summary>
    public async Task SendAsync(MimeMessage message, CancellationToken cancel = default, bool saveCopy = true)
    {
        // The account's Reply-To and Organization, unless the message carries its own.
        if (Account.ReplyTo.Length > 0 && message.ReplyTo.Count == 0 && MailboxAddress.TryParse(Account.ReplyTo, out var reply))
            message.ReplyTo.Add(reply);
        if (Account.Organization.Length > 0 && message.Headers[HeaderId.Organization] == null)
            message.Headers[HeaderId.Organization] = Account.Organization;

        // A connection of its own, so sending doesn't wait behind commands on the shared one.
        using (var smtp = new SmtpClient { Timeout = 120000 })
        {
            // Send gets a two-minute timeout, twice the shared connection's.
            await smtp.ConnectAsync(Account.SmtpHost, Account.SmtpPort, Security(Account.SmtpPort), cancel);
            await smtp.AuthenticateAsync(Account.Login, Password, cancel);
            await smtp.SendAsync(message, cancel);
            await smtp.DisconnectAsync(true, cancel);
        }

        // Gmail keeps Sent by itself.
        if (Account.IsGmail || !saveCopy) return;

        // From here on the message has already gone out. Failures filing the copy are only logged,
        // so the caller never sees a sent message reported as failed.
        if (_local != null)
        {
            // Local and POP3 accounts always file into the folder named "Sent Items".
            try { _local.Append("Sent Items", message, MessageFlags.Seen); }
            catch (Exception e) { Log.Error(e, "saving to Sent Items"); }
            return;
        }

        try
        {
            await RunAsync(async imap =>
            {
                var sent = await SpecialAsync(imap, SpecialFolder.Sent, ["Sent", "Sent Items", "Sent Messages"], cancel);
                if (sent != null) await sent.AppendAsync(message, MessageFlags.Seen, cancel);
                return true;
            }, cancel);
        }
        catch (Exception e) { Log.Error(e, "saving to Sent"); }
    }

    public void Dispose()
    {
        // Disconnect(true) logs out politely. Errors are ignored so Dispose never throws, and the
        // client is disposed either way.
        try { if (_imap.IsConnected) _imap.Disconnect(true); } catch (Exception) { }
        _imap.Dispose();
    }
}
