/*
 * Builds a vertical keypad with a prompt label, a row of four entry dots and a three-column grid
 * of twelve buttons. Digit keys append to a private buffer of at most four characters, the
 * bottom-left key removes the last one, and the bottom-right key submits. Submitting works only
 * with exactly four digits; it clears the buffer before raising Submitted with the entered string.
 * Every change to the buffer redraws the dots, and callers drive the pad through Prompt, Enabled
 * and Reset.
 */
using Godot;

/// <summary>4-digit keypad entry with dot indicators - used by the storage lock flow.</summary>
public partial class PinPad : VBoxContainer
{
    public event System.Action<string> Submitted;

    readonly Label _prompt = new();
    readonly Label _dots = new();
    /// <summary>
    /// One entry per layout slot; indexes 9 and 11 hold the two action keys, the rest hold digits.
    /// </summary>
    readonly Button[] _buttons = new Button[12];
    string _pin = string.Empty;

    public PinPad()
    {
        AddThemeConstantOverride("separation", 8);
        _prompt.HorizontalAlignment = HorizontalAlignment.Center;
        _prompt.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _prompt.AddThemeColorOverride("font_color", new Color("e7c98a"));
        _prompt.AddThemeFontSizeOverride("font_size", 16);
        AddChild(_prompt);
        _dots.HorizontalAlignment = HorizontalAlignment.Center;
        _dots.AddThemeFontSizeOverride("font_size", 30);
        AddChild(_dots);
        GridContainer grid = new() { Columns = 3, SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        AddChild(grid);
        // Null marks an action key. Three columns fill row by row, so slot 9 is bottom-left
        // (clear), slot 10 puts 0 in the centre and slot 11 is bottom-right (OK).
        string[] layout = { "1", "2", "3", "4", "5", "6", "7", "8", "9", null, "0", null };
        for (int i = 0; i < _buttons.Length; i++)
        {
            // Copied into a per-iteration local so each Pressed lambda keeps its own digit rather
            // than the last one.
            string d = layout[i];
            Button button = new()
            {
                Text = d ?? (i == 9 ? TKeys.Tr("STORAGE_CLEAR") : TKeys.Tr("STORAGE_OK")),
                CustomMinimumSize = new Vector2(92, 52),
            };
            button.AddThemeFontSizeOverride("font_size", d == null ? 14 : 22);
            UiStyle.TexSlot(button);
            ClickFlash.Attach(button);
            // Each digit string is one character, so d[0] is the key's character.
            if (d != null)
                button.Pressed += () => Press(d[0]);
            else if (i == 9)
                button.Pressed += Backspace;
            else
                button.Pressed += Submit;
            _buttons[i] = button;
            grid.AddChild(button);
        }
        UpdateDots();
    }

    public string Prompt
    {
        get { return _prompt.Text; }
        set { _prompt.Text = value; }
    }

    /// <summary>
    /// Write-only. It disables or enables all twelve buttons, including clear and OK.
    /// </summary>
    public bool Enabled
    {
        set
        {
            foreach (Button button in _buttons)
                button.Disabled = !value;
        }
    }

    public void Reset()
    {
        _pin = string.Empty;
        UpdateDots();
    }

    void Press(char digit)
    {
        // Presses past the fourth digit are ignored; they never overwrite the entry.
        if (_pin.Length < 4)
        {
            _pin += digit;
            UpdateDots();
        }
    }

    void Backspace()
    {
        if (_pin.Length > 0)
        {
            // Drops the final character, so "123" becomes "12".
            _pin = _pin[..^1];
            UpdateDots();
        }
    }

    void Submit()
    {
        if (_pin.Length != 4)
            return;
        // Copied before Reset so the handler receives the entered PIN. Because the pad is already
        // empty when Submitted fires, the handler can set a new Prompt on a clean pad.
        string entered = _pin;
        Reset();
        Submitted?.Invoke(entered);
    }

    void UpdateDots()
    {
        // Always four symbols, filled for each entered digit: "12" shows "● ● ○ ○" with two spaces
        // between symbols.
        string[] shown = new string[4];
        for (int i = 0; i < shown.Length; i++)
            shown[i] = i < _pin.Length ? "●" : "○";
        _dots.Text = string.Join("  ", shown);
    }
}
