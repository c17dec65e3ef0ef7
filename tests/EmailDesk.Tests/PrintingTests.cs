/*
 * Checks that Printing.PrintPage puts each message on its own page and carries a long one over
 * onto further pages.
 */
using System.Drawing;
using EmailDesk.Widgets;

namespace EmailDesk.Tests;

public class PrintingTests
{
    static int Pages(params string[] texts)
    {
        using var page = new Bitmap(850, 1100);
        using var g = Graphics.FromImage(page);
        var left = texts.ToList();
        int pages = 1;
        while (Printing.PrintPage(g, new Rectangle(100, 100, 650, 900), left)) pages++;
        return pages;
    }

    [Fact]
    public void EachMessageStartsANewPageAndALongOneGoesOnToMore()
    {
        Assert.Equal(2, Pages("From: friend@example.test\r\nSubject: One\r\n\r\nFirst.", "From: friend@example.test\r\nSubject: Two\r\n\r\nSecond."));
        var longOne = string.Join("\r\n", Enumerable.Range(1, 150).Select(i => "Line " + i + " of a long message."));
        // 150 lines in a 900-pixel-high area. The range allows for how tall the font's lines turn
        // out on the machine running the test.
        Assert.InRange(Pages(longOne, "Short."), 4, 6);
    }
}
