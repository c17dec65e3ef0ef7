namespace EmailDesk;

/// <summary>The events that play a sound.</summary>
public enum Sound { SignIn, NewMail, Sent, Deleted, Restored, Saved, Problem, Opened, Reminder, SearchDone, SearchEmpty }

/// <summary>How the message list is ordered; kept in settings.json.</summary>
public enum SortBy { Date, Sender, Subject, Unread, Size }

/// <summary>What was chosen when a new version was offered.</summary>
public enum UpdateChoice { Later, Install, Skip }

/// <summary>What to do when a message asks for a read receipt, in the order Options lists them.</summary>
public enum ReceiptMode { Never, Ask, Always }
