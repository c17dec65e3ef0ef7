using MailKit;

namespace EmailDesk;

/// <summary>
/// Header-only data shown in the message list pane.
/// </summary>
public record MessageLine(
    UniqueId Uid,
    string   From,
    string   FromAddress,
    string   Subject,
    DateTimeOffset Date,
    bool     Seen,
    bool     Answered,
    bool     HasAttachments,
    string   MessageId = "",
    ulong    Size = 0,
    bool     Flagged = false
);
