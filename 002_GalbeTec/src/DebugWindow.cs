/*
 * Builds a developer panel as a game window: `_Ready` stacks a scrolling column of sections, and
 * each section is built by a `Build*Section` method from the `Section`, `Row` and `AddButton`
 * helpers. The buttons' callbacks act directly on `GameSession`, `Player.Current` and the scene
 * tree. The static `Monsters` table is shared by `ShowMonsterInfo`, `Simulate` and `SpawnMonster`,
 * which all index it with the monster dropdown's selection. `_Process` refreshes the performance
 * label at most every half second while the window is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using GalbeTec;

/// <summary>
/// Entwicklerfenster mit <c>F10</c>: Gegenstände erzeugen, Monster inspizieren und beschwören,
/// Stufen und Punkte vergeben, Testmitglieder in die Gruppe holen, zu Orten teleportieren und die Leistung ablesen.
/// </summary>
public partial class DebugWindow : GameWindow
{
    private const float Width = 520.0f;
    private const float ScrollHeight = 400.0f;
    /// <summary>
    /// Seconds between two refreshes of the performance text.
    /// </summary>
    private const float UpdateInterval = 0.5f;

    /// <summary>
    /// Alle Monster mit sichtbarem Körper, mit dem Anzeigenamen ihrer Sprache und ihren Kenndaten.
    /// </summary>
    private static readonly (string Name, MonsterInfo Info)[] Monsters = MonsterData.All
        .Where(info => !string.IsNullOrEmpty(info.ModelPath))
        .Select(info => (TKeys.Tr(info.NameKey), info))
        .ToArray();

    private OptionButton _monster;
    /// <summary>
    /// Each entry carries its item id as metadata, so the give action does not have to parse the
    /// display text.
    /// </summary>
    private OptionButton _item;
    private SpinBox _count;
    private SpinBox _simulations;
    private Label _monsterInfo;
    private Label _simulationResult;
    private Label _performance;

    /// <summary>
    /// Keeps growing while the window is hidden, so the first visible frame after opening refreshes
    /// at once.
    /// </summary>
    private float _timer;

    public override void _Ready()
    {
        Place(LayoutPreset.Center, false, 0.0f);
        CustomMinimumSize = new Vector2(Width, 0.0f);

        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 6);
        AddChild(layout);

        layout.AddChild(BuildHeader("MENU_SETTINGS"));
        SetTitle("Entwickler (F10)");

        // The scroll area is 496 by 400 pixels, and everything below the header scrolls inside it.
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(Width - 24.0f, ScrollHeight) };
        layout.AddChild(scroll);

        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(body);

        // The call order fixes the vertical order of the sections, with the performance block
        // last.
        BuildPlayerSection(body);
        BuildItemSection(body);
        BuildMonsterSection(body);
        BuildPartySection(body);
        BuildWorldSection(body);

        // The returned header label doubles as the display, so its title is replaced by the
        // figures on the first refresh.
        _performance = Section(body, "Leistung");
    }

    public override void _Process(double delta)
    {
        _timer += (float)delta;
        // The timer is reset only when a refresh actually happens.
        if (!Visible || _timer < UpdateInterval) return;
        _timer = 0.0f;

        var monsters = GetTree().GetNodesInGroup("monsters");
        // Nodes in the group that are not `Monster` count toward the total but never toward the
        // living ones.
        var alive = monsters.Count(node => node is Monster monster && monster.IsAlive);

        // Triangles are shown in thousands and texture memory in MiB: for example, 52,428,800
        // bytes is shown as 50 MB.
        _performance.Text = $"FPS {Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimeFps):0}   " +
            $"Draw-Calls {Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTotalDrawCallsInFrame):0}\n" +
            $"Objekte {Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTotalObjectsInFrame):0}   " +
            $"Dreiecke {Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTotalPrimitivesInFrame) / 1000.0:0} k\n" +
            $"Texturspeicher {Godot.Performance.GetMonitor(Godot.Performance.Monitor.RenderTextureMemUsed) / 1048576.0:0} MB   " +
            $"Knoten {Godot.Performance.GetMonitor(Godot.Performance.Monitor.ObjectNodeCount):0}\n" +
            $"Monster {alive} / {monsters.Count}   " +
            $"Beute am Boden {GetTree().GetNodesInGroup("ground_items").Count}";
    }

    // === ABSCHNITTE ==================================================================

    private void BuildPlayerSection(Container body)
    {
        Section(body, "Spieler");

        var levels = Row(body);
        // Adds exactly the gap to the next level: with `Exp` 300 and `ExpToNext` 500 it adds 200.
        AddButton(levels, "+1 Stufe", () => GameSession.Stats.AddExp(GameSession.Stats.ExpToNext - GameSession.Stats.Exp));
        AddButton(levels, "+1000 Gold", () => GameSession.Inventory.AddGold(1000));
        AddButton(levels, "+5 Punkte", () => GameSession.Stats.GrantPoints(5, 5));
        AddButton(levels, "Sterben", () =>
        {
            // Hits up to 30 times and stops as soon as the player is gone or dead, or god mode is
            // on; the cap keeps the loop bounded if a hit does not kill.
            for (var guard = 0; guard < 30; guard++)
            {
                var player = Player.Current;
                if (player is null || player.IsDead || GameSession.GodMode) break;
                player.ReceiveDamage(1000000);
            }
        });
        AddButton(levels, "Heilen", () =>
        {
            // Revives with a factor of 1.0 and then fills SP to its maximum.
            GameSession.Stats.ReviveWith(1.0f);
            GameSession.Stats.RestoreSp(GameSession.Stats.MaxSp);
        });

        // The initial state is read once at build time, and toggling writes `GameSession.GodMode`
        // directly.
        var god = new CheckButton
        {
            Text = "Unverwundbar",
            ButtonPressed = GameSession.GodMode,
            FocusMode = FocusModeEnum.None,
        };
        god.Toggled += on => GameSession.GodMode = on;
        body.AddChild(god);
    }

    private void BuildItemSection(Container body)
    {
        Section(body, "Gegenstand geben");
        var row = Row(body);

        _item = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 44.0f) };
        foreach (var info in ItemDatabase.All.OrderBy(info => info.Id))
        {
            _item.AddItem(TKeys.Tr(info.NameKey) + "  (" + info.Id + ")");
            // Metadata goes onto the entry that was just added, which is the last index.
            _item.SetItemMetadata(_item.ItemCount - 1, info.Id);
        }
        row.AddChild(_item);

        _count = new SpinBox { MinValue = 1, MaxValue = 99, Value = 1, CustomMinimumSize = new Vector2(90, 44.0f) };
        row.AddChild(_count);

        AddButton(row, "Geben", () =>
        {
            var id = _item.GetItemMetadata(_item.Selected).AsString();
            // `Add` returns the number that did not fit, and only a nonzero rest is reported in
            // the chat.
            var rest = GameSession.Inventory.Add(id, (int)_count.Value);
            if (rest > 0) GameSession.Chat.AddSystem($"Inventar voll: {rest} nicht untergebracht");
        });
    }

    private void BuildMonsterSection(Container body)
    {
        Section(body, "Monster");

        _monster = new OptionButton { CustomMinimumSize = new Vector2(0, 44.0f) };
        foreach (var (name, info) in Monsters) _monster.AddItem($"{name}  (Stufe {info.Level})");
        // Any change of selection rewrites the stat text.
        _monster.ItemSelected += _ => ShowMonsterInfo();
        body.AddChild(_monster);

        _monsterInfo = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _monsterInfo.AddThemeFontSizeOverride("font_size", 12);
        body.AddChild(_monsterInfo);

        var summon = Row(body);
        AddButton(summon, "Neben mich setzen", SpawnMonster);
        AddButton(summon, "Alle töten", KillAll);

        var sim = Row(body);
        sim.AddChild(new Label { Text = "Kills:", VerticalAlignment = VerticalAlignment.Center });
        // Between 100 and 100,000 kills in steps of 100, so `Simulate` never divides by zero.
        _simulations = new SpinBox { MinValue = 100, MaxValue = 100000, Step = 100, Value = 1000, CustomMinimumSize = new Vector2(120, 44.0f) };
        sim.AddChild(_simulations);
        AddButton(sim, "Drops simulieren", Simulate);

        _simulationResult = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _simulationResult.AddThemeFontSizeOverride("font_size", 12);
        body.AddChild(_simulationResult);

        // Fills the stat text for the initial selection before the user picks anything.
        ShowMonsterInfo();
    }

    private void BuildPartySection(Container body)
    {
        Section(body, "Gruppe");
        var row = Row(body);

        AddButton(row, "Testmitglied", () =>
        {
            var classes = new[] { ClassId.Shovel, ClassId.Warrior, ClassId.Necromancer, ClassId.Mage };
            var index = GameSession.Party.Members.Count;
            // The class rotates with the current member count: with 5 members the name is Test5
            // and 5 % 4 = 1 picks `Warrior`. The level matches the player's.
            LocalPartyService.AddTestMember($"Test{index}", GameSession.Stats.Level, classes[index % classes.Length]);
        });
        AddButton(row, "Gruppe auflösen", () => GameSession.Party.Clear());
    }

    private void BuildWorldSection(Container body)
    {
        Section(body, "Welt und Spielstand");

        var places = Row(body);
        // Destinations are offsets along X from `SafeZone.Center`.
        AddButton(places, "Zur Stadt", () => Teleport(0.0f));
        AddButton(places, "Wölfe", () => Teleport(140.0f));
        AddButton(places, "Boss-Gebiet", () => Teleport(200.0f));

        var save = Row(body);
        // Passes `null` as the position when there is no player.
        AddButton(save, "Speichern", () => SaveGame.Save(Player.Current?.GlobalPosition));
        AddButton(save, "Spielstand löschen", SaveGame.Delete);
    }

    // === AKTIONEN ======================================================================

    private void ShowMonsterInfo()
    {
        // A selection of -1 falls back to the first monster, and `Monsters` must not be empty.
        var (name, info) = Monsters[Mathf.Max(0, _monster.Selected)];
        var text = new StringBuilder();

        text.AppendLine(
            $"{name}: Stufe {info.Level}, HP {info.MaxHp}, Angriff {info.Attack}, " +
            $"Erfahrung {info.Exp}, Gold {info.GoldMin} bis {info.GoldMax}");
        text.AppendLine($"Tempo {info.Speed}, {(info.Aggressive ? $"aggressiv ab {info.AggroRange} m" : "passiv")}, " +
            $"Wiederkehr {info.RespawnSeconds:0} s");
        text.Append("Beute: ");
        // The chance is a fraction shown in percent: 0.025 becomes "2.5 %".
        text.Append(string.Join(", ", info.Drops.Select(drop => $"{drop.ItemId} {drop.Chance * 100.0f:0.#} %")));

        _monsterInfo.Text = text.ToString();
    }

    /// <summary>
    /// Würfelt <see cref="SpinBox.Value"/> Tode des gewählten Monsters durch, ohne Szene.
    /// </summary>
    private void Simulate()
    {
        var (name, info) = Monsters[Mathf.Max(0, _monster.Selected)];
        var kills = (int)_simulations.Value;
        // Seeded from the microsecond clock, so each run rolls differently.
        var random = new RandomNumberGenerator { Seed = Time.GetTicksUsec() };

        var gold = 0L;
        var items = new Dictionary<string, int>();

        for (var i = 0; i < kills; i++)
        {
            // Gold adds up in a `long` across up to 100,000 kills.
            gold += random.RandiRange(info.GoldMin, info.GoldMax);

            foreach (var drop in info.Drops)
            {
                // A drop happens when the roll is below its chance, so a chance of 0.25 hits about
                // every fourth kill.
                if (random.Randf() >= drop.Chance) continue;

                // The drop id is resolved with `GameBootstrap.Random` rather than the local
                // generator, and drops that resolve to nothing are skipped.
                var id = ItemDatabase.ResolveAny(drop.ItemId, GameBootstrap.Random);
                if (id is null) continue;

                // A missing key starts at 0, so the first hit just stores its rolled count.
                items[id] = items.GetValueOrDefault(id) + random.RandiRange(drop.MinCount, drop.MaxCount);
            }
        }

        // For example, 12,345 gold over 1,000 kills is shown as 12.3 per kill.
        var text = new StringBuilder($"{kills} x {name}: Gold im Schnitt {(double)gold / kills:0.#} pro Kill (zusammen {gold})\n");
        foreach (var (id, count) in items.OrderByDescending(pair => pair.Value))
        {
            // The rate is kills per piece: 1,000 kills with 40 pieces gives "1 pro 25". A total of
            // zero shows 0.
            var perKill = count > 0 ? (double)kills / count : 0.0;
            text.AppendLine($"{id}: {count} Stück, 1 pro {perKill:0.#} Kills");
        }
        // Multiplied in `double`, so large kill counts cannot overflow an integer product.
        var experience = (double)info.Exp * kills;
        text.Append($"Erfahrung insgesamt {experience:0} ({info.Exp} pro Kill)");
        _simulationResult.Text = text.ToString();
    }

    private void SpawnMonster()
    {
        var player = Player.Current;
        // Searches the whole tree recursively by node name, and the `false` argument also finds
        // nodes that have no owner.
        var terrain = GetTree().Root.FindChild("Terrain3D", true, false) as Terrain3D;
        if (player is null || terrain is null) return;

        var (name, info) = Monsters[Mathf.Max(0, _monster.Selected)];
        // Five units along -Z from the player.
        var spot = player.GlobalPosition + new Vector3(0.0f, 0.0f, -5.0f);

        var monster = new Monster { Name = "Debug_" + name };
        // Becomes a sibling of the player and is placed into the tree before `Setup` runs.
        player.GetParent().AddChild(monster);
        monster.Setup(terrain, info, 5.0f, spot, Time.GetTicksUsec());
    }

    /// <summary>
    /// Tötet alle lebenden Monster mit einem einzigen Treffer.
    /// </summary>
    private void KillAll()
    {
        // The group is copied first, so monsters that die or leave the group during the loop do
        // not disturb the iteration. The damage is 1,073,741,823.
        foreach (var node in GetTree().GetNodesInGroup("monsters").ToArray())
            if (node is Monster monster && monster.IsAlive) monster.TakeDamage((1 << 30) - 1, false);
    }

    private void Teleport(float distance)
    {
        var player = Player.Current;
        var terrain = GetTree().Root.FindChild("Terrain3D", true, false) as Terrain3D;
        if (player is null || terrain is null) return;

        var spot = SafeZone.Center + new Vector3(distance, 0.0f, 0.0f);
        // Puts the player two units above the terrain height at the target, so they land on the
        // ground instead of inside it.
        spot.Y = TerrainBuilder.HeightAt(terrain, spot) + 2.0f;
        player.GlobalPosition = spot;
    }

    // === BAUSTEINE =====================================================================

    private static Label Section(Container body, string title)
    {
        var label = new Label { Text = title, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        // A gold-coloured title sets each section apart from its controls.
        label.AddThemeColorOverride("font_color", new Color("ffd24a"));
        label.AddThemeFontSizeOverride("font_size", 14);
        body.AddChild(label);
        return label;
    }

    private static HBoxContainer Row(Container body)
    {
        var row = new HBoxContainer();
        // Each row spaces its buttons 6 pixels apart and expands them evenly through `ExpandFill`.
        row.AddThemeConstantOverride("separation", 6);
        body.AddChild(row);
        return row;
    }

    private static void AddButton(Container row, string text, Action onPressed)
    {
        var button = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(0, 44.0f),
            FocusMode = FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        // Applies the shared slot look before the button enters the tree.
        UiStyle.Slot(button);
        button.Pressed += onPressed;
        row.AddChild(button);
    }
}
