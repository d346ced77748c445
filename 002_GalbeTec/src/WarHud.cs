/*
 * Shows a clan-war status banner across the top of the screen, rebuilt every frame from
 * WarClient's data. _Ready styles and hides the label, then starts WarDemo. _Process shows it only
 * while WarClient.Fighting and writes a score-and-clock line, a round or spectator line, and one
 * line per buff.
 */
using Godot;

// Real-time match HUD. It keeps the normal game visible under a compact top bar: own clan and
// score, the opponent, the clock, the round banner and the player's buffs with their remaining
// seconds.
public partial class WarHud : Label
{
    public static readonly Color Own   = new Color("7be07b");
    public static readonly Color Foe   = new Color("ff6a5a");

    public override void _Ready()
    {
        // Ignoring the mouse lets clicks pass through the banner to the game underneath.
        MouseFilter         = MouseFilterEnum.Ignore;
        HorizontalAlignment = HorizontalAlignment.Center;
        SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide);
        OffsetTop = 100;
        OffsetBottom = 170;
        AddThemeColorOverride("font_color", new Color("f2e2c0"));
        AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        AddThemeConstantOverride("outline_size", 6);
        AddThemeFontSizeOverride("font_size", 20);
        Visible = false;
        WarDemo.Start(GetTree());
    }

    public override void _Process(double delta)
    {
        Visible = WarClient.Fighting;
        if (!Visible) return;
        WarStateMsg state = WarClient.State;
        // The point limit appears only when positive: a PointLimit of 50 adds " / 50", while 0
        // adds nothing.
        string pass = state.PointLimit > 0 ? $" / {state.PointLimit}" : "";
        // Remaining seconds are rounded up, so 4.2 s left shows as 5.
        string text = $"{GameSession.Guild.Name} {state.ScoreOwn} : {state.ScoreOpp} {state.Opponent}{pass}   {WarClient.ClockText((int)System.Math.Ceiling(WarClient.StateLeft))}";
        if (state.Round > 0)
        {
            string side = state.Spectator ? TKeys.Tr("WAR_SPECTATOR")
                : state.Role == "attack" ? TKeys.Tr("WAR_ROLE_ATTACK") : TKeys.Tr("WAR_ROLE_DEFEND");
            text += "\n" + string.Format(TKeys.Tr("WAR_ROUND"), state.Round, state.Rounds) + " · " + side;
        }
        else if (state.Spectator)
        {
            text += "\n" + TKeys.Tr("WAR_SPECTATOR");
        }
        foreach (WarClient.BuffView buff in WarClient.Buffs)
        {
            // The format "0.#" prints a 12.5 percent buff as "12.5" and a 10 percent one as "10".
            text += $"\n{WarClient.SkillName(buff.Skill)} +{buff.Percent:0.#} % ({(int)System.Math.Ceiling(buff.Left)} s)";
        }
        Text = text;
    }
}
