using System.Collections.Generic;
using Godot;

/// <summary>
/// Touch menu: a grid of round buttons over a dim screen, one per window or action. Tapping an
/// entry runs it and closes the menu; tapping beside the grid closes it.
/// </summary>
public partial class TouchMenu : Control
{
    private const float ButtonMm = 12f;
    private const int Columns = 4;

    public record Entry(string Icon, string TitleKey, System.Action Action);

    private readonly List<Entry> _entries;

    public bool IsOpen => Visible;

    public TouchMenu(List<Entry> entries)
    {
        _entries = entries;
    }

    /// <summary>The round button with three lines that opens the menu.</summary>
    public static TouchRoundButton CreateOpener(System.Action pressed)
    {
        var button = new TouchRoundButton(TouchUi.Target) { MenuLines = true };
        button.Tapped += pressed;
        return button;
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // While open the menu takes every touch, so a tap beside the grid reaches _GuiInput.
        MouseFilter = MouseFilterEnum.Stop;
        Visible = false;
        AddChild(new ColorRect { Color = new Color(0f, 0f, 0f, 0.45f), MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1f, AnchorBottom = 1f });

        var grid = new GridContainer { Columns = Columns, MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", (int)TouchUi.Mm(4f));
        grid.AddThemeConstantOverride("v_separation", (int)TouchUi.Mm(4f));
        AddChild(grid);
        foreach (Entry entry in _entries)
        {
            var button = new TouchRoundButton(TouchUi.Mm(ButtonMm));
            button.SetIcon(GD.Load<Texture2D>(entry.Icon), Colors.White);
            button.SetCaption(TKeys.Tr(entry.TitleKey));
            button.Tapped += () => { Close(); entry.Action(); };
            grid.AddChild(button);
        }
        grid.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        grid.GrowHorizontal = GrowDirection.Both;
        grid.GrowVertical = GrowDirection.Both;
    }

    public void Open() => Visible = true;

    public void Close() => Visible = false;

    public void Toggle() => Visible = !Visible;

    public override void _GuiInput(InputEvent @event)
    {
        // Only taps that miss every button get here.
        if ((@event is InputEventScreenTouch { Pressed: true }) ||
            (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }))
        {
            Close();
            AcceptEvent();
        }
    }
}
