/*
 * A right-click popup that lets the player give one party member a leadership role. One shared
 * instance is built on first use, added under the host's parent (or the host when it has none),
 * and reused by later calls. Each Show clears the panel and rebuilds it from the current party: a
 * title, the skill level, one button per role, and a "none" entry when the member already holds a
 * role. Choosing a row hides the menu and passes the choice to LeadershipActions.AssignRole. A
 * press outside the panel or ui_cancel hides it. LoadIcon is also used by the icon slots.
 */
using System;
using System.Linq;
using Godot;

// Le menu du clic droit sur un membre du groupe : il choisit le role. Un role
// demande une branche ; le niveau de leadership le deverrouille et limite le
// nombre de titulaires.
public partial class LeadershipRoleMenu : PanelContainer
{
    private const float MenuWidth = 300f;
    private const float IconSize = 26f;

    private static LeadershipRoleMenu _instance;

    public static void Open(Control host, PartyMember member, Vector2 screenPosition)
    {
        // The static field can still point at a freed node, so IsInstanceValid is checked as well
        // as null; in either case a new menu is built.
        if (_instance == null || !GodotObject.IsInstanceValid(_instance))
        {
            _instance = new LeadershipRoleMenu { Name = "LeadershipRoleMenu" };
            (host.GetParent() ?? host).AddChild(_instance);
        }
        _instance.Show(member, screenPosition);
    }

    public override void _Ready()
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        ZIndex = 50;
        // With TopLevel the panel ignores its parent's transform, so PlaceNear can position it by
        // screen coordinates. ZIndex 50 draws it above neighbouring controls.
        TopLevel = true;
        PopupMenuKit.StylePanel(this);
    }

    public override void _ExitTree()
    {
        // The static field is cleared only when it points at this node, so the next Open builds a
        // fresh menu.
        if (_instance == this) _instance = null;
    }

    // Clic hors du menu : il se ferme.
    public override void _Input(InputEvent @event)
    {
        if (!Visible) return;
        // Any mouse press outside the panel hides it, whichever button is used. The event is not
        // marked as handled, so the click still reaches whatever lies beneath.
        if (@event is InputEventMouseButton click && click.Pressed &&
            !GetGlobalRect().HasPoint(click.GlobalPosition))
        {
            Visible = false;
            return;
        }
        if (@event.IsActionPressed("ui_cancel"))
        {
            Visible = false;
            // Escape hides the menu and consumes the event, so no other node reacts to the same
            // ui_cancel press.
            GetViewport().SetInputAsHandled();
        }
    }

    private void Show(PartyMember member, Vector2 screenPosition)
    {
        // Every row is rebuilt on each opening, so the labels match the rank and roles at that
        // moment.
        foreach (var child in GetChildren()) child.QueueFree();

        PartyData party = GameSession.Party;
        int rank = party.LeaderRank;
        // An empty string means no role. The code reads current.Length, so the "none" row only
        // appears when the member holds a role.
        string current = party.RoleOf(member.Id);

        var column = new VBoxContainer { CustomMinimumSize = new Vector2(MenuWidth, 0f) };
        column.AddThemeConstantOverride("separation", 4);
        AddChild(column);

        var title = new Label
        {
            Text = TKeys.Tr("LEAD_MENU_TITLE") + ": " + member.Name,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.AddThemeColorOverride("font_color", new Color("ffd24a"));
        column.AddChild(title);

        var skill = new Label
        {
            Text = TKeys.Tr("LEAD_SKILL_NAME") + " " + Leadership.Label(rank) +
                   (member.HasBranch ? "" : "  (" + TKeys.Tr("LEAD_NO_BRANCH_SHORT") + ")"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        skill.AddThemeFontSizeOverride("font_size", 13);
        skill.AddThemeColorOverride("font_color", new Color("d9c28a"));
        column.AddChild(skill);

        foreach (var role in Leadership.Roles)
            column.AddChild(RoleButton(member, role, rank, current));

        if (current.Length > 0)
            column.AddChild(PopupMenuKit.Button(TKeys.Tr("LEAD_ROLE_NONE"), () => Choose(member.Id, "")));

        Visible = true;
        PopupMenuKit.PlaceNear(this, screenPosition);
    }

    // Une ligne par role : le role, son effet a ce niveau, et pourquoi il
    // n'est pas accessible s'il ne l'est pas.
    private Control RoleButton(PartyMember member, LeadershipRoleDto role, int rank, string current)
    {
        PartyData party = GameSession.Party;
        bool unlocked = Leadership.Unlocked(role.Id, rank);
        // Only other members who hold this role are counted, and the count is compared with the
        // cap for this rank. Example: with a cap of 1 and one other holder, 1 >= 1 gives taken.
        bool taken = party.Members.Count(m =>
            m.Id != member.Id && party.RoleOf(m.Id) == role.Id)
            >= Leadership.MaxHolders(role.Id, rank);

        string detail;
        // The detail shows the lock reason first. Next it shows "taken", unless this member is the
        // holder. Otherwise it shows the role's effect at this rank.
        if (!unlocked) detail = string.Format(
            TKeys.Tr("LEAD_LOCKED_AT"), Leadership.Label(Leadership.UnlockRank(role.Id)));
        else if (taken && current != role.Id) detail = TKeys.Tr("LEAD_TAKEN");
        else detail = LeadershipActions.EffectText(role.Id, rank);

        string prefix = current == role.Id ? "✓ " : "";
        var button = PopupMenuKit.Button(
            $"{prefix}{TKeys.Tr(TKeys.LeadRole(role.Id))}  ({detail})", () => Choose(member.Id, role.Id));
        button.Alignment = HorizontalAlignment.Left;
        button.Icon = LoadIcon(role.Icon);
        button.ExpandIcon = false;
        button.AddThemeConstantOverride("icon_max_width", (int)IconSize);
        // A row is disabled when the role is locked, the member has no branch, the role is full
        // with other holders, or it is already this member's role. A member without a branch still
        // sees the effect text but cannot pick.
        button.Disabled = !unlocked || !member.HasBranch ||
                          (taken && current != role.Id) || current == role.Id;
        return button;
    }

    private void Choose(string memberId, string roleId)
    {
        Visible = false;
        LeadershipActions.AssignRole(memberId, roleId);
    }

    public static Texture2D LoadIcon(string path)
    {
        // LoadIcon returns null for an empty path or a missing resource, so the caller shows no
        // icon.
        if (string.IsNullOrEmpty(path) || !ResourceLoader.Exists(path)) return null;
        return GD.Load<Texture2D>(path);
    }
}
