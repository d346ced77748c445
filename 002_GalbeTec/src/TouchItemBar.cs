/*
 * Shows the name of the item in the selected inventory cell above four action buttons: use,
 * special, add to quick bar and drop. SetSelected stores the index, looks up the stack through the
 * source delegate, and sets the label text; it disables every button when no item info is found.
 * Each button re-checks the slot when clicked, so a cell emptied after selection does nothing.
 * _Ready must run before SetSelected can update the label or the buttons, and the null checks skip
 * them until then.
 */
using System;
using Godot;

/// <summary>
/// Kleine Leiste zur ausgewählten Inventarzelle: Benutzen / Spezial /
/// in die Schnellzugriffsleiste / Fallenlassen.
/// </summary>
public partial class TouchItemBar : VBoxContainer
{
    private readonly Func<Inventory> _source;
    private readonly Action<int> _special;
    private Label _name;
    private readonly Button[] _buttons = new Button[4];
    /// <summary>
    /// -1 marks "no cell selected"; both SetSelected and the click guard in Add treat it that way.
    /// </summary>
    private int _selected = -1;

    public TouchItemBar(Func<Inventory> source, Action<int> special)
    {
        _source = source;
        _special = special;
    }

    public override void _Ready()
    {
        // ACHTUNG: KEIN Klick-Stopp hier.
        // Die Knöpfe unten fangen ihre eigenen Klicks.
        MouseFilter = MouseFilterEnum.Pass;
        AddThemeConstantOverride("separation", (int)TouchUi.Mm(1f));

        _name = DarkStyle.Label("", Mathf.Max(13, (int)TouchUi.Mm(2.2f)),
            DarkStyle.TitleText, HorizontalAlignment.Center);
        // Umbrechen statt abschneiden, sonst bleibt von einem langen Namen
        // nur ein Bruchstück übrig.
        _name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _name.CustomMinimumSize = new Vector2(TouchUi.Mm(16f), 0f);
        _name.SizeFlagsVertical = SizeFlags.ExpandFill;
        _name.VerticalAlignment = VerticalAlignment.Bottom;
        AddChild(_name);

        // The lambdas read _selected when clicked, not when created, so they always act on the
        // current selection.
        _buttons[0] = Add("TOUCH_ITEM_USE", () => ItemActions.UseSlot(_selected));
        _buttons[1] = Add("TOUCH_ITEM_SPECIAL", () => _special(_selected));
        _buttons[2] = Add("TOUCH_ITEM_TO_BAR", ToBar);
        _buttons[3] = Add("TOUCH_ITEM_DROP", Drop);
        // Starts empty, with all buttons disabled and the hint text shown.
        SetSelected(-1);
    }

    private Button Add(String key, Action action)
    {
        var b = TouchKit.TextButton(TKeys.Tr(key), () =>
        {
            // Ignores the click when nothing is selected or the selected slot has become empty
            // since selection.
            if (_selected >= 0 && _source()[_selected] != null) action();
        });
        b.CustomMinimumSize = new Vector2(0f, TouchUi.Mm(8f));
        AddChild(b);
        return b;
    }

    public void SetSelected(int index)
    {
        _selected = index;
        var stack = index >= 0 ? _source()[index] : null;
        // Without a stack, null is passed as the item id; a null info then means there is nothing
        // to act on.
        ItemInfo info = ItemDatabase.Get(stack?.ItemId);
        foreach (Button b in _buttons)
            if (b != null) b.Disabled = info == null;
        if (_name != null)
            _name.Text = info == null
                ? TKeys.Tr("TOUCH_ITEM_HINT")
                : TKeys.Tr(info.NameKey) + (stack.Plus > 0 ? $" +{stack.Plus}" : "");
    }

    private void ToBar()
    {
        // _selected was already checked by the guard in Add.
        ItemStack stack = _source()[_selected];
        if (stack != null)
            GameSession.QuickSlots.AssignFirstFree(new QuickEntry(QuickKind.Item, stack.ItemId));
    }

    private void Drop()
    {
        ItemStack stack = _source()[_selected];
        if (stack != null) GroundDrop.Drop(IconSlot.Payload("inv", _selected, stack.ItemId), true);
    }
}
