/*
 * Checks the text MessageText makes from MimeKit messages: HTML turned into plain text, reply and
 * forward prefixes, the quoted original, conversation keys, the reading view with its attachment
 * list, and the escaped web page.
 */
using MimeKit;

namespace EmailDesk.Tests;

public class MessageTextTests
{
    [Fact]
    public void HtmlOnlyMessageReadsAsItsText()
    {
        var m = TestData.Message("friend@example.test", "News");
        m.Body = new TextPart("html") { Text = "<html><head><style>p { color: red }</style></head><body>\n<p>Fish &amp; chips</p>\n<p>Line one<br>line  two</p></body></html>" };
        // The style block is dropped, &amp; is decoded, each paragraph ends with a blank line,
        // <br> becomes a line break, and a run of spaces shrinks to one.
        Assert.Equal("Fish & chips\r\n\r\nLine one\r\nline two", MessageText.Body(m));
    }

    [Fact]
    public void ReplyGetsOnePrefixAndTheQuotedOriginal()
    {
        Assert.Equal("Re: Lunch", MessageText.WithPrefix("Re:", "Lunch"));
        // An existing prefix in any case is kept as it stands and no second one is added; the next
        // line shows that Fw: and Fwd: count as the same prefix.
        Assert.Equal("RE: Lunch", MessageText.WithPrefix("Re:", "RE: Lunch"));
        Assert.Equal("Fwd: Lunch", MessageText.WithPrefix("Fw:", "Fwd: Lunch"));
        var quote = MessageText.Quote(TestData.Message("Friend <friend@example.test>", "Lunch", "See you at noon"));
        Assert.Contains("\r\n----- Original Message -----\r\nFrom: Friend <friend@example.test>\r\n", quote);
        Assert.EndsWith("Subject: Lunch\r\n\r\nSee you at noon", quote);
    }

    [Fact]
    public void ConversationKeyIgnoresPrefixesAndCaseAndNoSubject()
    {
        Assert.Equal(MessageText.ConversationKey("Lunch"), MessageText.ConversationKey("RE: fw: LUNCH"));
        Assert.NotEqual("", MessageText.ConversationKey("Lunch"));
        // The placeholder "(no subject)" gives an empty key, unlike a real subject.
        Assert.Equal("", MessageText.ConversationKey("(no subject)"));
    }

    [Fact]
    public void ForReadingListsAttachmentsButNotThePagesPictures()
    {
        var m = TestData.Message("friend@example.test", "Papers", "Here they are");
        // The image belongs to the HTML page through cid:logo, so it is left out of the attachment
        // list.
        var page = new MultipartRelated { new TextPart("html") { Text = "<img src=\"cid:logo\">" }, new MimePart("image", "png") { ContentId = "logo" } };
        var unnamed = new MimePart("application", "pdf") { ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) };
        m.Body = new Multipart("mixed")
        {
            new MultipartAlternative { new TextPart("plain") { Text = "Here they are" }, page },
            new MimePart("text", "plain") { FileName = "notes.txt" },
            unnamed,
            new MessagePart { Message = TestData.Message("outside@example.test", "Old news") },
        };
        var text = MessageText.ForReading(m);
        Assert.Contains("Subject: Papers\r\n\r\nHere they are\r\n", text);
        // The file with no name is listed as the second attachment, "attachment 2.pdf", and the
        // attached message is listed by its subject with .eml added.
        Assert.EndsWith("\r\nAttachments: notes.txt, attachment 2.pdf, Old news.eml\r\n", text);
    }

    [Fact]
    public void WebPageOfPlainTextIsEscaped()
    {
        var page = MessageText.ForWebPage(TestData.Message("friend@example.test", "Maths", "a < b & c\r\n<script>"), font: 14);
        // Plain text is escaped before it goes into HTML, and each CRLF becomes <br> followed by
        // CRLF.
        Assert.Contains("a &lt; b &amp; c<br>\r\n&lt;script&gt;", page);
        Assert.Contains("font-size: 14pt", page);
    }
}
