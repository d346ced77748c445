/*
 * Builds a panel with a centred name label and HP bar beside a close button, then polls the
 * current player's target every frame to decide whether to show it. The name text and bar maximum
 * are rewritten only when the target changes, while the bar value is refreshed each frame.
 * Pressing close asks the player to clear the target.
 */
using Godot;

/// Small frame under the HUD holding the player's current selected target: name
/// + level + HP bar + a close button. Invisible while nothing is targeted.
public partial class TargetBar : PanelContainer
{
    private Label _name;
    private ProgressBar _hp;
    /// <summary>
    /// Monster whose name and max HP are currently written into the bar; reset to null whenever the
    /// bar hides.
    /// </summary>
    private Monster _shown;

    private const float BarWidth = 320f;
    private static readonly Color HpColor = new("c8372d");

    public override void _Ready()
    {
        Visible = false;
        AddThemeStyleboxOverride("panel", UiStyle.Panel());

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        AddChild(row);

        var col = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        col.AddThemeConstantOverride("separation", 4);
        row.AddChild(col);

        _name = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _name.AddThemeFontSizeOverride("font_size", 14);
        col.AddChild(_name);

        _hp = new ProgressBar { CustomMinimumSize = new Vector2(BarWidth, 16f) };
        UiStyle.Bar(_hp, HpColor);
        col.AddChild(_hp);

        var close = new Button
        {
            Text = "×",
            CustomMinimumSize = new Vector2(48f, 48f),
            FocusMode = Control.FocusModeEnum.None,
        };
        UiStyle.Slot(close);
        close.Pressed += () => Player.Current?.ClearTarget();
        row.AddChild(close);
    }

    public override void _Process(double delta)
    {
        var target = Player.Current?.Target;
        // A freed or dead target hides the bar, and clearing _shown makes the labels rewrite if
        // that monster is targeted again.
        if (target is null || !GodotObject.IsInstanceValid(target) || !target.IsAlive)
        {
            Visible = false;
            _shown = null;
            return;
        }
        // The translated name string is rebuilt only when the target switches, not every frame.
        if (target != _shown)
        {
            _shown = target;
            _name.Text = $"{TKeys.Tr(target.Info.NameKey)}  {TKeys.Tr("HUD_LEVEL")} {target.Info.Level}";
            // MaxValue is set before Value below, so the new HP is not clamped to the previous
            // monster's maximum.
            _hp.MaxValue = target.Info.MaxHp;
        }
        _hp.Value = target.Hp;
        Visible = true;
    }
}
