using MimeKit;

namespace EmailDesk;

// Placeholder until the issue 'Filing and keeping mail: delete and undo, move and copy, folders, find, snooze and reminders, receipts, unsubscribe, backup, options' is done
public static class Blocking
{
    public static bool IsBlocked(IEnumerable<MailboxAddress> from, List<string> blocked) => throw new NotImplementedException();
}
