/*
 * orange label that each frame sets its visibility from PvpClient.InDuel and, while shown, writes
 * the partner name and any running countdown.
 */
using Godot;

// "Vs <player>" in orange near the top of the screen while a duel is planned
public partial class DuelHint : Label
{
    public static readonly Color Orange = new Color("ffa23a");

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        HorizontalAlignment = HorizontalAlignment.Center;
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        OffsetTop = 64;
        OffsetBottom = 96;
        AddThemeColorOverride("font_color", Orange);
        AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        AddThemeConstantOverride("outline_size", 6);
        AddThemeFontSizeOverride("font_size", 22);
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // everything after this runs only while a duel is on.
        Visible = PvpClient.InDuel;
        if (!Visible) return;
        // the countdown advances by this label's frame delta, so it ticks only while the label is
        // processing.
        if (PvpClient.Countdown) PvpClient.TickCountdown((float)delta);
        // seconds are rounded up and never shown below 1: 2.3 shows 3, and 0.2 or a negative value
        // shows 1.
        Text = TKeys.Tr("DUEL_VS") + " " + PvpClient.Partner +
               (PvpClient.Countdown ? $"  -  {TKeys.Tr("DUEL_STARTS_IN")} {Mathf.Max(1, Mathf.CeilToInt(PvpClient.Seconds))}" : string.Empty);
    }
}
