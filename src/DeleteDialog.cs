/*
 * Asks the user to confirm a delete. When forGood is true, the item is already in Deleted Items
 * and the text and button say it is gone for good; otherwise it moves there and Undo can restore
 * it.
 */
namespace EmailDesk;

/// <summary>
/// The last chance to back out of a delete.
/// </summary>
public class DeleteDialog : FieldDialog
{
    public DeleteDialog(string what, bool forGood) : base("Delete - Email Desk")
    {
        TextBox box = AddText("What happens", forGood
            ? "WHAT HAPPENS: " + what + " is deleted for good. It is already in Deleted Items (Trash), so it can't be brought back after this."
            : "WHAT HAPPENS: " + what + " moves to Deleted Items (Trash). Nothing is sent to anyone. Right after deleting, Undo (Ctrl+Z) puts it back where it was, and you can also move it back from the Trash folder later.", 80);
        AddButtons(forGood ? "&Delete for good" : "&Delete", true);
        // The explanation gets focus with the caret at its start, so reading begins from its first
        // word.
        Shown += (_, _) => { box.Focus(); box.Select(0, 0); };
    }
}
