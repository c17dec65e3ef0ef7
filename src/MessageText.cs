using MailKit;
using MimeKit;

namespace EmailDesk;

// Placeholder until the issue 'Start the program: its foundations, accounts, reading and writing mail' is done
public static class MessageText
{
    public static string Date(DateTimeOffset date) => throw new NotImplementedException();
    public static string Addresses(InternetAddressList list) => throw new NotImplementedException();
    public static string Body(MimeMessage m) => throw new NotImplementedException();
    public static List<MimeEntity> AttachmentsOf(MimeMessage m) => throw new NotImplementedException();
    public static string AttachmentName(MimeEntity entity, int index) => throw new NotImplementedException();
    public static string FolderName(IMailFolder folder) => throw new NotImplementedException();
    public static string FolderName(FolderInfo folder) => throw new NotImplementedException();
    public static string WithPrefix(string prefix, string? subject) => throw new NotImplementedException();
    public static string Quote(MimeMessage m) => throw new NotImplementedException();
    public static string ConversationKey(string subject) => throw new NotImplementedException();
    public static string ForReading(MimeMessage m) => throw new NotImplementedException();
    public static string ForWebPage(MimeMessage m, int font) => throw new NotImplementedException();
}
