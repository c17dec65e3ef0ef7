using System.Drawing.Printing;

namespace EmailDesk.Widgets;

/// <summary>Prints messages as plain text, each from the top of a new page.</summary>
public static class Printing
{
    /// <summary>After the print dialog, which chooses the printer and the number of copies.</summary>
    public static void Print(IWin32Window owner, string title, List<string> texts)
    {
        using var document = Document(title, texts);
        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        document.Print();
        if (owner is Control c) ScreenReader.Speak(c, texts.Count == 1 ? "Printed." : $"Printed {texts.Count} messages.");
    }

    static readonly Font TextFont = new(FontFamily.GenericSansSerif, 11);
    /// <summary>Only whole lines are measured and drawn, so no line is cut in half at the foot of a page.</summary>
    static readonly StringFormat WholeLines = new(StringFormatFlags.LineLimit);

    static PrintDocument Document(string title, List<string> texts)
    {
        var document = new PrintDocument { DocumentName = title };
        var left = new List<string>();
        document.BeginPrint += (_, _) => left = texts.ToList();
        document.PrintPage += (_, e) => e.HasMorePages = PrintPage(e.Graphics!, e.MarginBounds, left);
        return document;
    }

    /// <summary>As much of the first message left as fits on the page; the rest waits for the next page, and the next message starts a page of its own.</summary>
    /// <returns>Whether there is more to print.</returns>
    internal static bool PrintPage(Graphics g, Rectangle bounds, List<string> left)
    {
        g.MeasureString(left[0], TextFont, bounds.Size, WholeLines, out int fitted, out int _);
        g.DrawString(left[0].Substring(0, fitted), TextFont, Brushes.Black, bounds, WholeLines);
        left[0] = left[0].Substring(fitted).TrimStart();
        if (left[0].Length == 0) left.RemoveAt(0);
        return left.Count > 0;
    }
}
