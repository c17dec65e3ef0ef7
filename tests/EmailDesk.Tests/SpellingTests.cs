/*
 * Drives Spelling.CheckBox on a real text box. CheckBox shows its SpellingDialog modally, so a
 * WinForms timer polls the open forms, records the word each dialog shows and clicks the chosen
 * button.
 */
namespace EmailDesk.Tests;

public class SpellingTests
{
    /// <summary>Runs the check as F7 or Send does, answering each word's dialog with the button named; gives the words offered, the answer and the text after.</summary>
    static (List<string> offered, bool result, string text) Check(string text, Settings settings, Func<string, ListBox, string> answer)
    {
        using var form = new Form();
        var box = new TextBox { Multiline = true, Text = text };
        form.Controls.Add(box);
        form.Show();
        var offered = new List<string>();
        // HashSet.Add returns false for a dialog already answered, so a dialog still visible on a
        // later tick is not clicked twice.
        var answered = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var dlg in Application.OpenForms.OfType<SpellingDialog>().Where(d => d.Visible && answered.Add(d)).ToList())
            {
                var fields = All(dlg).ToList();
                var word = fields.OfType<TextBox>().First(f => f.AccessibleName == "Not in the dictionary").Text;
                offered.Add(word);
                var button = answer(word, fields.OfType<ListBox>().Single());
                fields.OfType<Button>().Single(b => b.Text == button).PerformClick();
            }
        };
        timer.Start();
        var result = Spelling.CheckBox(form, box, settings, offerIgnoreAll: true);
        return (offered, result, box.Text);
    }

    /// <summary>
    /// Yields each child control and then all of that child's own controls, at every depth.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void EachMisspeltWordIsOfferedWithSuggestionsAndChanged()
    {
        var (offered, result, text) = Check("Ths is a tset", new Settings(), (word, suggestions) =>
        {
            suggestions.SelectedItem = word == "Ths" ? "This" : "test";
            return "&Change";
        });
        Assert.Equal(new[] { "Ths", "tset" }, offered);
        Assert.True(result);
        Assert.Equal("This is a test", text);
    }

    /// <summary>
    /// With the default options, only "tset" on the first line comes up. The uppercase word, the
    /// word with a digit, the quoted line and everything after the Original Message marker are
    /// skipped, and so are the e-mail and web addresses.
    /// </summary>
    const string Reply = "QWZX wrote tset to me@exmaple.test at www.exmaple.test 4got\r\n> qwzx\r\n\r\n----- Original Message -----\r\nblorf tset";

    [Fact]
    public void SkipsWhatTheOptionsSayAndStopStopsTheSend()
    {
        var (offered, result, text) = Check(Reply, new Settings(), (_, _) => "&Stop");
        Assert.Equal(new[] { "tset" }, offered);
        // Stop makes the check return false and leaves the text unchanged.
        Assert.False(result);
        Assert.Equal(Reply, text);
    }

    [Fact]
    public void WithNothingSkippedEveryWordComesUpAndIgnoreAllCoversTheWordsLaterOnes()
    {
        var settings = new Settings { SpellIgnoreUppercase = false, SpellIgnoreNumbers = false, SpellIgnoreQuoted = false };
        var (offered, result, text) = Check(Reply, settings, (word, _) => word == "tset" ? "Ignore &All" : "&Ignore");
        // Even with these options off, the e-mail and web addresses never come up. The later
        // "tset" after the marker is covered by Ignore All.
        Assert.Equal(new[] { "QWZX", "tset", "4got", "qwzx", "blorf" }, offered);
        Assert.True(result);
        Assert.Equal(Reply, text);
    }
}
