/*
 * Builds a side window with two header plates for guild and character, a name entry row, three
 * toggle tabs and a fixed-height scrolling list whose rows are thrown away and rebuilt on every
 * Refresh. SelectTab stores the current tab, shows or hides the entry row and calls Refresh.
 * Refresh rewrites the header and the friend count, then hands off to FillFriends, FillGuild or
 * FillBlocked, which set the info line and add either one placeholder label or one BuildRow per
 * entry. Refresh and ShowMessage are hooked to the friend, guild and block events in _Ready and
 * unhooked in _ExitTree. In debug builds a preview run can replace the block list and guild data
 * after a one-second delay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Control;

// Spieler- und Freundeslisten. Der Kopf zeigt die eigene Gilde und den eigenen
// Charakter; darunter liegen Freunde, Gilde und Blockierte in eigenen Reitern.
//
// Die Liste hat eine feste Höhe, und die Eingabezeile gibt es nur, wo man
// wirklich etwas eintragen kann.
public partial class CommunityWindow : DarkWindow
{
    public enum Tab { Friends, Guild, Blocked }

    private const float ContentWidth = 350;

    // Feste Höhe, egal wie viele Einträge die Liste hat; der Rest scrollt.
    // Andernfalls hüpft das Fenster in der Höhe herum, sobald sich der Tab
    // oder die Anzahl ändert.
    private const float ListHeight = 300;

    private static readonly Color OnlineColor = new Color("7be07b");
    private static readonly Color OfflineColor = new Color("8a8580");

    /// <summary>
    /// Rows, the name field and the tab buttons share this height: at least 48 when TouchUi.Active
    /// is set, otherwise a fixed 44.
    /// </summary>
    private static float RowHeight => TouchUi.Active ? Mathf.Max(48, TouchUi.Mm(7)) : 44f;

    /// <summary>
    /// Indexed by (int)Tab, so its length of 3 has to match the three enum members; BuildTabs fills
    /// the slots in enum order.
    /// </summary>
    private readonly Button[] _tabs = new Button[3];
    /// <summary>
    /// Decides which Fill method Refresh calls and whether Submit adds a friend or blocks a name.
    /// </summary>
    private Tab _tab;

    private Label _guildName;
    private Label _selfName;
    private LineEdit _name;
    private Button _add;
    private HBoxContainer _addRow;
    private Label _info;
    private VBoxContainer _list;
    private Label _message;

    // Nur im Vorschaulauf gesetzt; ersetzt dann die Sperrliste.
    private List<string> _demoBlocked;

    public override void _Ready()
    {
        var content = BuildDarkLayout(TKeys.Tr("COMMUNITY_TITLE"), LayoutPreset.CenterRight,
                                      true);
        content.CustomMinimumSize = new Vector2(ContentWidth, 0f);

        // The add row is built here, before SelectTab runs at the end of _Ready, because SelectTab
        // writes to _addRow and _add.
        content.AddChild(BuildHeader());
        content.AddChild(BuildAddRow());
        content.AddChild(BuildTabs());

        _info = DarkStyle.Label(string.Empty, 12, DarkStyle.TitleText, HorizontalAlignment.Center);
        content.AddChild(_info);

        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, ListHeight),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_list);
        content.AddChild(scroll);

        _message = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0, 34);
        content.AddChild(_message);

        // Every handler added here is removed again in _ExitTree, so a freed window is not left on
        // these events.
        FriendClient.Changed += Refresh;
        FriendClient.Reported += ShowMessage;
        GameSession.Guild.Changed += Refresh;
        PlayerBlocks.Changed += Refresh;

        VisibilityChanged += () =>
        {
            // Hiding the window does nothing; only becoming visible clears the old message, asks
            // FriendClient for fresh data and rebuilds the list.
            if (!Visible)
            {
                return;
            }

            _message.Text = string.Empty;
            FriendClient.Refresh();
            Refresh();
        };

        // This first call also runs the first Refresh, after _list and the header labels exist.
        SelectTab(Tab.Friends);
        RunDemoIfRequested();
    }

    public override void _ExitTree()
    {
        FriendClient.Changed -= Refresh;
        FriendClient.Reported -= ShowMessage;
        GameSession.Guild.Changed -= Refresh;
        PlayerBlocks.Changed -= Refresh;
    }

    // Öffnet das Fenster direkt auf einem Reiter.
    public void OpenTab(Tab tab)
    {
        // SelectTab runs before Show, so the VisibilityChanged handler rebuilds the list for the
        // tab that was just chosen.
        SelectTab(tab);
        Show();
    }

    // Online-Punkt, dann Gildenname und eigener Charakter nebeneinander.
    private Control BuildHeader()
    {
        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", 6);

        var dot = DarkStyle.Label("●", 16, new Color("7be07b"), HorizontalAlignment.Left);
        dot.VerticalAlignment = VerticalAlignment.Center;
        box.AddChild(dot);

        _guildName = Plate(box);
        _selfName = Plate(box);
        return box;
    }

    /// <summary>
    /// Wraps an empty label in a panel that takes an equal share of the row and ignores the mouse.
    /// It returns the label so Refresh can set its text later; ClipText keeps a long name from
    /// widening the header.
    /// </summary>
    private static Label Plate(HBoxContainer row)
    {
        var plate = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        plate.AddThemeStyleboxOverride("panel", DarkStyle.EmptySlot());

        var label = DarkStyle.Label(string.Empty, 13, DarkStyle.Text, HorizontalAlignment.Center);
        label.ClipText = true;
        label.CustomMinimumSize = new Vector2(0, 28);
        label.VerticalAlignment = VerticalAlignment.Center;
        plate.AddChild(label);
        row.AddChild(plate);
        return label;
    }

    // Namenszeile und Schaltfläche. Nur bei Freunden und Sperrliste sichtbar.
    private Control BuildAddRow()
    {
        _addRow = new HBoxContainer();
        _addRow.AddThemeConstantOverride("separation", 4);

        _name = new LineEdit
        {
            PlaceholderText = TKeys.Tr("COMMUNITY_NAME_HINT"),
            MaxLength = FriendRules.MaxNameLength,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, RowHeight),
        };
        // Pressing Enter in the field and clicking the button both go through Submit.
        _name.TextSubmitted += _ => Submit();
        _addRow.AddChild(_name);

        _add = new Button { CustomMinimumSize = new Vector2(112, RowHeight) };
        DarkStyle.Button(_add, 13);
        ClickFlash.Attach(_add);
        _add.Pressed += Submit;
        _addRow.AddChild(_add);

        return _addRow;
    }

    // Drei Reiter. group sorgt dafür, dass immer genau einer aktiv ist.
    private Control BuildTabs()
    {
        var tabs = new PanelContainer();
        tabs.AddThemeStyleboxOverride("panel", DarkStyle.TabBand());

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 3);
        tabs.AddChild(row);

        var group = new ButtonGroup();
        string[] keys = { "COMMUNITY_TAB_FRIENDS", "GUILD_TITLE", "COMMUNITY_TAB_BLOCKED" };

        for (int i = 0; i < _tabs.Length; i++)
        {
            // The loop index is cast to Tab and kept in a local, so each button's lambda selects
            // its own tab.
            var tab = (Tab)i;
            var button = new Button
            {
                Text = TKeys.Tr(keys[i]),
                ToggleMode = true,
                ButtonGroup = group,
                FocusMode = FocusModeEnum.None,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                CustomMinimumSize = new Vector2(0, RowHeight),
            };
            DarkStyle.Button(button, 13);
            button.Pressed += () => SelectTab(tab);
            _tabs[i] = button;
            row.AddChild(button);
        }

        return tabs;
    }

    private void SelectTab(Tab tab)
    {
        _tab = tab;
        // Setting ButtonPressed from code keeps the highlighted button in step when a tab is
        // chosen through OpenTab rather than by clicking.
        _tabs[(int)tab].ButtonPressed = true;

        // In der Gildenliste gibt es nichts einzutragen, also bleibt der Eingabestreifen weg.
        _addRow.Visible = tab != Tab.Guild;
        // The same button reads as a block action on the blocked tab and as an add action on the
        // friends tab.
        _add.Text = TKeys.Tr(tab == Tab.Blocked ? "PLAYER_MENU_BLOCK" : "COMMUNITY_ADD");

        _message.Text = string.Empty;
        Refresh();
    }

    private void Submit()
    {
        // Surrounding spaces are trimmed first, so an entry made only of spaces is ignored and the
        // field keeps its text.
        string name = _name.Text.Trim();
        if (name.Length == 0) return;

        _name.Text = string.Empty;

        // The field is already cleared by this point, whichever branch runs next.
        if (_tab == Tab.Blocked)
        {
            // Toggle is only called while the name is not yet blocked, so submitting a name that
            // is already blocked cannot unblock it. The confirmation is shown in both cases.
            if (!PlayerBlocks.IsBlocked(name))
            {
                PlayerBlocks.Toggle(name);
            }
            ShowMessage(name + " " + TKeys.Tr("PLAYER_BLOCKED"));
            return;
        }

        // No message is shown for this path; text from FriendClient reaches the window only
        // through the Reported event and ShowMessage.
        FriendClient.Add(name);
    }

    private void ShowMessage(string text)
    {
        // Event messages that arrive while the window is hidden, or before _Ready has built the
        // label, are dropped rather than kept for later.
        if (Visible && _message != null)
        {
            _message.Text = text;
        }
    }

    private void Refresh()
    {
        // Events can fire before _Ready has built the list; this check makes such calls do
        // nothing.
        if (_list == null) return;

        var guild = GameSession.Guild;
        _guildName.Text = guild.InGuild ? guild.Name : TKeys.Tr("COMMUNITY_NO_GUILD");
        _selfName.Text = string.IsNullOrEmpty(GameSession.CharacterName)
            ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName;

        // Die Anzahl der Freunde steht direkt im Reiter.
        _tabs[(int)Tab.Friends].Text = TKeys.Tr("COMMUNITY_TAB_FRIENDS") +
                                       " " + FriendClient.Friends.Count + "/" + FriendClient.Max;

        foreach (var child in _list.GetChildren())
        {
            // QueueFree removes the old rows only at the end of the frame, while the new rows are
            // added to _list straight away.
            child.QueueFree();
        }

        switch (_tab)
        {
            case Tab.Guild: FillGuild(); break;
            case Tab.Blocked: FillBlocked(); break;
            default: FillFriends(); break;
        }
    }

    private void FillFriends()
    {
        var friends = FriendClient.Friends;

        _info.Text = string.Format(TKeys.Tr("COMMUNITY_ONLINE_COUNT"), FriendClient.OnlineCount)
                   + "  ·  " + TKeys.Tr("COMMUNITY_CLICK_HINT");

        if (friends.Count == 0)
        {
            // The "empty friends" text is chosen when online play is active or a preview run has
            // set _demoBlocked; otherwise a text for the offline case is shown.
            AddEmpty(TKeys.Tr(Online.Active || _demoBlocked != null ? "COMMUNITY_EMPTY_FRIENDS"
                                                                    : "COMMUNITY_ONLY_ONLINE"));
            return;
        }

        foreach (var friend in friends)
        {
            // The name is copied into a local so the open and remove lambdas each keep this row's
            // friend.
            string name = friend.Name;
            _list.AddChild(BuildRow(name, friend.Online, friend.Kingdom, string.Empty,
                () => OpenMessage(name), "COMMUNITY_REMOVE", () => FriendClient.Remove(name)));
        }
    }

    // Alle Gildenmitglieder außer einem selbst. Online zuerst, dann nach Namen.
    // Ein Klick auf einen Eintrag öffnet eine Nachricht an den Gildenkameraden.
    private void FillGuild()
    {
        var guild = GameSession.Guild;
        // Sorting by descending Online puts online members first, and names are then compared
        // without regard to case. For example, offline "abe" with online "Zed" and "bob" gives
        // bob, Zed, abe.
        var members = guild.Members
            .Where(m => !m.IsSelf)
            .OrderByDescending(m => m.Online)
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        _info.Text = guild.InGuild
            ? string.Format(TKeys.Tr("COMMUNITY_ONLINE_COUNT"), members.Count(m => m.Online))
              + "  ·  " + TKeys.Tr("COMMUNITY_CLICK_HINT")
            : string.Empty;

        // Outside a guild the list shows the "guild empty" text; in a guild where nobody else is
        // listed it shows the "alone" text.
        if (!guild.InGuild || members.Count == 0)
        {
            AddEmpty(TKeys.Tr(guild.InGuild ? "COMMUNITY_GUILD_ALONE" : "COMMUNITY_GUILD_EMPTY"));
            return;
        }

        foreach (var member in members)
        {
            string name = member.Name;
            string status = TKeys.Tr("HUD_LEVEL") + " " + member.Level;

            // Every guild row gets the player's own kingdom from GameSession.Kingdom, not a
            // per-member value, and has no action button.
            _list.AddChild(BuildRow(name, member.Online, GameSession.Kingdom, status,
                () => OpenMessage(name), null, null));
        }
    }

    private void FillBlocked()
    {
        // The preview list replaces the stored blocks whenever it is set. ToList takes a copy, so
        // the rows do not depend on later changes to the source.
        var blocked = (_demoBlocked ?? PlayerBlocks.All).ToList();

        _info.Text = TKeys.Tr("COMMUNITY_BLOCKED_HINT");

        if (blocked.Count == 0)
        {
            AddEmpty(TKeys.Tr("COMMUNITY_EMPTY_BLOCKED"));
            return;
        }

        foreach (var name in blocked)
        {
            _list.AddChild(BuildRow(name, null, null, string.Empty, null,
                "PLAYER_MENU_UNBLOCK", () =>
                {
                    // The preview list is changed in place and not through PlayerBlocks, so this
                    // branch calls Refresh itself to redraw.
                    if (_demoBlocked != null)
                    {
                        _demoBlocked.Remove(name);
                        Refresh();
                        return;
                    }
                    // The IsBlocked check keeps a repeated click from toggling the name back to
                    // blocked. Redrawing is left to the PlayerBlocks.Changed subscription made in
                    // _Ready.
                    if (PlayerBlocks.IsBlocked(name))
                    {
                        PlayerBlocks.Toggle(name);
                    }
                }));
        }
    }

    /// <summary>
    /// Shows a tall, wrapped, centred note in place of rows when a list is empty.
    /// </summary>
    private void AddEmpty(string text)
    {
        var label = DarkStyle.Label(text, 13, DarkStyle.Text, HorizontalAlignment.Center);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(0, 70);
        label.VerticalAlignment = VerticalAlignment.Center;
        _list.AddChild(label);
    }

    // Eine Zeile: Online-Punkt, Name, Königreich und Status. Ein Klick auf die Zeile öffnet
    // die Nachricht, die Schaltfläche rechts führt die Aktion aus; null lässt beides weg.
    private Control BuildRow(string name, bool? online, KingdomId? kingdom, string status,
        Action open, string actionKey, Action action)
    {
        var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, RowHeight) };
        row.AddThemeConstantOverride("separation", 6);
        // A null online flag, as on the blocked tab, leaves out the dot entirely instead of
        // drawing it grey.
        if (online.HasValue)
            row.AddChild(Cell("●", 14, online.Value ? OnlineColor : OfflineColor, false));
        row.AddChild(Cell(name, 13, DarkStyle.Text, true));
        if (kingdom.HasValue)
        {
            KingdomInfo info = GameData.GetKingdom(kingdom.Value);
            row.AddChild(Cell(TKeys.Tr(info.NameKey), 12, info.Color, false));
        }
        // Status is read through .Length, so callers pass string.Empty rather than null when a row
        // has no status.
        if (status.Length > 0)
            row.AddChild(Cell(status, 12, DarkStyle.Text, false));
        if (open != null)
        {
            // Rows without an open action keep their default mouse filter and take no clicks. With
            // an action, only a left-button press runs it, not the release.
            row.MouseFilter = MouseFilterEnum.Stop;
            row.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) open();
            };
        }
        if (actionKey != null)
        {
            var button = new Button { Text = TKeys.Tr(actionKey), FocusMode = FocusModeEnum.None };
            DarkStyle.Button(button, 12);
            // When actionKey is set, the action is attached as given; the button depends only on
            // actionKey.
            button.Pressed += action;
            row.AddChild(button);
        }
        return row;
    }

    /// <summary>
    /// Only the name cell is created with expand set. It takes the spare width and clips its text,
    /// while the dot, kingdom and status cells keep their natural size.
    /// </summary>
    private static Label Cell(string text, int size, Color color, bool expand)
    {
        var label = DarkStyle.Label(text, size, color, HorizontalAlignment.Left);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.SizeFlagsVertical = SizeFlags.Fill;

        // Lange Namen schieben die Spalten nicht auseinander.
        label.ClipText = expand;

        if (expand)
        {
            label.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        }

        return label;
    }

    // Online öffnet sich ein Direktgespräch; sonst wird der Flüsterbefehl im
    // Chat vorbereitet, damit man den Namen nicht tippen muss.
    private static void OpenMessage(string name)
    {
        // When online, a direct conversation is opened. Otherwise the whisper command and name are
        // put into the chat box, if one exists.
        if (Online.Active)
        {
            DmClient.Open(name);
            return;
        }

        ChatBox.Instance?.Prefill("/w " + name + " ");
    }

    // Nur für den Vorschaulauf.
    private void RunDemoIfRequested()
    {
        // Reads the preview mode only in debug builds; in release builds mode is null, so nothing
        // below runs.
        string mode = OS.IsDebugBuild() ? DebugEnv.Get("OBVERIO_SHOWCOMMUNITY") : null;
        if (string.IsNullOrEmpty(mode))
        {
            return;
        }

        // The preview data is applied one second later, not inside _Ready.
        GetTree().CreateTimer(1d).Timeout += () =>
        {
            // Setting this list also switches FillBlocked to the preview names and changes which
            // empty text FillFriends shows.
            _demoBlocked = new List<string> { "laerm_bot", "nervensaege" };

            FriendClient.Demo(mode == "request");

            // The guild includes the current character, which FillGuild then filters out through
            // IsSelf.
            GameSession.Guild.Set(new GuildView
            {
                Name = "Drachenwacht",
                Kingdom = GameSession.Kingdom,
                MaxMembers = 30,
                Members = new List<GuildMemberView>
                {
                    new GuildMemberView { Name = GameSession.CharacterName, Level = 12, Leader = true, Online = true },
                    new GuildMemberView { Name = "Carla", Level = 18, Online = true },
                    new GuildMemberView { Name = "Bruno", Level = 9, Online = false },
                    new GuildMemberView { Name = "Selma", Level = 31, Online = true },
                },
            }, GameSession.CharacterName);

            // The mode "guild" opens the guild tab and "blocked" the blocked tab; "request",
            // "message" and any other value open the friends tab.
            OpenTab(mode switch
            {
                "guild" => Tab.Guild,
                "blocked" => Tab.Blocked,
                _ => Tab.Friends,
            });

            if (mode == "message")
            {
                // Shows a sample confirmation; it appears only because OpenTab has just made the
                // window visible.
                ShowMessage(string.Format(TKeys.Tr("FRIEND_SENT"), "Azurwolf"));
            }
        };
    }
}
