using MailKit;
using MailKit.Net.Imap;

namespace EmailDesk;

/// <summary>
/// Watches one IMAP account's Inbox on a connection of its own, with IDLE, and calls back (off the
/// window's thread) when mail arrives. A dropped connection is made again after a short wait;
/// Dispose stops the watch.
/// </summary>
public sealed class InboxWatcher : IDisposable
{
    readonly MailAccount _account;
    readonly Action _arrived;
    readonly CancellationTokenSource _stop = new();

    public InboxWatcher(MailAccount account, Action arrived)
    {
        _account = account;
        _arrived = arrived;
    }

    public void Start() => _ = Task.Run(WatchAsync);

    async Task WatchAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                using var imap = new ImapClient { Timeout = 60000 };
                await imap.ConnectAsync(_account.ImapHost, _account.ImapPort, MailService.Security(_account.ImapPort), _stop.Token);
                await imap.AuthenticateAsync(_account.Login, CredentialStore.Read(MailService.CredentialName(_account.Email)) ?? "", _stop.Token);
                await imap.Inbox.OpenAsync(FolderAccess.ReadOnly, _stop.Token);
                int count = imap.Inbox.Count;
                // The count only grows when mail arrives; an expunge shrinks it.
                imap.Inbox.CountChanged += (_, _) => { if (imap.Inbox.Count > count) _arrived(); count = imap.Inbox.Count; };
                while (!_stop.IsCancellationRequested)
                {
                    if (imap.Capabilities.HasFlag(ImapCapabilities.Idle))
                    {
                        // Servers end an IDLE after 30 minutes, so it is started again every 9.
                        using var again = new CancellationTokenSource(TimeSpan.FromMinutes(9));
                        using var done = CancellationTokenSource.CreateLinkedTokenSource(again.Token, _stop.Token);
                        await imap.IdleAsync(done.Token);
                    }
                    else
                    {
                        await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token);
                        await imap.NoOpAsync(_stop.Token);
                    }
                }
                await imap.DisconnectAsync(true);
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                Log.Info($"{_account.Email}: watching the Inbox stopped ({e.GetType().Name}: {e.Message}); trying again in a minute");
                try { await Task.Delay(TimeSpan.FromMinutes(1), _stop.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    public void Dispose() => _stop.Cancel();
}
