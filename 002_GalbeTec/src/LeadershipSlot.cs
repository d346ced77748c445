/*
 * An icon slot showing the leadership rank, with a tooltip built from that rank. It subscribes to
 * GameSession.Leadership.Changed in _Ready and unsubscribes in _ExitTree, and each change rebuilds
 * the tooltip and the rank label. The tooltip lists the level, each role unlocked at that rank
 * with its effect, the leader share when it is above zero, and progress toward the next book.
 */
using System.Linq;
using System.Text;
using Godot;

// L'icone de la competence de leadership du personnage. Elle se met a jour
// a chaud, niveau par niveau.
public partial class LeadershipSlot : IconSlot
{
    private const string IconPath = "res://assets/icons/skills/lead.png";
    private static readonly Color Cream = new Color("f2e2c0");

    private Label _level;

    public LeadershipSlot(float size) : base(size)
    {
    }

    public override void _Ready()
    {
        base._Ready();

        UsePlainStyle(false);

        // The label sits in the bottom strip of the slot, inset 2 px on each side. For a 64 px
        // slot it starts at y=46 and is 60 px wide.
        _level = new Label
        {
            Position = new Vector2(2f, Size.Y - 18f),
            Size = new Vector2(Size.X - 4f, 16f),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _level.AddThemeFontSizeOverride("font_size", 10);
        _level.AddThemeColorOverride("font_color", Cream);
        _level.AddThemeColorOverride("font_outline_color", Colors.Black);
        _level.AddThemeConstantOverride("outline_size", 4);
        AddChild(_level);

        GameSession.Leadership.Changed += Refresh;
        // Refresh runs once straight away, so the slot is filled before any change event arrives.
        Refresh();
    }

    public override void _ExitTree()
    {
        // Unsubscribing keeps the book from calling Refresh on a node that has left the tree.
        GameSession.Leadership.Changed -= Refresh;
        base._ExitTree();
    }

    private void Refresh()
    {
        LeadershipBook book = GameSession.Leadership;
        int rank = book.Rank;

        // Le tooltip suit le niveau : il change quand un livre passe, et avec
        // lui les roles debloques.
        var desc = new StringBuilder();
        desc.Append($"{TKeys.Tr("LEAD_SKILL_NAME")} {Leadership.Label(rank)}\n{TKeys.Tr("LEAD_SKILL_DESC")}");
        foreach (LeadershipRoleDto role in Leadership.Roles.Where(r => Leadership.Unlocked(r.Id, rank)))
            desc.Append($"\n{TKeys.Tr(TKeys.LeadRole(role.Id))}: {LeadershipActions.EffectText(role.Id, rank)}");

        float share = Leadership.LeaderSharePercent(rank);
        // The "0.##" format trims trailing zeros: 12.5 prints as "12.5" and 10 prints as "10".
        if (share > 0f) desc.Append("\n").Append(string.Format(TKeys.Tr("LEAD_LEADER_SHARE"), share.ToString("0.##")));

        LeadershipTrainingDto next = Leadership.TrainingFor(rank);
        // The book line is skipped when TrainingFor returns null or the item id is unknown to
        // ItemDatabase.
        if (next != null)
        {
            ItemInfo item = ItemDatabase.Get(next.Item);
            if (item != null)
            {
                int needed = Leadership.BooksNeeded(rank);
                desc.Append("\n").Append(string.Format(
                    TKeys.Tr("LEAD_NEXT_BOOK"), $"{TKeys.Tr(item.NameKey)} ({book.Done}/{needed})"));
            }
        }

        SetContent(LeadershipRoleMenu.LoadIcon(IconPath), Colors.White, 0, desc.ToString());
        _level.Text = Leadership.Label(rank);
    }
}
