using System.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace EmailDesk;

// Runs an account's rules after new mail arrives, mirroring what the server does for
// the other clients. A rule that moves or deletes takes its messages out of later rules;
// any other rule does so only with Stop Processing.
public static class RuleRunner
{
    /// <summary>imap:&lt;account&gt;:&lt;folder&gt; maps to (account, folder), else null.</summary>
    public static (string Account, string Folder)? ParseCode(string code)
    {
        if (!code.StartsWith("imap:", StringComparison.Ordinal)) return null;
        // Skips the five characters of "imap:".
        var rest = code.Substring(5);
        var split = rest.IndexOf(':');
        return split > 0 ? (rest.Substring(0, split), rest.Substring(split + 1)) : null;
    }

    /// <summary>
    /// Only the address is lowercased; the folder keeps its case. ParseCode's callers compare the
    /// account without regard to case.
    /// </summary>
    public static string Code(string email, string folder) => "imap:" + email.ToLowerInvariant() + ":" + folder;

    /// <summary>
    /// Runs the rules on messages in the local Inbox.
    /// </summary>
    public static RuleResult RunLocal(List<UniqueId> uids, List<MailRule> rules, string address)
    {
        var store = LocalStore.Instance;
        var result = new RuleResult();
        // A set, so repeated UIDs are judged once. Moves and deletes take messages out of it.
        var remaining = new HashSet<UniqueId>(uids);
        var stopped = new HashSet<UniqueId>();
        foreach (var r in rules.Where(r => r.Enabled))
        {
            if (remaining.Count == 0) break;
            var hits = new List<UniqueId>();
            // Iterates a snapshot, so later changes to the sets don't disturb this loop.
            foreach (var u in remaining.Except(stopped).ToList())
                try
                {
                    // A message that can't be read or judged is logged and skipped for this rule
                    // only. Later rules still try it.
                    var m = store.Get("Inbox", u, false);
                    using var ms = new MemoryStream();
                    // The size test uses the length of the whole serialized message.
                    m.WriteTo(ms);
                    // Mail addressed to the rule's own address, in its To or Cc, counts as that address's mail.
                    var owner = m.To.Mailboxes.Concat(m.Cc.Mailboxes).Any(x => x.Address.Equals(r.AccountId, StringComparison.OrdinalIgnoreCase)) ? r.AccountId : address;
                    if (r.Matches(m, owner, ms.Length)) hits.Add(u);
                }
                catch (Exception e) { Log.Error(e, "local rule"); }
            if (hits.Count == 0) continue;
            // Flags are set while the hits are still in the Inbox, before any copy or move.
            // Ignored conversations are marked read, as the new-mail check marks them.
            if (r.MarkRead || r.Ignore) store.SetFlags("Inbox", hits, MessageFlags.Seen, true);
            if (r.Flag) store.SetFlags("Inbox", hits, MessageFlags.Flagged, true);
            foreach (var u in hits)
            {
                var m = store.Get("Inbox", u, false);
                if (r.Watch || r.Ignore) result.Conversations.Add((MessageText.ConversationKey(m.Subject), r.Ignore));
                if (r.DeleteFromServer && m.MessageId is { } id) result.FromServer.Add(id);
                if (r.ForwardTo.Length > 0) result.Forwards.Add((m, r.ForwardTo));
                if (r.CopyTo.Length > 0 && !r.CopyTo.StartsWith("local:", StringComparison.Ordinal)) result.Elsewhere.Add((m, r.CopyTo, false, u));
                // Delete wins over a move, so a deleted message is never also handed back to be
                // moved.
                if (r.MoveTo.Length > 0 && !r.MoveTo.StartsWith("local:", StringComparison.Ordinal) && !r.Delete) result.Elsewhere.Add((m, r.MoveTo, true, u));
            }
            if (r.CopyTo.StartsWith("local:", StringComparison.Ordinal))
            {
                // "local:" is six characters. A copy leaves the hits in remaining for later rules.
                store.Move("Inbox", hits, r.CopyTo.Substring(6), copy: true);
                result.Copied += hits.Count;
            }
            if (r.Delete)
            {
                store.Move("Inbox", hits, "Deleted Items");
                foreach (var u in hits) remaining.Remove(u);
                result.Deleted += hits.Count;
            }
            else if (r.MoveTo.StartsWith("local:", StringComparison.Ordinal) && !r.MoveTo.Substring(6).Equals("Inbox", StringComparison.OrdinalIgnoreCase))
            {
                store.Move("Inbox", hits, r.MoveTo.Substring(6));
                foreach (var u in hits) remaining.Remove(u);
                result.Moved += hits.Count;
            }
            else if (r.MoveTo.Length > 0 && !r.MoveTo.StartsWith("local:", StringComparison.Ordinal))
                foreach (var u in hits) remaining.Remove(u);
            if (r.StopProcessing) foreach (var u in hits) stopped.Add(u);
        }
        return result;
    }

    /// <summary>
    /// Runs the enabled rules against a folder's mail and says what happened, so the
    /// caller can report a move, forward, or delete.
    /// </summary>
    public static Task<RuleResult> RunAsync(MailService svc, string folderName, IList<UniqueId>? uids, List<MailRule> rules, CancellationToken cancel = default)
    {
        if (svc.IsLocal)
        {
            // Only the local Inbox has rules run on it; without given messages, its unread ones.
            if (!folderName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) && !folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(new RuleResult());
            // Without given UIDs, the unread Inbox messages are the candidates.
            var todo = uids ?? LocalStore.Instance.UnreadInbox().Select(l => l.Uid).ToList();
            return Task.FromResult(RunLocal(todo.ToList(), rules, svc.Address));
        }
        return RunImapAsync(svc, folderName, uids, rules, cancel);
    }

    private static async Task<RuleResult> RunImapAsync(MailService svc, string folderName, IList<UniqueId>? uids, List<MailRule> rules, CancellationToken cancel)
    {
        return await svc.RunAsync(async imap =>
        {
            var result = new RuleResult();
            var me = svc.Address;
            // A code naming this account resolves to its IMAP folder; a local folder or
            // another account's folder has none here and is handed back to the caller.
            async Task<IMailFolder?> FolderAsync(string code)
            {
                var parsed = ParseCode(code);
                if (parsed is null || !parsed.Value.Account.Equals(me, StringComparison.OrdinalIgnoreCase)) return null;
                try { return await imap.GetFolderAsync(parsed.Value.Folder, cancel); }
                catch (FolderNotFoundException) { return null; }
            }
            bool IsElsewhere(string code) => code.StartsWith("local:", StringComparison.Ordinal)
                || (code.Length > 0 && ParseCode(code) is { } parsed && !parsed.Account.Equals(me, StringComparison.OrdinalIgnoreCase));
            // The trash is found by special use or by one of these common names. It may still be
            // null.
            async Task<IMailFolder?> DeletedItemsAsync() => await MailService.FindSpecialAsync(imap, SpecialFolder.Trash, new[] { "Trash", "Deleted Items", "Deleted Messages" }, cancel);

            var folder = await imap.GetFolderAsync(folderName, cancel);
            await MailService.KeepOpenAsync(imap, folder, cancel);

            // Candidates are fixed here. Marking read in an earlier rule doesn't take a message
            // out of later rules.
            var remaining = new HashSet<UniqueId>(uids ?? await folder.SearchAsync(SearchQuery.NotSeen, cancel));
            var stopped = new HashSet<UniqueId>();    // Stop Processing, bounded to this run's candidates
            foreach (var rule in rules.Where(r => r.Enabled))
            {
                if (remaining.Count == 0) break;
                // A rule pinned to another account is skipped.
                if (rule.AccountId.Length > 0 && !rule.AccountId.Equals(me, StringComparison.OrdinalIgnoreCase)) continue;
                var pending = remaining.Except(stopped).ToList();
                // Every candidate left is stopped, so no later rule can act on any.
                if (pending.Count == 0) break;
                var query = rule.Query();
                // No conditions and no account: the rule applies to nothing.
                if (query is null && rule.AccountId.Length == 0) continue;

                // Limited to this rule's pending UIDs. A pinned rule with no conditions searches
                // all of them.
                var hits = await folder.SearchAsync(SearchQuery.Uids(pending).And(query ?? SearchQuery.All), cancel);
                // Keeps only UIDs still eligible, whatever else the server returns.
                var matches = hits.Where(u => remaining.Contains(u) && !stopped.Contains(u)).ToList();
                if (matches.Count == 0) continue;
                if (query is not null && rule.HasConditions)
                {
                    // The server's search can match more loosely than the rule does, so the
                    // envelope and size are checked again here; a message that can't be
                    // judged from those alone is kept.
                    var really = (await folder.FetchAsync(matches, MessageSummaryItems.Envelope | MessageSummaryItems.Size | MessageSummaryItems.UniqueId, cancel))
                        .Where(s => rule.MatchesEnvelope(s.Envelope, s.Size, me) != false).Select(s => s.UniqueId).ToHashSet();
                    if (really.Count < matches.Count)
                        Log.Info($"Rule \"{rule.Name}\": the server found {matches.Count} but only {really.Count} really match");
                    // Keeps the server's order, filtered to the confirmed UIDs.
                    matches = matches.Where(really.Contains).ToList();
                    if (matches.Count == 0) continue;    // none of these really match, so nothing to do
                }
                // Flags go on before the copy or move, since IMAP copies carry a message's flags.
                if (rule.MarkRead || rule.Ignore) await folder.AddFlagsAsync(matches, MessageFlags.Seen, true, cancel);
                if (rule.Flag) await folder.AddFlagsAsync(matches, MessageFlags.Flagged, true, cancel);
                // Forwarding and filing to a local folder or another account need the
                // message itself, handed back to the caller to deliver; watching and ignoring, its
                // subject.
                if (rule.ForwardTo.Length > 0 || IsElsewhere(rule.CopyTo) || IsElsewhere(rule.MoveTo) || rule.Watch || rule.Ignore)
                    foreach (var u in matches)
                    {
                        var m = await folder.GetMessageAsync(u, cancel);
                        if (rule.Watch || rule.Ignore) result.Conversations.Add((MessageText.ConversationKey(m.Subject), rule.Ignore));
                        if (rule.ForwardTo.Length > 0) result.Forwards.Add((m, rule.ForwardTo));
                        if (IsElsewhere(rule.CopyTo)) result.Elsewhere.Add((m, rule.CopyTo, false, u));
                        if (IsElsewhere(rule.MoveTo) && !rule.Delete) result.Elsewhere.Add((m, rule.MoveTo, true, u));
                    }

                // Null for another account, a local folder or a folder that no longer exists. The
                // copy is then skipped here.
                if (rule.CopyTo.Length > 0 && await FolderAsync(rule.CopyTo) is { } copyTo)
                {
                    await folder.CopyToAsync(matches, copyTo, cancel);
                    result.Copied += matches.Count;
                    result.FiledTo.Add(MessageText.FolderName(copyTo));
                }
                if (rule.Delete || rule.DeleteFromServer)
                {
                    var trash = rule.DeleteFromServer ? null : await DeletedItemsAsync();
                    // If there's no trash, this folder is the trash or the rule deletes from the
                    // server, the hits are flagged Deleted and expunged by UID instead.
                    if (trash is not null && trash.FullName != folder.FullName) await folder.MoveToAsync(matches, trash, cancel);
                    else { await folder.AddFlagsAsync(matches, MessageFlags.Deleted, true, cancel); await folder.ExpungeAsync(matches, cancel); }
                    foreach (var u in matches) remaining.Remove(u);
                    result.Deleted += matches.Count;
                }
                else if (rule.MoveTo.Length > 0 && await FolderAsync(rule.MoveTo) is { } moveTo && moveTo.FullName != folder.FullName)
                {
                    await folder.MoveToAsync(matches, moveTo, cancel);
                    foreach (var u in matches) remaining.Remove(u);
                    result.Moved += matches.Count;
                    result.FiledTo.Add(MessageText.FolderName(moveTo));
                    Log.Info($"Rule \"{rule.Name}\" moved {matches.Count} to {moveTo.FullName}");
                }
                // Handed back to be moved elsewhere, so no later rule acts on them here.
                else if (IsElsewhere(rule.MoveTo))
                    foreach (var u in matches) remaining.Remove(u);

                // Stopped messages stay in remaining but are left out of every later rule's
                // pending list.
                if (rule.StopProcessing) foreach (var u in matches) stopped.Add(u);
            }
            return result;
        }, cancel);
    }
}
