using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace EmailDesk;

/// <summary>Checks a message's spelling one word at a time against the en_US Hunspell dictionary.</summary>
public static class Spelling
{
    static WordList? _dictionary;

    /// <summary>
    /// Offers each word the dictionary doesn't know, with its suggestions, selecting it in the box
    /// so the writer can see where it is.
    /// </summary>
    /// <returns>False when the writer chose Stop, which stops a send.</returns>
    public static bool CheckBox(IWin32Window owner, TextBox box, Settings settings, bool offerIgnoreAll)
    {
        var dictionary = Dictionary();
        if (dictionary == null)
        {
            MessageBox.Show(owner, "The spelling can't be checked: the English dictionary (en_US.dic and en_US.aff) isn't installed.", "Email Desk");
            return true;
        }
        var ignored = new HashSet<string>();
        // Read-only while the dialogs are up: the character of the key that started a send
        // (Ctrl+Enter) is still on its way to the box, and would type over the word selected there.
        box.ReadOnly = true;
        try
        {
            // Words are found in the text as it was; each change moves the words after it by the same amount.
            int shift = 0;
            foreach (var word in Words(box.Text, settings))
            {
                int start = word.Index + shift;
                if (ignored.Contains(word.Value) || dictionary.Check(word.Value)) continue;
                box.Select(start, word.Length);
                box.ScrollToCaret();
                using var dlg = new SpellingDialog(word.Value, LineAround(box.Text, start), dictionary.Suggest(word.Value).ToList(), offerIgnoreAll);
                var answer = dlg.ShowDialog(owner);
                if (answer == DialogResult.Cancel) return false;
                if (answer == DialogResult.Ignore) { if (dlg.IgnoreAll) ignored.Add(word.Value); continue; }
                box.SelectedText = dlg.ChangeTo;
                shift += dlg.ChangeTo.Length - word.Length;
            }
        }
        finally { box.ReadOnly = false; }
        box.Select(0, 0);
        ScreenReader.Speak(box, "The spelling check is done.");
        return true;
    }

    /// <summary>The words to check, leaving out what the Options say to skip.</summary>
    static IEnumerable<Match> Words(string text, Settings settings)
    {
        if (settings.SpellIgnoreQuoted)
        {
            // The original message a reply quotes, from its heading line on, isn't the writer's to spell.
            int original = text.IndexOf("\r\n----- Original Message -----", StringComparison.Ordinal);
            if (original >= 0) text = text.Substring(0, original);
        }
        // Addresses and links are skipped whole; a word keeps an apostrophe inside it ("don't").
        foreach (Match m in Regex.Matches(text, @"(?<link>\S*(?:@|://|www\.)\S*)|[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*"))
        {
            if (m.Groups["link"].Success) continue;
            if (settings.SpellIgnoreNumbers && m.Value.Any(char.IsDigit)) continue;
            if (settings.SpellIgnoreUppercase && m.Value.Length > 1 && !m.Value.Any(char.IsLower)) continue;
            // Lines quoted with ">" are someone else's words too.
            if (settings.SpellIgnoreQuoted && text[LineStart(text, m.Index)] == '>') continue;
            yield return m;
        }
    }

    static int LineStart(string text, int at) => at == 0 ? 0 : text.LastIndexOf('\n', at - 1) + 1;

    static string LineAround(string text, int at)
    {
        int start = LineStart(text, at), end = text.IndexOf('\n', at);
        return text.Substring(start, (end < 0 ? text.Length : end) - start).Trim();
    }

    /// <summary>Loaded once: beside the program (Windows), or where Debian's hunspell-en-us puts it.</summary>
    static WordList? Dictionary()
    {
        if (_dictionary != null) return _dictionary;
        foreach (var dir in new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dictionaries"), "/usr/share/hunspell" })
        {
            var dic = Path.Combine(dir, "en_US.dic");
            if (File.Exists(dic)) return _dictionary = WordList.CreateFromFiles(dic, Path.ChangeExtension(dic, ".aff"));
        }
        return null;
    }
}

/// <summary>One misspelt word: change it (to a suggestion or what's typed), ignore it, or stop.</summary>
public class SpellingDialog : FieldDialog
{
    readonly TextBox _changeTo;

    public string ChangeTo => _changeTo.Text;
    /// <summary>Ignore was for every time this word comes up in the check.</summary>
    public bool IgnoreAll { get; private set; }

    public SpellingDialog(string word, string line, List<string> suggestions, bool offerIgnoreAll)
        : base("Spelling - Email Desk")
    {
        AddField("Not in the dictionary:", new TextBox { ReadOnly = true, Text = word });
        AddField("In the line:", new TextBox { ReadOnly = true, Text = line }, 560);
        _changeTo = AddField("C&hange to:", new TextBox { Text = suggestions.FirstOrDefault() ?? word });
        var list = AddField("S&uggestions:", new ListBox { Height = 110, IntegralHeight = false });
        list.Items.AddRange(suggestions.ToArray());
        if (suggestions.Count > 0) list.SelectedIndex = 0;
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedItem is string s) _changeTo.Text = s; };
        list.DoubleClick += (_, _) => DialogResult = DialogResult.OK;
        AddRow(new Button { Text = "&Ignore", DialogResult = DialogResult.Ignore });
        if (offerIgnoreAll)
            AddRow(new Button { Text = "Ignore &All", DialogResult = DialogResult.Ignore }).Click += (_, _) => IgnoreAll = true;
        AddButtons("&Change");
        ((Button)CancelButton).Text = "&Stop";
        Speak = $"Not in the dictionary: {word}. " + (suggestions.Count == 0 ? "No suggestions." : "Suggestions: " + string.Join(", ", suggestions.Take(5)) + ".");
        // Straight into the suggestions: the arrows choose one and Enter changes to it.
        Shown += (_, _) => { if (suggestions.Count > 0) list.Focus(); else { _changeTo.Focus(); _changeTo.SelectAll(); } };
    }
}
