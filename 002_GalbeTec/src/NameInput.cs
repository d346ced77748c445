using Godot;

public static class NameInput
{
    public static void Attach(LineEdit edit, bool allowSpace = false)
    {
        edit.TextChanged += text =>
        {
            string filtered = NameRules.Filter(text, allowSpace);
            if (filtered == text) return;
            // Keep the caret where it sits in the cleaned string instead of
            // letting Godot drag it to the end.
            int caret = edit.CaretColumn - (text.Length - filtered.Length);
            edit.Text = filtered;
            edit.CaretColumn = Mathf.Clamp(caret, 0, filtered.Length);
        };
    }
}
