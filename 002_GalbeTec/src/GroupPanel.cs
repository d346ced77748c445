/*
 * Builds the party window, which shows a title and then, for each member, a name row with level
 * and role icon followed by an HP bar. It redraws whenever the party or your own stats change.
 * _Ready subscribes handlers to the session's Party, Leadership and Stats events and _ExitTree
 * removes the same handlers. Rebuild clears the column and refills it, and MemberRow picks the row
 * type for each member. The leader gets a button on every other member's row that opens the role
 * menu, and everyone else gets plain text. Your own level and HP are read from GameSession.Stats
 * instead of from your party entry. A deferred debug hook can assign roles and open the role menu
 * from environment variables.
 */
using Godot;
using Obverio.Shared;

// Gruppenfenster: zeigt jedes Mitglied mit Stufe, Rollen-Icon und HP-Balken.
public partial class GroupPanel : PanelContainer
{
    /// <summary>
    /// Fill colour of every HP bar, passed to UiStyle.Bar.
    /// </summary>
    static readonly Color HpColor = new("c8372d");

    const float RowHeight = 30f;
    const float RoleIconSize = 18f;

    /// <summary>
    /// Holds every row and bar; it is only assigned in _Ready, so Rebuild must not run before that.
    /// </summary>
    VBoxContainer _column = null!;

    public override void _Ready()
    {
        // The panel and column let clicks pass through, so only the leader's row buttons, which
        // use MouseFilter Stop, take mouse input.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", UiStyle.Panel());
        _column = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        _column.AddThemeConstantOverride("separation", 4);
        AddChild(_column);
        GameSession.Party.Changed += Rebuild;
        // Rollen-Stand mit jedem Party- und Fuehrungs-Wechsel frisch holen.
        GameSession.Party.Changed += LeadershipActions.RefreshOffline;
        GameSession.Leadership.Changed += LeadershipActions.RefreshOffline;
        GameSession.Stats.Changed += OnStatsChanged;
        // ApplyDebugRank runs before the first Rebuild and RefreshOffline, so the first drawn
        // state already includes it.
        LeadershipActions.ApplyDebugRank();
        // The events only fire on later changes, so the current party is drawn once here.
        Rebuild();
        LeadershipActions.RefreshOffline();
        // Debug: Rollen verteilen und das Rollen-Menue eines benannten Mitglieds oeffnen
        Callable.From(OpenDebugMenu).CallDeferred();
    }

    /// <summary>
    /// Removes exactly the four handlers added in _Ready; any new subscription there needs a
    /// matching removal here, or the events would keep calling into this freed panel.
    /// </summary>
    public override void _ExitTree()
    {
        GameSession.Party.Changed -= Rebuild;
        GameSession.Party.Changed -= LeadershipActions.RefreshOffline;
        GameSession.Leadership.Changed -= LeadershipActions.RefreshOffline;
        GameSession.Stats.Changed -= OnStatsChanged;
    }

    // Eigene Werte haben sich geaendert — Fenster neu aufbauen.
    void OnStatsChanged()
    {
        // Outside a party the panel is already empty and hidden, so a rebuild would change
        // nothing.
        if (GameSession.Party.InParty) Rebuild();
    }

    void Rebuild()
    {
        // QueueFree frees children at the end of the frame, so the old rows stay in the column
        // until then, after the new ones are added.
        foreach (var child in _column.GetChildren()) child.QueueFree();
        // Leaving the party empties the column and hides the whole panel.
        Visible = GameSession.Party.InParty;
        if (!Visible) return;

        var title = new Label { Text = TKeys.Tr("GROUP_TITLE"), MouseFilter = MouseFilterEnum.Ignore };
        title.AddThemeFontSizeOverride("font_size", 13);
        title.AddThemeColorOverride("font_color", new Color("d9c28a"));
        _column.AddChild(title);

        foreach (var member in GameSession.Party.Members)
        {
            _column.AddChild(MemberRow(member));
            var stats = GameSession.Stats;
            var bar = new ProgressBar
            {
                MaxValue = member.IsSelf ? stats.MaxHp : member.MaxHp,
                Value = member.IsSelf ? stats.Hp : member.Hp,
                CustomMinimumSize = new Vector2(0, 10),
                MouseFilter = MouseFilterEnum.Ignore,
            };
            UiStyle.Bar(bar, HpColor);
            _column.AddChild(bar);
        }
    }

    // Name + Icon der Rolle. Fuer den Fuehrer ist die Zeile eines anderen Mitglieds
    // ein Knopf (Tooltip mit der Rolle), der das Rollen-Menue oeffnet; sonst normaler Text.
    Control MemberRow(PartyMember member)
    {
        var party = GameSession.Party;
        int level = member.IsSelf ? GameSession.Stats.Level : member.Level;
        // The leader's row gets a "* " prefix, for example "* Name  <HUD_LEVEL text> 12".
        string label = member.Id == party.LeaderId ? "* " : "";
        string row = $"{label}{member.Name}  {TKeys.Tr("HUD_LEVEL")} {level}";
        // Lightening the class colour by 40% keeps the name readable on the panel.
        var tint = GameData.GetClass(member.Class).Color.Lightened(0.4f);
        // A member without a role gives a null role, so the icon can be null; the label branch
        // checks for this.
        var currentRole = Leadership.Role(party.RoleOf(member.Id));
        var icon = LeadershipRoleMenu.LoadIcon(currentRole?.Icon);

        // Only the leader gets clickable rows, and never on their own row.
        if (party.IsLeader && !member.IsSelf)
        {
            var btn = new Button
            {
                Text = row, Icon = icon, Flat = true, Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(0, RowHeight),
                FocusMode = FocusModeEnum.None,
                MouseFilter = MouseFilterEnum.Stop,
                TooltipText = currentRole == null ? TKeys.Tr("LEAD_MENU_TITLE") : TKeys.Tr(TKeys.LeadRole(currentRole.Id)),
            };
            // Caps the icon at 18 px, matching the TextureRect size used in plain rows.
            btn.AddThemeConstantOverride("icon_max_width", (int)RoleIconSize);
            btn.AddThemeFontSizeOverride("font_size", 12);
            btn.AddThemeColorOverride("font_color", tint);
            btn.AddThemeColorOverride("font_hover_color", Colors.White);
            // The lambda captures this member and this button, so each button opens the menu for
            // its own member, placed at the button's bottom-right corner in global coordinates.
            btn.Pressed += () => LeadershipRoleMenu.Open(this, member, btn.GetGlobalRect().End);
            return btn;
        }

        var hbox = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        hbox.AddThemeConstantOverride("separation", 4);
        if (icon != null)
        {
            hbox.AddChild(new TextureRect
            {
                Texture = icon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                CustomMinimumSize = new Vector2(RoleIconSize, RoleIconSize),
                MouseFilter = MouseFilterEnum.Ignore,
            });
        }
        var nameLabel = new Label { Text = row, MouseFilter = MouseFilterEnum.Ignore };
        nameLabel.AddThemeFontSizeOverride("font_size", 12);
        nameLabel.AddThemeColorOverride("font_color", tint);
        hbox.AddChild(nameLabel);
        return hbox;
    }

    // Debug-Start: OBVERIO_LEADROLES="Name1=sword_attack;Name2=hp_boost" gibt je einem
    // Kameraden seine Rolle; OBVERIO_LEADMENU=<Name> oeffnet danach das Rollen-Menue
    // des benannten Mitglieds.
    void OpenDebugMenu()
    {
        string name = DebugEnv.Get("OBVERIO_LEADMENU"), roles = DebugEnv.Get("OBVERIO_LEADROLES");
        // Nothing is scheduled when neither variable is set.
        if (name.Length == 0 && roles.Length == 0) return;
        // processAlways lets the 1.5 s timer run even while the scene tree is paused.
        GetTree().CreateTimer(1.5, processAlways: true).Timeout += () =>
        {
            // For "A=x;;B", the empty entry is dropped, "B" is skipped because it has no "=", and
            // A gets role x; names that Find does not match are ignored.
            foreach (var pair in roles.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=');
                if (kv.Length != 2) continue;
                var member = GameSession.Party.Find(kv[0].Trim());
                if (member != null) LeadershipActions.AssignRole(member.Id, kv[1].Trim());
            }
            // Logs the lead bonuses after the assignments above.
            GD.Print($"[LEAD] Angriff {GameSession.Stats.LeadAttack} MaxHP {GameSession.Stats.LeadMaxHp} Tempo {GameSession.Stats.LeadAttackSpeed}");
            if (name.Length > 0)
            {
                var member = GameSession.Party.Find(name);
                // This menu is placed at the panel's bottom-right corner.
                if (member != null) LeadershipRoleMenu.Open(this, member, GetGlobalRect().End);
            }
        };
    }
}
