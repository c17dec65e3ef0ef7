using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MailKit;
using MimeKit;

namespace EmailDesk;

/// <summary>A message, or a part of one, as words: what the list says, what a reply quotes, what the
/// reading window, Save As .txt and printing show.</summary>
public static class MessageText
{
    /// <summary>The date as the list says it: just the time today, the day's name this week, no year
    /// this year. Short, because it is spoken on every line.</summary>
    public static string Date(DateTimeOffset date)
    {
        var d = date.LocalDateTime;
        var today = DateTime.Today;
        if (d.Date == today) return d.ToString("t");
        if (d.Date == today.AddDays(-1)) return "Yesterday " + d.ToString("t");
        if (d.Date < today && d.Date > today.AddDays(-7)) return d.ToString("dddd") + " " + d.ToString("t");
        return d.Year == today.Year ? d.ToString("M") : d.ToString("M") + " " + d.Year;
    }

    /// <summary>"Name &lt;address&gt;; address": semicolons, as the compose fields take them back
    /// (ComposeForm.ParseList), with a name quoted only where it has to be.</summary>
    public static string Addresses(InternetAddressList list) =>
        string.Join("; ", list.Mailboxes.Select(x => string.IsNullOrWhiteSpace(x.Name) ? x.Address
            : x.Name.IndexOfAny(['"', ',', ';', ':', '<', '>', '@', '(', ')', '[', ']', '\\']) < 0 ? x.Name.Trim() + " <" + x.Address + ">" : x.ToString()));

    /// <summary>The plain-text body: the text part, else the HTML part's text; CRLF line ends, as a
    /// TextBox shows them.</summary>
    public static string Body(MimeMessage m)
    {
        var text = m.TextBody ?? (m.HtmlBody is { } html ? HtmlText(html) : "");
        return Regex.Replace(text, @"\r?\n|\r", "\r\n");
    }

    /// <summary>What an HTML page says: no tags, scripts or styles, entities decoded; its breaks,
    /// blocks and paragraphs as new lines and blank lines, the way a browser lays them out.</summary>
    static string HtmlText(string html)
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        var s = Regex.Replace(html, @"<(script|style|head|title)\b.*?</\1\s*>|<!--.*?-->", "", I);
        // Line ends in HTML source are only spaces; the tags say where lines end. Marked here: \n for a
        // break, which always ends one; \u0001 for a block's edge, which ends the line only if
        // something is on it (so "<div>a<br></div>" is one line); \u0002 for a paragraph's, which
        // also leaves a blank line.
        s = Regex.Replace(s, @"\s+", " ");
        s = Regex.Replace(s, @"<br\b[^>]*>", "\n", I);
        s = Regex.Replace(s, @"</?(p|h[1-6]|table|ul|ol|blockquote|pre|hr)\b[^>]*>", "\u0002", I);
        s = Regex.Replace(s, @"</?(div|tr|li|dt|dd)\b[^>]*>", "\u0001", I);
        s = Regex.Replace(s, @"</t[dh]\s*>", " ", I);
        s = WebUtility.HtmlDecode(Regex.Replace(s, @"<[^>]*>", "")).Replace('\u00A0', ' ');
        var b = new StringBuilder();
        foreach (var c in s)
        {
            if (c is not ('\u0001' or '\u0002')) { b.Append(c); continue; }
            while (b.Length > 0 && b[b.Length - 1] == ' ') b.Length--;
            if (b.Length > 0 && b[b.Length - 1] != '\n') b.Append('\n');
            if (c == '\u0002' && b.Length > 1 && b[b.Length - 2] != '\n') b.Append('\n');
        }
        return string.Join("\n", b.ToString().Split('\n').Select(l => l.Trim())).Trim('\n');
    }

    /// <summary>Everything a reader would call an attachment, attached messages included; the body's
    /// own text and HTML, and pictures inside the HTML, are not.</summary>
    public static List<MimeEntity> AttachmentsOf(MimeMessage m)
    {
        var found = new List<MimeEntity>();
        void Walk(MimeEntity? e, bool inPage)
        {
            if (e is Multipart multi)
            {
                // In multipart/related everything after the first part belongs to the page.
                bool related = multi.ContentType.IsMimeType("multipart", "related");
                for (int i = 0; i < multi.Count; i++) Walk(multi[i], inPage || (related && i > 0));
            }
            else if (e is MessagePart || e?.IsAttachment == true) found.Add(e!);
            else if (e is MimePart part && !inPage && (part is not TextPart || part.FileName != null)) found.Add(part);
        }
        Walk(m.Body, false);
        return found;
    }

    /// <summary>The attachment's file name; a message's subject as a .eml; else "attachment 2.pdf"
    /// by its 0-based index and type.</summary>
    public static string AttachmentName(MimeEntity entity, int index)
    {
        var name = entity is MimePart part ? part.FileName : entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
        if (!string.IsNullOrWhiteSpace(name)) return name!.Trim();
        if (entity is MessagePart mp) return (string.IsNullOrWhiteSpace(mp.Message?.Subject) ? $"message {index + 1}" : mp.Message!.Subject.Trim()) + ".eml";
        return $"attachment {index + 1}" + (MimeTypes.TryGetExtension(entity.ContentType.MimeType, out var ext) ? ext : "");
    }

    /// <summary>A server folder in the words the program uses elsewhere: the special folders as
    /// Inbox, Drafts, Sent Items, Junk and Deleted Items, like Local Folders' own; any other by its
    /// path, " / " between the levels, as Local Folders shows nested ones.</summary>
    public static string FolderName(IMailFolder folder)
    {
        var a = folder.Attributes;
        // By name too, for a server without special-use flags, as MailService finds them.
        bool Top(params string[] names) => names.Contains(folder.FullName, StringComparer.OrdinalIgnoreCase);
        if (a.HasFlag(FolderAttributes.Inbox) || folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return LocalStore.Inbox;
        if (a.HasFlag(FolderAttributes.Drafts) || Top("Drafts", "Draft")) return LocalStore.Drafts;
        if (a.HasFlag(FolderAttributes.Sent) || Top("Sent", "Sent Items", "Sent Messages")) return LocalStore.Sent;
        if (a.HasFlag(FolderAttributes.Junk) || Top("Junk", "Spam", "Junk E-mail", "Junk Email")) return LocalStore.Junk;
        if (a.HasFlag(FolderAttributes.Trash) || Top("Trash", "Deleted Items", "Deleted Messages")) return LocalStore.Deleted;
        return folder.DirectorySeparator == '\0' ? folder.FullName : folder.FullName.Replace(folder.DirectorySeparator.ToString(), " / ");
    }

    /// <summary>The name made when the folder was listed (MailService.FoldersAsync, LocalStore.Folders).</summary>
    public static string FolderName(FolderInfo folder) => folder.Shown;

    /// <summary>"Re: Lunch" for a reply to "Lunch"; a subject that already starts with the same kind of
    /// prefix ("RE:", or "Fwd:" for "Fw:") keeps it and gets no second one.</summary>
    public static string WithPrefix(string prefix, string? subject)
    {
        var s = (subject ?? "").Trim();
        var kind = prefix.StartsWith("Re", StringComparison.OrdinalIgnoreCase) ? "re" : "fwd?";
        return Regex.IsMatch(s, @"^" + kind + @"\s*:", RegexOptions.IgnoreCase) ? s : (prefix + " " + s).Trim();
    }

    /// <summary>The original below a reply or forward: blank lines to write in, then the
    /// "----- Original Message -----" line that ComposeForm puts a signature above, its headers and
    /// its text.</summary>
    public static string Quote(MimeMessage m)
    {
        var b = new StringBuilder("\r\n\r\n----- Original Message -----\r\n");
        b.Append("From: ").Append(Addresses(m.From)).Append("\r\n");
        // A message that came without a date says none, rather than the year 1.
        if (m.Headers.Contains(HeaderId.Date)) b.Append("Sent: ").Append(m.Date.LocalDateTime.ToString("f")).Append("\r\n");
        b.Append("To: ").Append(Addresses(m.To)).Append("\r\n");
        if (m.Cc.Count > 0) b.Append("Cc: ").Append(Addresses(m.Cc)).Append("\r\n");
        b.Append("Subject: ").Append(m.Subject ?? "").Append("\r\n\r\n");
        return b.Append(Body(m)).ToString();
    }

    /// <summary>What the messages of one conversation share: the subject without its reply and
    /// forward prefixes, in lower case so that "RE: LUNCH" is "Lunch"'s. "" for no subject, which
    /// joins nothing together.</summary>
    public static string ConversationKey(string subject)
    {
        var key = MainForm.StripSubjectPrefix(subject ?? "");
        // The list shows a message without a subject as "(no subject)".
        return key.Equals("(no subject)", StringComparison.OrdinalIgnoreCase) ? "" : key.ToLowerInvariant();
    }

    /// <summary>The message as read in plain text, saved as .txt and printed: its headers, its text,
    /// then its attachments by name.</summary>
    public static string ForReading(MimeMessage m)
    {
        var b = new StringBuilder();
        b.Append("From: ").Append(Addresses(m.From)).Append("\r\n");
        b.Append("To: ").Append(Addresses(m.To)).Append("\r\n");
        if (m.Cc.Count > 0) b.Append("Cc: ").Append(Addresses(m.Cc)).Append("\r\n");
        if (m.Headers.Contains(HeaderId.Date)) b.Append("Date: ").Append(m.Date.LocalDateTime.ToString("f")).Append("\r\n");
        b.Append("Subject: ").Append(m.Subject ?? "").Append("\r\n\r\n");
        b.Append(Body(m).TrimEnd()).Append("\r\n");
        var atts = AttachmentsOf(m);
        if (atts.Count > 0) b.Append("\r\nAttachments: ").Append(string.Join(", ", atts.Select(AttachmentName))).Append("\r\n");
        return b.ToString();
    }

    /// <summary>The message as a web page: its HTML part, else its text made safe as HTML; the page's
    /// base font at <paramref name="font"/> points.</summary>
    public static string ForWebPage(MimeMessage m, int font)
    {
        var style = $"<style>body {{ font-family: 'Segoe UI', sans-serif; font-size: {font}pt; }}</style>";
        if (m.HtmlBody is { } html)
        {
            // In the head where there is one, so the page's own styles still come after it.
            var head = new Regex(@"<head\b[^>]*>", RegexOptions.IgnoreCase);
            return head.IsMatch(html) ? head.Replace(html, "$0" + style, 1) : style + html;
        }
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" + style + "</head><body>"
            + WebUtility.HtmlEncode(Body(m)).Replace("\r\n", "<br>\r\n") + "</body></html>";
    }
}
