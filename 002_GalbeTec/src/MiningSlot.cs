/*
 * Keeps a HUD tile showing the mining level in step with game state. _Ready adds a small outlined
 * label along the tile's bottom, subscribes Refresh to the mining and equipment change events, and
 * calls it once so the tile is filled straight away. _ExitTree removes those handlers. Refresh
 * rebuilds the icon, tooltip and level text from the current session each time it runs.
 */
using Godot;

/// <summary>
/// HUD tile for mining: shows the mining level, with a tooltip listing the rank,
/// the dig level <see cref="Mining.MinLevel"/> and the worn pickaxe's charge.
/// </summary>
public partial class MiningSlot : IconSlot
{
    private static readonly Color Cream = new Color("f2e2c0");

    private const string IconPath = "res://assets/icons/skills/mining.png";

    private Label _level;

    public MiningSlot(float size) : base(size) { }

    public override void _Ready()
    {
        base._Ready();
        UsePlainStyle();

        // Inset 2 pixels on each side, and the 16-pixel-high text ends 2 pixels above the tile's
        // bottom edge.
        _level = new Label
        {
            Position = new Vector2(2, Size.Y - 18),
            Size = new Vector2(Size.X - 4, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _level.AddThemeFontSizeOverride("font_size", 10);
        _level.AddThemeColorOverride("font_color", Cream);
        _level.AddThemeColorOverride("font_outline_color", Colors.Black);
        _level.AddThemeConstantOverride("outline_size", 4);
        AddChild(_level);

        GameSession.Mining.Changed += Refresh;
        GameSession.Equipment.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        GameSession.Mining.Changed -= Refresh;
        GameSession.Equipment.Changed -= Refresh;
        base._ExitTree();
    }

    private void Refresh()
    {
        MiningBook book = GameSession.Mining;
        string tip = TKeys.Tr("MINING_NAME") + " " + book.Label + "\n"
            + MiningUi.RankLine() + "\n"
            + TKeys.Tr("MINE_LEVEL") + " " + Mining.MinLevel;
        EquippedItem pick = PickaxeMastery.Worn(GameSession.Equipment);
        // The charge line is added only while a pickaxe is worn.
        if (pick != null) tip += "\n" + MiningUi.PickLine(pick.Charge);
        SetContent(LeadershipRoleMenu.LoadIcon(IconPath), Colors.White, 0, tip);
        _level.Text = book.Label;
    }
}
