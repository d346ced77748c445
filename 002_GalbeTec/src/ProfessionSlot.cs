/*
 * Shows a profession as an item-style slot: the profession's icon, a tooltip with its name, label
 * and rank lines, and the book's label drawn small over the bottom of the icon. It subscribes to
 * that profession book's Changed event in _Ready and unsubscribes in _ExitTree. On each change it
 * redraws the icon, tooltip and label together.
 */
using Godot;

/// <summary>
/// Profession-menu slot. It inherits the exact visual base of the item slot;
/// only the proficiency text below the icon distinguishes it from an item.
/// </summary>
public partial class ProfessionSlot : IconSlot
{
    private static readonly Color Cream = new("f2e2c0");

    private readonly string _profession;
    private readonly string _iconPath;
    private Label _level;

    public ProfessionSlot(float size, string profession, string iconPath) : base(size)
    {
        _profession = profession;
        _iconPath = iconPath;
    }

    public override void _Ready()
    {
        base._Ready();
        UsePlainStyle(false);
        // The label sits 2 pixels in from each side and 2 above the bottom, so in a 64-pixel slot
        // it spans y 46 to 62. Ignoring the mouse lets hover and clicks reach the slot underneath.
        _level = new Label
        {
            Position = new Vector2(2, Size.Y - 18),
            Size = new Vector2(Size.X - 4, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _level.AddThemeFontSizeOverride("font_size", 10);
        _level.AddThemeColorOverride("font_color", Cream);
        _level.AddThemeColorOverride("font_outline_color", Godot.Colors.Black);
        _level.AddThemeConstantOverride("outline_size", 4);
        AddChild(_level);
        GameSession.Profession(_profession).Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        GameSession.Profession(_profession).Changed -= Refresh;
        base._ExitTree();
    }

    private void Refresh()
    {
        var book = GameSession.Profession(_profession);
        var extra = TKeys.Tr("PROF_NO_EFFECT");
        var tip = $"{ProfessionActions.Name(_profession)} {book.Label}\n{ProfessionActions.RankLines(book)}\n{extra}";
        SetContent(LeadershipRoleMenu.LoadIcon(_iconPath), Godot.Colors.White, 0, tip);
        _level.Text = book.Label;
    }
}
