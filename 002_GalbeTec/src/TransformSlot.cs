/*
 * Keeps a hotbar slot in step with the transformation's progress. _Ready adds a small outlined
 * rank label, subscribes Refresh to GameSession.Transform.Changed, and runs it once so the slot
 * shows the current state at once. Refresh rebuilds the icon, the tooltip and the label text on
 * every change, and _ExitTree drops the subscription.
 */
using Godot;

// Transformation on the hotbar: shows the rank, and the tooltip names the next book to read
// with how many books are done.
public partial class TransformSlot : IconSlot
{
    private static readonly Color Cream = new("f2e2c0");
    private const string IconPath = "res://assets/icons/skills/transform.png";

    private Label _level;

    public TransformSlot(float size) : base(size) { }

    public override void _Ready()
    {
        base._Ready();
        UsePlainStyle(false);
        // Places the label in an 18 px strip at the bottom, inset 2 px per side; a 48 px slot
        // gives y = 30 and width 44.
        _level = new Label
        {
            Position = new Vector2(2, Size.Y - 18),
            Size = new Vector2(Size.X - 4, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _level.AddThemeFontSizeOverride("font_size", 10);
        _level.AddThemeColorOverride("font_color", Cream);
        _level.AddThemeColorOverride("font_outline_color", Colors.Black);
        _level.AddThemeConstantOverride("outline_size", 4);
        AddChild(_level);
        GameSession.Transform.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree()
    {
        // Without this, the event would keep calling Refresh on a node that has left the tree.
        GameSession.Transform.Changed -= Refresh;
        base._ExitTree();
    }

    private void Refresh()
    {
        var book = GameSession.Transform;
        var tip = TKeys.Tr("TRANSFORM_SKILL_NAME") + " " + book.Label + "\n"
                  + TransformActions.Tooltip(book.Rank);
        var next = Transformations.TrainingFor(book.Rank);
        // If there is no next book, or its item is not in the database, the tooltip ends at the
        // rank description.
        if (next != null)
        {
            var info = ItemDatabase.Get(next.Item);
            if (info != null)
                tip += "\n" + string.Format(TKeys.Tr("LEAD_NEXT_BOOK"),
                    TKeys.Tr(info.NameKey) + $" ({book.Done}/{Transformations.BooksNeeded(book.Rank)})");
        }
        SetContent(LeadershipRoleMenu.LoadIcon(IconPath), Colors.White, 0, tip);
        _level.Text = book.Label;
    }
}
