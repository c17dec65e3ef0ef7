using MimeKit;

namespace EmailDesk;

/// <summary>Whether a message's sender is on the Blocked Senders list.</summary>
public static class Blocking
{
    /// <summary>
    /// An entry is a whole address, or a domain written "@example.com" or "example.com", which
    /// also takes in its subdomains (the rule check warns that "com" blocks every address ending
    /// in .com). Case is ignored.
    /// </summary>
    public static bool IsBlocked(IEnumerable<MailboxAddress> from, List<string> blocked)
    {
        foreach (var sender in from)
        {
            var address = (sender.Address ?? "").Trim().ToLowerInvariant();
            var domain = address.Substring(address.LastIndexOf('@') + 1);
            foreach (var entry in blocked)
            {
                var e = entry.Trim().ToLowerInvariant();
                if (e.Length == 0) continue;
                // "someone@example.com" names one sender; anything else names a domain.
                if (e.IndexOf('@') > 0) { if (e == address) return true; continue; }
                var d = e.TrimStart('@');
                if (d.Length > 0 && (domain == d || domain.EndsWith("." + d, StringComparison.Ordinal))) return true;
            }
        }
        return false;
    }
}
