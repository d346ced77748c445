using Godot;
using Obverio.Shared.Protocol;

/// <summary>
/// Popup menu triggered by right-clicking another player.
/// A single instance is reused. Possible actions are derived from the session state
/// at the moment of the click.
/// </summary>
public partial class PlayerMenu : PanelContainer
{
    /// <summary>Fixed width so every label wraps identically.</summary>
    const float MenuWidth = 230f;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree, so Open does nothing while no menu is in the tree.
    /// </summary>
    static PlayerMenu _instance;
    RemotePlayer _target;
    public static void Open(RemotePlayer target, Vector2 screenPosition) => _instance?.Show(target, screenPosition);

    public override void _Ready()
    {
        _instance = this;
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop; // clicks inside the menu must not reach the world
        ZIndex = 50;
        PopupMenuKit.StylePanel(this);

        // Visual verification harness: OBVERIO_TESTPLAYER spawns a remote player and,
        // with OBVERIO_PLAYERMENU=1, also opens the menu on it.
        string testName = DebugEnv.Get("OBVERIO_TESTPLAYER");
        if (testName.Length > 0)
        {
            // Deferred so the spawn and the open happen after the scene has finished entering the
            // tree.
            Callable.From(() =>
            {
                TestPlayers.Spawn(testName);
                if (DebugEnv.Get("OBVERIO_PLAYERMENU") == "1")
                {
                    var target = TestPlayers.Find(testName);
                    if (target != null) Show(target, new Vector2(520f, 250f));
                }
            }).CallDeferred();
        }
    }

    public override void _ExitTree()
    {
        // Only the registered instance clears the slot; a second menu leaving the tree must not
        // unregister the live one.
        if (_instance == this) _instance = null;
    }

    public override void _Process(double delta)
    {
        // The target left the scene or went away: close instead of aiming at a freed node.
        if (Visible && !IsInstanceValid(_target)) Visible = false;
    }

    // ---- close on click outside / Esc --------------------------------------------------

    public override void _Input(InputEvent @event)
    {
        if (!Visible) return;
        // Any press outside the panel closes the menu but is not consumed, so the same click still
        // reaches the world.
        if (@event is InputEventMouseButton button && button.Pressed && !GetGlobalRect().HasPoint(button.GlobalPosition))
        {
            Visible = false;
            return;
        }
        if (@event.IsActionPressed("ui_cancel"))
        {
            Visible = false;
            // Escape is consumed so other ui_cancel handlers do not also react to it.
            GetViewport().SetInputAsHandled();
        }
    }

    void Show(RemotePlayer target, Vector2 screenPosition)
    {
        _target = target;

        // QueueFree defers removal, so old rows may still be children this frame; the new box is
        // added beside them.
        foreach (var child in GetChildren()) child.QueueFree();
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(MenuWidth, 0f) };
        box.AddThemeConstantOverride("separation", 4);
        AddChild(box);

        string name = target.PlayerName;
        var header = new Label
        {
            Text = $"{name}  {TKeys.Tr("HUD_LEVEL")} {target.PlayerLevel}",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        header.AddThemeColorOverride("font_color", new Color("ffd24a"));
        box.AddChild(header);

        // ---- party ----
        PartyData party = GameSession.Party;
        // Party invites are offered only to someone not already in the party, and only when the
        // party has room and this player is its leader or has no party.
        if (!party.IsFull && (!party.InParty || party.IsLeader) && !party.Contains(name))
            box.AddChild(MakeButton("PLAYER_MENU_PARTY", () => GameSession.PartyService.Invite(name)));

        // ---- guild ----
        GuildData guild = GameSession.Guild;
        // Targets that already show a guild are skipped; an empty guild name means none.
        if (target.PlayerGuild.Length == 0 && guild.InGuild && guild.Can(GuildPermission.Invite))
            box.AddChild(MakeButton("PLAYER_MENU_GUILD", () => GameSession.GuildService.Invite(name)));

        // ---- whisper / trade / friend ----
        box.AddChild(MakeButton("PLAYER_MENU_WHISPER", () =>
        {
            // Online, a direct-message window opens; offline, the chat line is filled with a /w
            // command instead.
            if (Online.Active) DmClient.Open(name);
            else ChatBox.Instance?.Prefill("/w " + name + " ");
        }));
        box.AddChild(MakeButton("PLAYER_MENU_TRADE", () => TradeClient.Request(name)));
        if (Online.Active && !FriendClient.IsFriend(name))
            box.AddChild(MakeButton("PLAYER_MENU_FRIEND", () => FriendClient.Add(name)));

        bool pvp = Online.Active;

        // ---- duel / direct PK ----
        if (pvp)
        {
            // The target is captured here, so the click acts on the player this menu was opened
            // for.
            box.AddChild(MakeButton("PLAYER_MENU_ATTACK", () => Player.Current?.AttackPlayer(target)));

            // A null result means the duel is allowed; otherwise it is a translation key for the
            // reason.
            string duelBlock = PvpClient.DuelBlock(target.PlayerLevel);
            var duel = MakeButton("PLAYER_MENU_DUEL", () => PvpClient.Request(name));
            box.AddChild(duel);
            if (duelBlock != null)
            {
                // Disabled with the reason spelled out: a button silently refusing its
                // click is indistinguishable from a bug.
                duel.Disabled = true;
                duel.TooltipText = TKeys.Tr(duelBlock);
                var reason = new Label
                {
                    Text = TKeys.Tr(duelBlock),
                    AutowrapMode = TextServer.AutowrapMode.WordSmart,
                    CustomMinimumSize = new Vector2(MenuWidth, 0f)
                };
                reason.AddThemeFontSizeOverride("font_size", 12);
                reason.AddThemeColorOverride("font_color", new Color("a0a0a0"));
                box.AddChild(reason);
            }
        }

        bool ignored = PlayerBlocks.IsBlocked(name);
        box.AddChild(MakeButton(ignored ? "PLAYER_MENU_UNBLOCK" : "PLAYER_MENU_BLOCK", () =>
        {
            bool nowBlocked = PlayerBlocks.Toggle(name);
            GameSession.Chat.AddSystem(name + " " + TKeys.Tr(nowBlocked ? "PLAYER_BLOCKED" : "PLAYER_UNBLOCKED"));
        }));

        // Shown before placement so the size measured in PlaceNear includes the rows just added.
        Visible = true;
        PopupMenuKit.PlaceNear(this, screenPosition);
    }

    /// <summary>Action button that closes the menu before running.</summary>
    Button MakeButton(string key, System.Action action) => PopupMenuKit.Button(TKeys.Tr(key), () =>
    {
        // Hidden before the action runs, so an action that opens another popup is not covered by
        // this one.
        Visible = false;
        action();
    });
}
