/*
 * Builds and runs the in-game HUD. `_Ready` creates the bottom bar, the corner widgets and every
 * game window under the "Root" control, wires their request events to one another, and subscribes
 * to stats, NPC, shop-storage and skill-choice events, which `_ExitTree` removes again. Each frame
 * `_Process` advances quick-bar cooldowns, the touch safe area, the safe-zone flash and the pad
 * menu. It also closes NPC-bound windows once the player walks away, then maps toggle actions to
 * windows. Back input closes the first visible window in a fixed priority list, or opens the Esc
 * menu when none is open. NPC interactions route to a dialog, shop or smith window, and an upgrade
 * target dropped on a distant blacksmith is kept until that smith is reached.
 */
using Godot;
using static Godot.Control;

/// <summary>
/// The game UI: a bottom bar with orb, menu buttons and quick bar, corner
/// widgets (minimap, quest, target), the inventory and the Esc menu.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Side of the square community button in pixels; the same value is also passed to the
    /// `QuickBar` constructor.
    /// </summary>
    private const float CommunityButtonSize = 34f;

    /// <summary>
    /// Used to push the community button left of the minimap: its right offset becomes -(107 + 12)
    /// = -119 and its left offset -153.
    /// </summary>
    private const float MiniMapWidth = 107f;

    /// <summary>
    /// Created in `BuildCommunity`, which runs near the end of `_Ready`.
    /// </summary>
    private CommunityWindow? _community;

    /// <summary>
    /// Stays null on touch devices, where the community button is never built;
    /// `RefreshCommunityCount` checks for that.
    /// </summary>
    private Label? _communityCount;

    private const float MenuButtonSize = 52f;

    /// <summary>
    /// Gap in pixels between the screen edges and the minimap, left column, target holder and
    /// safe-area menu button.
    /// </summary>
    private const float Margin = 12f;

    /// <summary>
    /// Also reused as the community button's top offset, so the button starts 16 px below the
    /// screen top.
    /// </summary>
    private const float ExpOrbSize = 16f;

    /// <summary>
    /// `CloseShopWhenFar` hides the NPC windows beyond this distance. `OnSmithDrop` opens the smith
    /// only within 8 units, so a freshly opened smith is inside this range.
    /// </summary>
    private const float ShopCloseDistance = 9f;

    /// <summary>
    /// HP and SP colours are handed to `HudBar.StyleBars` in `_Ready`.
    /// </summary>
    private static readonly Color HpColor = new("c8372d");

    private static readonly Color SpColor = new("2f6fd1");

    private static readonly Color ExpColor = new("d6a935");

    private const string BagIconPath = "res://assets/icons/bag.svg";

    /// <summary>
    /// Used for the community button icon and for two touch menu entries.
    /// </summary>
    private const string PersonIconPath = "res://assets/icons/person.svg";

    private const string StarIconPath = "res://assets/icons/star.svg";

    private const string GuildIconPath = "res://assets/icons/guild.svg";

    /// <summary>
    /// Takes the place of the scene's BottomPanel, which is hidden. It supplies the name, level,
    /// orb, HP and SP controls, the quick-bar slots, the menu buttons and the experience orbs.
    /// </summary>
    private HudBar _bar;

    private QuestScrollBar _scrollBar;

    private QuestWindow _quests;

    private TradeWindow _trade;

    private EscMenuWindow _menu;

    private Label _nameLabel;

    private Label _levelLabel;

    /// <summary>
    /// Carries the level tooltip set in `Refresh` and is passed to `ItemShopWindow.Attach`.
    /// </summary>
    private PanelContainer _orb;

    private ProgressBar _hpBar;

    private ProgressBar _spBar;

    /// <summary>
    /// Taken from the scene but hidden; experience is shown through `_expOrbs` instead.
    /// </summary>
    private ProgressBar _expBar;

    /// <summary>
    /// Overlay labels made by `AddBarText`; `SetBar` rewrites them as "value / max".
    /// </summary>
    private Label _hpText;

    private Label _spText;

    /// <summary>
    /// Hiding it also hides `_equipment` through the `VisibilityChanged` handler in `_Ready`.
    /// </summary>
    private InventoryWindow _inventory;

    private EquipmentWindow _equipment;

    private MountWindow _mounts;

    private WorldMapWindow _worldMap;

    private CharacterWindow _character;

    private GuildWindow _guild;

    private ShopWindow _shop;

    private UpgradeWindow _smith;

    /// <summary>
    /// Raises the requests for class choice, storage, doctor, teleporter, guild founding, guild
    /// bank, post, trade and pickaxe shop that `_Ready` and `BuildMail` connect.
    /// </summary>
    private DialogWindow _dialog;

    private ClassChoiceWindow _classChoice;

    private DoctorWindow _doctor;

    private TeleporterWindow _teleporter;

    private StorageWindow _storage;

    private ShopStorageWindow _shopStorage;

    private GuildBankWindow _guildBank;

    /// <summary>
    /// While it is visible, the back key does not open the Esc menu. It is also left out of the
    /// back-key close list.
    /// </summary>
    private DeathWindow _death;

    /// <summary>
    /// Exists only in debug builds; its being non-null also gates the debug and editor toggle
    /// actions in `_Process`.
    /// </summary>
    private DebugWindow? _debug;

    /// <summary>
    /// Adds the community and friend request windows in every case. The round button is added only
    /// without touch UI, so touch players reach the community window through the touch menu entry
    /// instead.
    /// </summary>
    private void BuildCommunity(Node root)
    {
        _community = new CommunityWindow();
        root.AddChild(_community);
        root.AddChild(new FriendRequestWindow());
        if (!TouchUi.Active)
        {
            root.AddChild(BuildCommunityButton());
        }
    }

    /// <summary>The community window; also opened by the touch menu entry.</summary>
    public void ToggleCommunity()
    {
        _community.Toggle();
    }

    /// <summary>Round button top-right next to the minimap with the friends count badge.</summary>
    private Control BuildCommunityButton()
    {
        Button button = new()
        {
            Icon = GD.Load<Texture2D>(PersonIconPath),
            ExpandIcon = true,
            IconAlignment = HorizontalAlignment.Center,
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = TKeys.Tr("COMMUNITY_TITLE") + " (O)",
        };
        // With the top-right preset, the offsets are measured from the right edge. The button
        // spans x -153 to -119 and y 16 to 50: a 34 px square sitting 12 px left of the 107 px
        // minimap.
        button.SetAnchorsPreset(LayoutPreset.TopRight);
        button.OffsetRight = -(MiniMapWidth + Margin);
        button.OffsetLeft = button.OffsetRight - CommunityButtonSize;
        button.OffsetTop = ExpOrbSize;
        button.OffsetBottom = button.OffsetTop + CommunityButtonSize;
        // The normal style is near-black. Hover and pressed share one brown style, and focus gets
        // an empty box to match `FocusMode` None.
        button.AddThemeStyleboxOverride("normal", RoundStyle(new Color(0.1f, 0.09f, 0.08f, 0.95f)));
        StyleBoxFlat hover = RoundStyle(new Color(0.22f, 0.17f, 0.1f, 0.98f));
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", hover);
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeColorOverride("icon_normal_color", new Color("e7c98a"));
        button.AddThemeColorOverride("icon_hover_color", Colors.White);
        button.Pressed += ToggleCommunity;
        ClickFlash.Attach(button);

        // The badge ignores the mouse, so clicks on it still reach the button.
        _communityCount = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Anchored to the button's bottom edge, with a top offset of 0 and a bottom offset of 18,
        // so the count hangs just below the button.
        _communityCount.SetAnchorsPreset(LayoutPreset.BottomWide);
        _communityCount.OffsetTop = 0f;
        _communityCount.OffsetBottom = 18f;
        _communityCount.GrowVertical = Control.GrowDirection.End;
        _communityCount.AddThemeFontSizeOverride("font_size", 12);
        _communityCount.AddThemeColorOverride("font_color", new Color("7be07b"));
        _communityCount.AddThemeColorOverride("font_outline_color", Colors.Black);
        _communityCount.AddThemeConstantOverride("outline_size", 4);
        button.AddChild(_communityCount);

        // `FriendClient.Changed` is a static event. The `TreeExiting` handler removes the
        // subscription so a freed button is not updated, and the direct call fills the badge right
        // away.
        FriendClient.Changed += RefreshCommunityCount;
        button.TreeExiting += delegate { FriendClient.Changed -= RefreshCommunityCount; };
        RefreshCommunityCount();
        return button;
    }

    private void RefreshCommunityCount()
    {
        // Returns when the badge was never built (touch UI) or its node has been freed.
        if (_communityCount == null || !GodotObject.IsInstanceValid(_communityCount))
        {
            return;
        }
        int online = FriendClient.OnlineCount;
        // Shows the number only when friends are online: 3 gives "3", 0 gives an empty badge.
        _communityCount.Text = online > 0 ? online.ToString() : string.Empty;
    }

    /// <summary>
    /// Shared round style for the community button. A corner radius of 24 on a 34 px button makes
    /// it fully rounded, and the gold 2 px border matches the HUD frame.
    /// </summary>
    private static StyleBoxFlat RoundStyle(Color color)
    {
        StyleBoxFlat style = new()
        {
            BgColor = color,
            BorderColor = new Color("b98a46"),
        };
        style.SetBorderWidthAll(2);
        style.SetCornerRadiusAll(24);
        style.SetContentMarginAll(5);
        return style;
    }

    /// <summary>
    /// Build order matters. `_bar` must exist before its controls are read, `QuickBar`, the menu
    /// buttons, exp orbs and touch controls are built. `_chat` must come before `BuildHelpHint`,
    /// and `_dialog` before `BuildMail` and the NPC request wiring. The left column and menu button
    /// must exist before `BuildTouchMenu`, and `Refresh` runs last because it needs the labels and
    /// orbs.
    /// </summary>
    public override void _Ready()
    {
        Control root = GetNode<Control>("Root");

        // Added first, so every HUD element added later draws above the drop catcher. Drops on it
        // are routed to `OnSmithDrop`.
        root.AddChild(new SmithDropCatcher
        {
            Dropped = OnSmithDrop,
        });

        _bar = new HudBar { Name = "HudBar" };
        root.AddChild(_bar);
        // The scene's bottom panel is hidden because `HudBar` replaces it; `PlaceCorners` still
        // anchors it.
        GetNode<PanelContainer>("%BottomPanel").Visible = false;

        _nameLabel = _bar.NameLabel;
        _levelLabel = _bar.LevelLabel;
        _orb = _bar.Orb;
        _hpBar = _bar.HpBar;
        _spBar = _bar.SpBar;
        _expBar = GetNode<ProgressBar>("%ExpBar");
        PanelContainer miniFrame = GetNode<PanelContainer>("%MiniMap");
        // `Stop` makes the minimap frame consume clicks instead of letting them fall through to
        // the game below.
        miniFrame.MouseFilter = Control.MouseFilterEnum.Stop;
        miniFrame.AddThemeStyleboxOverride("panel", UiStyle.Panel());
        _levelLabel.AddThemeFontSizeOverride("font_size", 17);

        PlaceCorners();

        _bar.StyleBars(HpColor, SpColor);
        _expBar.Visible = false;

        _hpText = AddBarText(_hpBar);
        _spText = AddBarText(_spBar);

        // The slot provider routes indices 0-3 to the left slot row and every higher index to the
        // right row; index 5, for example, lands in `SlotsRight`. Page changes are forwarded to
        // `_bar.SetQuickPage`.
        _quickBar = new QuickBar(index => index < 4 ? _bar.SlotsLeft : _bar.SlotsRight, CommunityButtonSize, true, _bar.SetQuickPage);
        BuildMenuButtons();
        BuildExpOrbs();
        BuildTouchControls(root);

        // Kept in a field so `BuildTouchMenu` can later move the column below the compact bar.
        _leftColumn = BuildLeftColumn();
        root.AddChild(_leftColumn);

        _scrollBar = new QuestScrollBar();
        root.AddChild(_scrollBar);

        root.AddChild(BuildTargetHolder());

        _chat = new ChatBox();
        root.AddChild(_chat);
        root.AddChild(new PingArrow());
        // Wraps the scene's minimap frame; `SetupMiniMap` supplies its texture later.
        _miniMap = new MiniMapPanel(GetNode<PanelContainer>("%MiniMap"));
        // Called after `_chat` exists because the hint's left offset is taken from the chat box's
        // right edge.
        BuildHelpHint();

        _inventory = new InventoryWindow();
        root.AddChild(_inventory);

        _equipment = new EquipmentWindow();
        root.AddChild(_equipment);

        _mounts = new MountWindow();
        root.AddChild(_mounts);
        BestiaryWindow bestiary = new();
        root.AddChild(bestiary);
        // The mount window's bestiary request opens the bestiary window created just above.
        _mounts.OpenBestiary = delegate { bestiary.OpenBestiary(); };
        _itemShop = ItemShopWindow.Attach(root, _orb);
        // Each developer hook below reads an environment value through `DebugEnv` and acts from a
        // `SceneTreeTimer` callback a short moment later, rather than inside `_Ready`. The `true`
        // first flag lets that timer also run while the tree is paused.
        if (DebugEnv.Get("OBVERIO_SHOWMOUNTS").Length > 0)
        {
            GetTree().CreateTimer(0.5, true, false, false).Timeout += delegate { _mounts.Show(); };
        }

        // closing the inventory also closes the equipment panel
        _inventory.VisibilityChanged += delegate
        {
            if (!_inventory.Visible)
            {
                _equipment.Hide();
            }
        };

        _guild = new GuildWindow();
        root.AddChild(_guild);
        _character = new CharacterWindow();
        root.AddChild(_character);
        _worldMap = new WorldMapWindow();
        root.AddChild(_worldMap);

        _shop = new ShopWindow();
        root.AddChild(_shop);

        _smith = new UpgradeWindow();
        root.AddChild(_smith);

        _dialog = new DialogWindow();
        root.AddChild(_dialog);

        _death = new DeathWindow();
        root.AddChild(_death);
        root.AddChild(new PartyInviteWindow());
        root.AddChild(new GuildInviteWindow());
        root.AddChild(new TradeInviteWindow());
        root.AddChild(new DuelInviteWindow());
        root.AddChild(new DuelHint());
        root.AddChild(new LeaveBanner());
        root.AddChild(new WarInviteWindow());
        root.AddChild(new WarJoinWindow());
        root.AddChild(new WarHud());
        root.AddChild(new DmLayer());
        root.AddChild(new PlayerMenu());

        _quests = new QuestWindow();
        root.AddChild(_quests);
        // The quest scroll bar hands an id to the quest window; elsewhere an empty id opens the
        // window without a specific quest.
        _scrollBar.Opened = id => _quests.OpenAt(id);

        _trade = new TradeWindow();
        root.AddChild(_trade);

        _menu = new EscMenuWindow();
        root.AddChild(_menu);
        // Main menu and quit hide the Esc menu before requesting the session exit, while logout
        // requests it directly. Rescue does nothing when there is no current player.
        _menu.SettingsRequested += OpenSettings;
        _menu.MainMenuRequested += delegate
        {
            _menu.Hide();
            SessionExit.Request("character");
        };
        _menu.QuitRequested += delegate
        {
            _menu.Hide();
            SessionExit.Request("quit");
        };
        _menu.LogoutRequested += delegate
        {
            SessionExit.Request("logout");
        };
        _menu.ChannelChosen += ChannelSwitcher.Request;
        _menu.RescueRequested += delegate
        {
            Player.Current?.Rescue();
        };
        SessionDemo.Start(this, _menu);

        string tradeMode = DebugEnv.Get("OBVERIO_SHOWTRADE");
        // Accepts "1" or "ready"; the ready flag decides how `TradeDemo` starts before the trade
        // window opens.
        if (tradeMode is "1" or "ready")
        {
            bool ready = DebugEnv.Get("OBVERIO_SHOWTRADE") == "ready";
            GetTree().CreateTimer(0.5, true, false, false).Timeout += delegate { TradeDemo.Start(ready); _trade.Show(); };
        }

        if (DebugEnv.Get("OBVERIO_SHOWSMITH") == "1")
        {
            GetTree().CreateTimer(0.5, true, false, false).Timeout += delegate
            {
                // Adds the item before calling `Find`, so the returned bag index points at it. It
                // then raises that slot to +2, opens smith and inventory, and targets the slot.
                GameSession.Inventory.Add("armor_red_plate", 1);
                GameSession.Inventory.AddGold(5000);
                int index = GameSession.Inventory.Find("armor_red_plate");
                GameSession.Inventory.SetPlus(index, 2);
                _smith.Show();
                _inventory.Show();
                _smith.SetTarget(UpgradeTarget.Bag(index));
            };
        }

        if (DebugEnv.Get("OBVERIO_SHOWMENU") == "1")
        {
            GetTree().CreateTimer(0.5, true, false, false).Timeout += delegate { _menu.Show(); };
        }

        string showNpc = DebugEnv.Get("OBVERIO_SHOWNPC");
        // Parses the kind name case-insensitively. After 0.8 s it takes the first node in the
        // "npcs" group with that kind and runs the normal interaction path; when none matches,
        // nothing happens.
        if (showNpc is { Length: > 0 } && System.Enum.TryParse(showNpc, true, out NpcKind testKind))
        {
            GetTree().CreateTimer(0.8, true, false, false).Timeout += delegate
            {
                foreach (Node node in GetTree().GetNodesInGroup("npcs"))
                {
                    if (node is Npc npc && npc.Kind == testKind)
                    {
                        OnNpcInteracted(npc);
                        break;
                    }
                }
            };
        }

        if (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_SHOWCLASS") == "1")
        {
            // The callback reads `_classChoice` when the timer fires, after it has been assigned
            // further down in `_Ready`.
            GetTree().CreateTimer(0.8, true, false, false).Timeout += delegate { _classChoice.Open(); };
        }

        if (OS.IsDebugBuild())
        {
            string chooseId = DebugEnv.Get("OBVERIO_CHOOSECLASS");
            if (chooseId is { Length: > 0 })
            {
                GetTree().CreateTimer(0.3, true, false, false).Timeout += delegate
                {
                    // Prints the result of `Choose`, or "ok" when it returns null, together with
                    // the current class branch and skill points.
                    GD.Print($"[CLASS] Wahl {chooseId}: {GameSession.ClassChoice.Choose(chooseId) ?? "ok"}, Klasse jetzt '{GameSession.ClassBranch}', Fertigkeitspunkte {GameSession.Stats.SkillPoints}");
                };
            }
        }

        string dbg = DebugEnv.Get("OBVERIO_SHOWSHOP");
        // "angler" opens the angler stock; "1" opens the merchant stock. Both also show inventory
        // and equipment.
        if (dbg == "1" || dbg == "angler")
        {
            GetTree().CreateTimer(0.5, true, false, false).Timeout += delegate { _shop.SetShop(DebugEnv.Get("OBVERIO_SHOWSHOP") == "angler" ? NpcKind.Angler : NpcKind.Merchant); _shop.Show(); ShowInventory(); };
        }

        if (DebugEnv.Get("OBVERIO_SHOWQUESTS") == "1")
        {
            GetTree().CreateTimer(0.5, true, false, false).Timeout += delegate { _quests.OpenAt(string.Empty); };
        }

        if (OS.IsDebugBuild())
        {
            _debug = new DebugWindow();
            root.AddChild(_debug);
        }

        _classChoice = new ClassChoiceWindow();
        root.AddChild(_classChoice);
        // Dialog requests are forwarded to the matching windows; storage and guild bank go through
        // helpers that first hide conflicting windows.
        _dialog.ClassChoiceRequested += delegate { _classChoice.Open(); };

        _storage = new StorageWindow();
        root.AddChild(_storage);
        _dialog.StorageRequested += OpenStorage;

        _shopStorage = new ShopStorageWindow();
        root.AddChild(_shopStorage);
        // Static event, removed again in `_ExitTree`.
        ShopStorageWindow.Requested += OpenShopStorage;

        _doctor = new DoctorWindow();
        root.AddChild(_doctor);
        _dialog.DoctorRequested += delegate { _doctor.Open(); };
        DoctorDemo.RunIfRequested(this, _doctor);

        _teleporter = new TeleporterWindow();
        root.AddChild(_teleporter);
        _dialog.TeleporterRequested += delegate { _teleporter.Open(); };

        _dialog.GuildFoundRequested += delegate { _guild.OpenFounding(); };

        _guildBank = new GuildBankWindow();
        root.AddChild(_guildBank);
        _dialog.GuildBankRequested += OpenGuildBank;
        BuildMail(root);
        BuildCommunity(root);

        // Subscribes to the static skill-choice request, which `_ExitTree` unsubscribes.
        HookSkillLevels();

        // The window list for `PadMenu`. It includes the post windows from `BuildMail`, the item
        // shop and the community window, so it is built only after `BuildMail` and
        // `BuildCommunity`.
        _padWindows = new GameWindow[]
        {
            _death, _menu, _classChoice, _doctor, _teleporter, _dialog, _shop, _smith,
            _quests, _trade, _guild, _character, _inventory, _equipment, _mounts, _storage,
            _shopStorage, _guildBank, _post, _postRead, _postCompose, _itemShop, _community,
        };
        StorageDemo.RunIfRequested(this, _storage);
        GuildBankDemo.RunIfRequested(this, _guildBank);
        // `PadMenu` receives a closure over `_padWindows` and the `GetViewport` method, so it
        // reads both when it needs them.
        _padMenu = new PadMenu(() => _padWindows, GetViewport);
        BuildSafeZoneLabel(root);
        MapNameBanner.Attach(root);

        _dialog.TradeRequested += OpenTrade;
        _dialog.PickaxeShopRequested += OpenShopOf;
        // Static NPC event, unsubscribed in `_ExitTree`.
        Npc.Interacted += OnNpcInteracted;

        // Must follow `BuildTouchControls` and the left-column creation, because it positions both
        // the menu button and the column.
        BuildTouchMenu(root);
        // Every stats change redraws bars, level and exp orbs; the direct call fills them once at
        // startup.
        GameSession.Stats.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// Removes the static event subscriptions made in `_Ready` so a freed HUD is not called; the
    /// friend count cleans up through its button's `TreeExiting`.
    /// </summary>
    public override void _ExitTree()
    {
        GameSession.Stats.Changed -= Refresh;
        Npc.Interacted -= OnNpcInteracted;
        SkillLevelActions.ChooseRequested -= OpenSkillsForChoice;
        ShopStorageWindow.Requested -= OpenShopStorage;
        _quickBar?.Dispose();
    }

    public override void _Process(double delta)
    {
        // Cooldowns, touch layout, the distance check, the safe-zone flash and the pad menu update
        // every frame. Only the toggle actions below are skipped while `GameInput.InputLocked` is
        // set.
        _quickBar.UpdateCooldowns();
        UpdateTouch(delta);
        CloseShopWhenFar();
        // Flashes the label only on the frame the player goes from outside to inside the safe
        // zone. A missing player counts as outside, so the next entry after a respawn flashes
        // again.
        if (_safeLabel != null)
        {
            Player player = Player.Current;
            bool inZone = player != null && SafeZone.Contains(player.GlobalPosition);
            if (inZone && !_wasInSafeZone)
            {
                FlashSafeLabel();
            }
            _wasInSafeZone = inZone;
        }
        _padMenu.Update();
        if (GameInput.InputLocked)
        {
            return;
        }
        // Both debug actions work only when `_debug` exists, i.e. in debug builds.
        if (_debug != null && Input.IsActionJustPressed("toggle_debug"))
        {
            _debug.Toggle();
        }
        // built-in map editor (debug builds only)
        if (_debug != null && Input.IsActionJustPressed("toggle_editor"))
        {
            MapEditor.Toggle(WorldMap.Current);
        }
        if (Input.IsActionJustPressed("toggle_guild"))
        {
            _guild.Toggle();
        }
        if (Input.IsActionJustPressed("toggle_community"))
        {
            ToggleCommunity();
        }
        if (Input.IsActionJustPressed("toggle_skills"))
        {
            ToggleSkillsTab();
        }
        // Inventory toggling also shows or hides the equipment window with it.
        if (Input.IsActionJustPressed("toggle_inventory"))
        {
            ToggleInventory();
        }
        if (Input.IsActionJustPressed("toggle_equipment"))
        {
            _equipment.Toggle();
        }
        if (Input.IsActionJustPressed("toggle_mounts"))
        {
            _mounts.Toggle();
        }
        if (Input.IsActionJustPressed("toggle_character"))
        {
            _character.Toggle();
        }
        if (Input.IsActionJustPressed("toggle_minimap"))
        {
            _worldMap.Toggle();
        }
    }

    /// <summary>Detect pad (true) or keyboard (false) usage so no stale prompts show.</summary>
    public override void _Input(InputEvent @event)
    {
        // Any pad button switches prompts to gamepad. Stick motion counts only beyond ±0.5, so an
        // axis value of 0.3 is ignored and -0.7 counts.
        if (@event is InputEventJoypadButton
            || (@event is InputEventJoypadMotion motion && (motion.AxisValue > 0.5f || motion.AxisValue < -0.5f)))
        {
            SetPad(true);
        }
        else if ((@event is InputEventKey key && key.Pressed) || (@event is InputEventMouseButton mouse && mouse.Pressed)
            || (@event is InputEventScreenTouch touch && touch.Pressed))
        {
            // only on presses, a release or a touch-emulated mouse (screen drag) must not count
            SetPad(false);
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Handles only `game_back`, or `ui_cancel` while the pad menu is open; any other input
        // passes on untouched.
        if (!@event.IsActionPressed("game_back") && !(GameInput.PadMenuOpen && @event.IsActionPressed("ui_cancel")))
        {
            return;
        }
        // Priority order: cancel fishing first, then collapse the chat, then close one window, and
        // only then open the Esc menu. Each step marks the input handled and stops.
        if (FishingWindow.Active)
        {
            FishingWindow.RequestCancel();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_chat.IsExpanded)
        {
            _chat.Unfocus();
            GetViewport().SetInputAsHandled();
            return;
        }
        // The array order decides which window closes first, and each press closes one. With shop
        // and inventory open, the shop closes first and a second press closes the inventory, which
        // also hides equipment.
        GameWindow[] closable = { _menu, _worldMap, _classChoice, _doctor, _teleporter, _dialog, _shop, _smith, _storage, _shopStorage, _guildBank, _mounts, _itemShop, _postCompose, _postRead, _post, _community, _inventory, _equipment, _character, _guild, _quests, _trade };
        foreach (GameWindow window in closable)
        {
            if (window.Visible)
            {
                window.Hide();
                GetViewport().SetInputAsHandled();
                return;
            }
        }
        // nothing to close: open the menu, not while the editor is up or the death window shows
        if (!GameInput.EditorActive && !_death.Visible)
        {
            _menu.Show();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Fill the orb, name and class label after character creation.</summary>
    public void Setup(string characterName, ClassInfo classInfo, KingdomInfo kingdom)
    {
        // Writes "name  -  class" and tints it with the kingdom colour lightened by 35 %.
        _nameLabel.Text = characterName + "  -  " + TKeys.Tr(classInfo.NameKey);
        _nameLabel.AddThemeColorOverride("font_color", kingdom.Color.Lightened(0.35f));
        _className = TKeys.Tr(classInfo.NameKey);
        Refresh();
    }

    private void Refresh()
    {
        // Returns until `_Ready` has assigned the labels, so a stats change or `Setup` call before
        // that does nothing.
        if (_levelLabel == null)
        {
            return;
        }
        CharacterStats stats = GameSession.Stats;
        _levelLabel.Text = stats.Level.ToString();
        _orb.TooltipText = TKeys.Tr("HUD_LEVEL") + " " + stats.Level;
        SetBar(_hpBar, _hpText, stats.Hp, stats.MaxHp);
        SetBar(_spBar, _spText, stats.Sp, stats.MaxSp);

        // The fraction is computed in double and clamped to 0..1, and a non-positive `ExpToNext`
        // counts as full. Example: 1500 / 4000 gives 0.375.
        float expPercent = stats.ExpToNext > 0 ? Mathf.Clamp((float)((double)stats.Exp / stats.ExpToNext), 0f, 1f) : 1f;
        for (int i = 0; i < _expOrbs.Length; i++)
        {
            // Each orb gets the filled quarters counted from its own start: with 0.375, orbs 0 to
            // 3 receive 1.5, 0.5, -0.5 and -1.5. Percent is truncated to one decimal: floor(375) /
            // 10 = 37.5, identical on all orbs.
            _expOrbs[i].Amount = expPercent * _expOrbs.Length - i;
            _expOrbs[i].Percent = Mathf.Floor(expPercent * 1000f) / 10f;
        }
    }

    /// <summary>Four experience orbs on the bar, each filling one quarter of the level.</summary>
    private void BuildExpOrbs()
    {
        // `Refresh` derives the quarter split from this array's length, so the count and the maths
        // stay tied together.
        _expOrbs = new ExpOrb[4];
        for (int index = 0; index < _expOrbs.Length; index++)
        {
            _expOrbs[index] = new ExpOrb { CustomMinimumSize = new Vector2(ExpOrbSize, ExpOrbSize) };
            _bar.AddExpOrb(index, _expOrbs[index]);
        }
        if (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_EXPTIP") == "1")
        {
            GetTree().CreateTimer(1.0, true, false, false).Timeout += delegate
            {
                GD.Print("[EXP] Hinweis: " + _expOrbs[1].ShowTip());
            };
        }
    }

    private static Control BuildTargetHolder()
    {
        // top-center; holds the TargetBar
        CenterContainer holder = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The top and bottom offsets are both set to `Margin`, so the holder starts 12 px from the
        // top and its height comes from the `TargetBar` minimum size. The `CenterContainer` keeps
        // the bar horizontally centred.
        holder.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide, LayoutPresetMode.Minsize, 0);
        holder.OffsetTop = Margin;
        holder.OffsetBottom = Margin;
        holder.AddChild(new TargetBar());
        return holder;
    }

    /// <summary>Server status and party panel stacked at the left HUD edge.</summary>
    private static Control BuildLeftColumn()
    {
        VBoxContainer column = new()
        {
            // at least 360 px wide
            CustomMinimumSize = new Vector2(360f, 0f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        column.AddThemeConstantOverride("separation", 8);
        // Anchored top-left and growing right and down, with offsets from 12 to 372 px. Its height
        // follows the children's minimum sizes.
        column.SetAnchorsPreset(LayoutPreset.TopLeft);
        column.GrowHorizontal = Control.GrowDirection.End;
        column.GrowVertical = Control.GrowDirection.End;
        column.OffsetLeft = Margin;
        column.OffsetTop = Margin;
        column.OffsetRight = Margin + 360f;
        column.OffsetBottom = Margin;
        column.AddChild(new BonusBar());
        // `ShrinkBegin` lets these panels keep their own width inside the 360 px column instead of
        // stretching to fill it.
        column.AddChild(new ServerInfoPanel { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin });
        column.AddChild(new GroupPanel { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin });
        return column;
    }

    private static void SetBar(ProgressBar bar, Label text, int value, int max)
    {
        // The maximum is set before the value because a Godot Range clamps its value to the
        // current max; a new HP above the old max would otherwise be cut. Example text: "85 /
        // 120".
        bar.MaxValue = max;
        bar.Value = value;
        text.Text = $"{value} / {max}";
    }

    private static Label AddBarText(ProgressBar bar)
    {
        Label label = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The label covers the whole bar and ignores the mouse, so the bar's own tooltip and
        // clicks still work.
        label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        label.AddThemeFontSizeOverride("font_size", 10);
        label.AddThemeColorOverride("font_outline_color", Colors.Black);
        label.AddThemeConstantOverride("outline_size", 4);
        bar.AddChild(label);
        return label;
    }

    /// <summary>The 8 round menu buttons (character, inventory, skills, ...).</summary>
    private void BuildMenuButtons()
    {
        // The first argument is the button's slot in the bar, not its call order: mounts use slot
        // 4 and skills slot 3. Slot 7 toggles the Esc menu.
        _bar.AddMenuButton(0, TKeys.Tr("HUD_MENU_CHARACTER"), delegate { _character.Toggle(); });
        _bar.AddMenuButton(1, TKeys.Tr("INVENTORY_TITLE"), ToggleInventory);
        _bar.AddMenuButton(2, TKeys.Tr("EQUIPMENT_TITLE"), delegate { _equipment.Toggle(); });
        _bar.AddMenuButton(4, TKeys.Tr("MOUNT_TITLE"), delegate { _mounts.Toggle(); });
        _bar.AddMenuButton(3, TKeys.Tr("HUD_MENU_SKILLS"), delegate { ToggleSkillsTab(); });
        _bar.AddMenuButton(5, TKeys.Tr("MINIMAP_TITLE"), delegate { _worldMap.Toggle(); });
        _bar.AddMenuButton(6, TKeys.Tr("GUILD_TITLE"), delegate { _guild.Toggle(); });
        _bar.AddMenuButton(7, TKeys.Tr("MENU_SETTINGS"), delegate { _menu.Toggle(); });
    }

    /// <summary>Minimap top-right, bottom panel stretched along the bottom edge.</summary>
    private void PlaceCorners()
    {
        Control mini = GetNode<Control>("%MiniMap");
        // Anchored top-right and growing left and down, so the frame keeps its minimum size and
        // sits 12 px from the top and right edges.
        mini.SetAnchorsPreset(LayoutPreset.TopRight);
        mini.GrowHorizontal = Control.GrowDirection.Begin;
        mini.GrowVertical = Control.GrowDirection.End;
        mini.OffsetLeft = -Margin;
        mini.OffsetRight = -Margin;
        mini.OffsetTop = Margin;
        mini.OffsetBottom = Margin;

        Control bottom = GetNode<Control>("%BottomPanel");
        // Stretched along the bottom edge and growing upward from it, although `_Ready` hides this
        // panel.
        bottom.SetAnchorsPreset(LayoutPreset.BottomWide);
        bottom.GrowVertical = Control.GrowDirection.Begin;
        bottom.OffsetLeft = 0;
        bottom.OffsetRight = 0;
        bottom.OffsetTop = 0;
        bottom.OffsetBottom = 0;
    }

    private static StyleBoxFlat BottomBarStyle()
    {
        // Dark translucent background with only a 2 px top border and 8 px content margins.
        StyleBoxFlat style = new()
        {
            BgColor = new Color(0.05f, 0.05f, 0.07f, 0.9f),
            BorderColor = new Color("6f5f3e"),
            BorderWidthTop = 2,
        };
        style.SetContentMarginAll(8);
        return style;
    }

    private static StyleBoxFlat OrbStyle()
    {
        // Dark red fill with a 3 px gold border and 32 px corner radius.
        StyleBoxFlat style = new()
        {
            BgColor = new Color("5b1f1c"),
            BorderColor = new Color("c9a24e"),
        };
        style.SetBorderWidthAll(3);
        style.SetCornerRadiusAll(32);
        return style;
    }

    /// <summary>Post windows, badge and dialog/item wiring; dev screenshot feature.</summary>
    private void BuildMail(Node root)
    {
        // Mail state is reset before the post windows are created for this session.
        MailClient.ResetSession();
        _post = new PostWindow();
        root.AddChild(_post);
        _postRead = new PostReadWindow();
        root.AddChild(_postRead);
        _postCompose = new PostComposeWindow();
        root.AddChild(_postCompose);
        root.AddChild(new MailBadge());
        _dialog.PostRequested += OpenPost;
        // Picking a letter opens the read window. Writing or replying hides the read window, opens
        // the compose window (replies prefilled with the name) and shows inventory and equipment
        // beside it.
        _post.LetterChosen += _postRead.Open;
        _post.WriteRequested += delegate
        {
            _postRead.Hide();
            _postCompose.Open();
            ShowInventory();
        };
        _postRead.ReplyRequested += name =>
        {
            _postRead.Hide();
            _postCompose.Open(name);
            ShowInventory();
        };
        MailDemo.RunIfRequested(this, _post, _postRead, _postCompose);
    }

    private void OpenPost()
    {
        // Hides shop, smith and storage so the post window is not shown alongside another NPC
        // window.
        _shop.Hide();
        _smith.Hide();
        _storage.Hide();
        _post.Open();
        ShowInventory();
    }

    /// <summary>
    /// Read by `CloseShopWhenFar` so all three post windows count as NPC-bound.
    /// </summary>
    private bool PostVisible => _post.Visible || _postRead.Visible || _postCompose.Visible;

    private void HidePost()
    {
        _post.Hide();
        _postRead.Hide();
        _postCompose.Hide();
    }

    private void HookSkillLevels()
    {
        SkillLevelActions.ChooseRequested += OpenSkillsForChoice;
        SkillLevelDemo.RunIfRequested(this);
    }

    private void OpenSkillsForChoice()
    {
        // Tab 2 is the skills tab, the same index `ToggleSkillsTab` and the touch skills entry
        // use.
        _character.OpenTab(2);
    }

    // ----- Touch (Android): Buttons + Menü statt Tasten/Taskleiste -----

    private Control? _leftColumn;

    private TouchMenu? _touchMenu;

    private Control? _touchRoot;

    /// <summary>
    /// Time accumulated since the last safe-area check in `UpdateTouch`.
    /// </summary>
    private double _safeAreaTimer;

    private void BuildTouchControls(Control root)
    {
        // On non-touch devices `_touchRoot` stays null, which turns `UpdateTouch`, `ApplySafeArea`
        // and `PlaceMenuButton` into no-ops.
        if (!TouchUi.Active)
        {
            return;
        }
        _touchRoot = root;
        ApplySafeArea();
        _bar.UseCompactLayout();
        TouchUi.RegisterZone(_bar);
        root.AddChild(new TouchControls());
        // action pad; tapping an empty slot opens the skill tab
        _touchPad = new TouchActionPad { EmptyTapped = () => _character.OpenTab(2) };
        root.AddChild(_touchPad);
        // Uses `?.` because `_touchMenu` is created later in `BuildTouchMenu`; a tap before then
        // does nothing.
        _menuButton = TouchMenu.CreateOpener(() => _touchMenu?.Toggle());
        root.AddChild(_menuButton);
    }

    /// <summary>Touch action menu opened by the menu button; moves the left column below the compact bar.</summary>
    private void BuildTouchMenu(Control root)
    {
        if (!TouchUi.Active)
        {
            return;
        }
        // Moves the column 12 px below the compact bar. The bottom equals the top, so the height
        // again comes from the content.
        _leftColumn.OffsetTop = _bar.CompactBottom + Margin;
        _leftColumn.OffsetBottom = _leftColumn.OffsetTop;
        _touchMenu = new TouchMenu(TouchEntries());
        root.AddChild(_touchMenu);
        PlaceMenuButton();
        TouchDemo.RunIfRequested(this, _touchMenu, _menuButton, _touchPad, ShowInventory, _inventory.Select);
    }

    /// <summary>
    /// Most entries show their window rather than toggle it. The chat entry toggles the expanded
    /// chat, and the ride entry injects the `mount_toggle` action.
    /// </summary>
    private System.Collections.Generic.List<TouchMenu.Entry> TouchEntries() => new()
    {
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_1.png", "INVENTORY_TITLE", ShowInventory),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_2.png", "EQUIPMENT_TITLE", delegate { _equipment.Show(); }),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_0.png", "HUD_MENU_CHARACTER", delegate { _character.OpenTab(0); }),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_3.png", "HUD_MENU_SKILLS", delegate { _character.OpenTab(2); }),
        new TouchMenu.Entry("res://assets/icons/scroll.svg", "QUEST_TITLE", delegate { _quests.OpenAt(string.Empty); }),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_5.png", "MINIMAP_TITLE", delegate { _worldMap.Show(); }),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_6.png", "GUILD_TITLE", delegate { _guild.Show(); }),
        new TouchMenu.Entry(PersonIconPath, "COMMUNITY_TITLE", delegate { _community.Show(); }),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_4.png", "MOUNT_TITLE", delegate { _mounts.Show(); }),
        new TouchMenu.Entry("res://assets/icons/bonus_speed.svg", "TOUCH_RIDE", delegate { SendTouchAction("mount_toggle"); }),
        new TouchMenu.Entry("res://assets/icons/chat.svg", "TOUCH_CHAT", delegate { _chat.ToggleExpanded(); }),
        new TouchMenu.Entry(StarIconPath, "ITEMSHOP_TITLE", delegate { _itemShop.Show(); }),
        new TouchMenu.Entry("res://assets/ui/hud/thin/menu_7.png", "MENU_SETTINGS", OpenSettings),
        new TouchMenu.Entry(PersonIconPath, "TOUCH_SYSTEM", delegate { _menu.Show(); }),
    };

    /// <summary>Sends the action through the same input path as keyboard and gamepad.</summary>
    private static void SendTouchAction(string action)
    {
        // A press immediately followed by a release, so the action registers as one tap and is not
        // left held down.
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true });
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = false });
    }

    /// <summary>Menu button left of the minimap with a 2 mm gap, at the top margin.</summary>
    private void PlaceMenuButton()
    {
        if (_menuButton == null || _touchRoot == null)
        {
            return;
        }
        Control mini = GetNode<Control>("%MiniMap");
        TouchRoundButton button = _menuButton;
        // The minimap's left edge in touch-root coordinates. When it is not positive, the button
        // falls back to `Margin` from the root's right edge. Otherwise it sits 2 mm left of the
        // minimap: with the minimap at global x 900 and the root at x 40, the right edge is 860
        // and the button ends 2 mm before that.
        float rightEdge = mini.GetGlobalRect().Position.X - _touchRoot.GetGlobalRect().Position.X;
        float x = rightEdge > 0 ? rightEdge - TouchUi.Mm(2f) : _touchRoot.Size.X - Margin;
        button.Position = new Vector2(x - button.Size.X, Margin);
    }

    /// <summary>Insets the touch root by the device safe area.</summary>
    private void ApplySafeArea()
    {
        if (_touchRoot == null)
        {
            return;
        }
        (float left, float top, float right, float bottom) = TouchUi.SafeInsets();
        // Skips the update when the insets are unchanged. Right and bottom are stored negated
        // because those offsets are measured from the right and bottom anchors.
        if (Mathf.IsEqualApprox(_touchRoot.OffsetLeft, left)
            && Mathf.IsEqualApprox(_touchRoot.OffsetTop, top)
            && Mathf.IsEqualApprox(_touchRoot.OffsetRight, -right)
            && Mathf.IsEqualApprox(_touchRoot.OffsetBottom, -bottom))
        {
            return;
        }
        _touchRoot.OffsetLeft = left;
        _touchRoot.OffsetTop = top;
        _touchRoot.OffsetRight = -right;
        _touchRoot.OffsetBottom = -bottom;
        if (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_TOUCHLOG") == "1")
        {
            GD.Print($"[Touch] {TouchUi.PxPerMm:0.00} px/mm, Ziel {TouchUi.Target:0} px, Rand {left:0}/{top:0}/{right:0}/{bottom:0}, Fläche {_touchRoot.Size}");
        }
        // Deferred so the root has re-laid out with its new offsets before the button position is
        // computed from it.
        Callable.From(PlaceMenuButton).CallDeferred();
    }

    /// <summary>Re-applies the safe area once per second (rotation).</summary>
    private void UpdateTouch(double delta)
    {
        if (_touchRoot == null)
        {
            return;
        }
        _safeAreaTimer += delta;
        // Checks once per `SafeAreaCheckSeconds` and re-places the menu button each time as well,
        // even when the insets did not change.
        if (_safeAreaTimer >= SafeAreaCheckSeconds)
        {
            _safeAreaTimer = 0;
            ApplySafeArea();
            PlaceMenuButton();
        }
    }

    private const double SafeAreaCheckSeconds = 1.0;

    private void OpenSettings()
    {
        // The settings overlay runs on its own canvas layer 60, added under the HUD; each call
        // creates a new layer and menu.
        CanvasLayer layer = new() { Layer = 60 };
        SettingsMenu settings = GD.Load<PackedScene>("res://scenes/SettingsMenu.tscn").Instantiate<SettingsMenu>();
        settings.Overlay = true;
        layer.AddChild(settings);
        AddChild(layer);
    }

    private Label? _safeLabel;

    private bool _wasInSafeZone;

    private Tween? _safeTween;

    private void BuildSafeZoneLabel(Node root)
    {
        _safeLabel = new Label
        {
            Text = TKeys.Tr("SAFE_ZONE"),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _safeLabel.AddThemeFontSizeOverride("font_size", 14);
        _safeLabel.AddThemeColorOverride("font_color", new Color("9fe0ff"));
        _safeLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        _safeLabel.AddThemeConstantOverride("outline_size", 5);
        _safeLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.TopWide, LayoutPresetMode.Minsize, 0);
        _safeLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _safeLabel.OffsetTop = 76;
        _safeLabel.OffsetBottom = 100;
        root.AddChild(_safeLabel);
    }

    private void FlashSafeLabel()
    {
        // Kills a running fade so a quick re-entry restarts the sequence. The label shows 2.2 s,
        // fades over 0.6 s, then is hidden.
        _safeTween?.Kill();
        _safeLabel.Visible = true;
        _safeLabel.Modulate = Colors.White;
        _safeTween = CreateTween();
        _safeTween.TweenInterval(2.2);
        _safeTween.TweenProperty(_safeLabel, "modulate:a", 0f, 0.6);
        _safeTween.TweenCallback(Callable.From(() => _safeLabel.Visible = false));
    }

    private void SetPad(bool pad)
    {
        // Only a real change of input device rewrites the help text.
        if (GameInput.UsingPad == pad)
        {
            return;
        }
        GameInput.UsingPad = pad;
        UpdateHelp();
    }

    private Label? _help;

    private Npc? _activeNpc;

    private QuickBar _quickBar;

    private PadMenu _padMenu;

    private GameWindow[] _padWindows;

    private ItemShopWindow _itemShop;

    private ChatBox? _chat;

    private MiniMapPanel? _miniMap;

    private ExpOrb[] _expOrbs;

    private string _className = "";

    private PostWindow? _post;

    private PostReadWindow? _postRead;

    private PostComposeWindow? _postCompose;

    private TouchRoundButton? _menuButton;

    private TouchActionPad? _touchPad;

    /// <summary>
    /// The help hint stays for 12 s, then its alpha fades to zero over 1.5 s.
    /// </summary>
    private const float HelpSeconds = 12f;

    /// <summary>
    /// Set by `OnSmithDrop` and consumed by `OpenTrade`, which clears it whatever NPC was opened.
    /// </summary>
    private UpgradeTarget? _pendingUpgrade;

    private void BuildHelpHint()
    {
        _help = new Label();
        _help.AddThemeFontSizeOverride("font_size", 13);
        _help.AddThemeColorOverride("font_outline_color", Colors.Black);
        _help.AddThemeConstantOverride("outline_size", 5);
        _help.MouseFilter = Control.MouseFilterEnum.Ignore;
        _help.SetAnchorsPreset(LayoutPreset.BottomWide);
        _help.GrowVertical = Control.GrowDirection.Begin;
        _help.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Starts 12 px right of the chat box's right edge, or at 76 px when there is no chat.
        _help.OffsetLeft = (_chat?.RightEdge ?? 64f) + 12f;
        _help.OffsetRight = -12f;
        // Top and bottom offsets of -64 combined with upward growth keep the hint's bottom 64 px
        // above the screen edge while wrapped lines extend upward.
        _help.OffsetTop = -64;
        _help.OffsetBottom = -64;
        GetNode("Root").AddChild(_help);
        UpdateHelp();
        // The fade leaves the label in the tree with zero alpha; later `UpdateHelp` calls change
        // its text but not its alpha.
        Tween fade = _help.CreateTween();
        fade.TweenInterval(HelpSeconds);
        fade.TweenProperty(_help, "modulate:a", 0f, 1.5);
    }

    private void UpdateHelp()
    {
        if (_help == null)
        {
            return;
        }
        // Hidden whenever touch controls are available. Otherwise the text follows the current
        // input device.
        _help.Visible = !TouchControls.IsAvailable;
        _help.Text = TKeys.Tr(GameInput.UsingPad ? "HUD_HELP_GAMEPAD" : "HUD_HELP_KEYBOARD");
    }

    /// <summary>Dev snapshot helpers.</summary>
    public void ShowWorldMap() { _worldMap.Show(); }
    public void ShowCharacter() { _character.Show(); }
    public void ShowCharacterTab(int tab) { _character.OpenTab(tab); }
    public void ShowGuild() { _guild.Show(); }
    public void ShowGuildFounding() { _guild.OpenFounding(); }
    public void ShowGuildDebug(bool debugRanks, string debugMember, bool debugPick) { _guild.DebugOpen(debugRanks, debugMember, debugPick); }
    public void ShowGuildSkillsDebug() { _guild.DebugSkills(); }
    public void ShowGuildWarDebug() { _guild.DebugWar(); }

    /// <summary>Skills key: toggle the skill tab directly.</summary>
    private void ToggleSkillsTab()
    {
        // Hides the whole character window only when the skills tab is already showing; from any
        // other tab it switches to skills.
        if (_character.IsTab(2))
        {
            _character.Hide();
            return;
        }
        _character.OpenTab(2);
    }

    public void ShowInventory()
    {
        _inventory.Show();
        _equipment.Show();
    }

    private void ToggleInventory()
    {
        if (_inventory.Visible)
        {
            _inventory.Hide();
            _equipment.Hide();
        }
        else
        {
            ShowInventory();
        }
    }

    /// <summary>Add the runtime minimap texture to the HUD panel and the world map.</summary>
    public void SetupMiniMap(GalbeTec.Terrain3D terrain, KingdomInfo kingdom, int seed)
    {
        // A single texture is built and shared by the minimap panel and the world map.
        ImageTexture texture = MiniMapView.BuildTexture(terrain, kingdom, seed);
        _miniMap.SetMap(texture);
        _worldMap.SetMap(texture);
    }

    /// <summary>Blacksmith drop catcher: walk to the smith first when far away.</summary>
    private void OnSmithDrop(Npc smith, UpgradeTarget target)
    {
        Player player = Player.Current;
        if (player == null)
        {
            return;
        }
        // Remembers the dropped item before deciding. If the player walks over instead, the next
        // blacksmith interaction in `OnNpcInteracted` finds this target and opens the smith with
        // it.
        _pendingUpgrade = target;
        if (player.GlobalPosition.DistanceTo(smith.GlobalPosition) <= 8f)
        {
            OpenTrade(smith);
        }
        else
        {
            player.GoToNpc(smith);
        }
    }

    private void OnNpcInteracted(Npc npc)
    {
        _activeNpc = npc;
        // A pending upgrade skips the blacksmith's dialog and goes straight to the smith window.
        if (_pendingUpgrade.HasValue && npc.Kind == NpcKind.Blacksmith)
        {
            OpenTrade(npc);
            return;
        }
        // These NPC kinds, and any NPC with quests, open the dialog with shop and smith hidden.
        // Every other kind goes to `OpenTrade`.
        if (npc.Kind is NpcKind.Storekeeper
                or NpcKind.GuildGuard
                or NpcKind.Blacksmith
                or NpcKind.Teleporter
                or NpcKind.Doctor
                or NpcKind.Teacher
                or NpcKind.Guard
            || DialogWindow.HasQuests(npc))
        {
            _shop.Hide();
            _smith.Hide();
            _dialog.Open(npc);
        }
        else
        {
            OpenTrade(npc);
        }
    }

    private void OpenTrade(Npc npc)
    {
        _activeNpc = npc;
        // Merchants and anglers get the shop with their stock; any other kind reaching here gets
        // the smith window. The opposite window is hidden either way.
        bool isShop = npc.Kind == NpcKind.Merchant || npc.Kind == NpcKind.Angler;
        GameWindow next = isShop ? _shop : _smith;
        GameWindow other = isShop ? _smith : _shop;
        if (isShop)
        {
            _shop.SetShop(npc.Kind);
        }
        other.Hide();
        next.Show();
        ShowInventory();
        if (_pendingUpgrade is UpgradeTarget target && npc.Kind == NpcKind.Blacksmith)
        {
            _smith.SetTarget(target);
        }
        // Cleared on every call, so a target never carries over to a later visit.
        _pendingUpgrade = null;
    }

    private void OpenShopOf(Npc npc)
    {
        // Used for the dialog's pickaxe-shop request: the shop stock comes from the NPC's kind,
        // and the smith is hidden.
        _activeNpc = npc;
        _smith.Hide();
        _shop.SetShop(npc.Kind);
        _shop.Show();
        ShowInventory();
    }

    private void OpenStorage()
    {
        _shop.Hide();
        _smith.Hide();
        // Opening storage hides the shop storage window. `OpenShopStorage` in turn hides storage,
        // but it leaves shop and smith as they are.
        _shopStorage.Hide();
        _storage.Show();
        ShowInventory();
    }

    private void OpenShopStorage()
    {
        _storage.Hide();
        _shopStorage.Show();
        ShowInventory();
    }

    private void OpenGuildBank()
    {
        _shop.Hide();
        _smith.Hide();
        _storage.Hide();
        _guildBank.Show();
        ShowInventory();
    }

    private void CloseShopWhenFar()
    {
        // Nothing to do without an active NPC, or when none of the NPC-bound windows is visible.
        // Quest, trade and shop-storage windows are not part of this check.
        if (_activeNpc == null
            || (!_shop.Visible && !_smith.Visible && !_dialog.Visible && !_classChoice.Visible && !_storage.Visible && !_guildBank.Visible && !_doctor.Visible && !_teleporter.Visible && !PostVisible))
        {
            return;
        }
        Player player = Player.Current;
        // Closes every NPC-bound window and forgets the NPC when the player is gone, the NPC node
        // was freed, or the distance exceeds 9 units; at 9.5, for example, all of them close.
        if (player == null || !GodotObject.IsInstanceValid(_activeNpc)
            || player.GlobalPosition.DistanceTo(_activeNpc.GlobalPosition) > ShopCloseDistance)
        {
            _shop.Hide();
            _smith.Hide();
            _dialog.Hide();
            _classChoice.Hide();
            _storage.Hide();
            _guildBank.Hide();
            _doctor.Hide();
            _teleporter.Hide();
            HidePost();
            _activeNpc = null;
        }
    }
}
