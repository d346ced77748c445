using System;
using Godot;

/// <summary>
/// An env-driven mining loop: a pickaxe in hand, mining books in the bag,
/// three veins in front of the hero. No networking is started; MiningActions
/// works fully offline, so the timed attempt, the pickaxe-charge count-up
/// and the refusal codes all run here without a node.
///
/// Switches, via environment variables at launch:
///   OBVERIO_MINING=1|auto    start the demo  (auto: mine the nearest vein on
///                          every idle frame, for captures)
///   OBVERIO_MINERANK=copper  profession tier (default: the highest)
///   OBVERIO_MINEPICK=4 or 0,80000000
///                          pickaxe level and charge
///                          (default: level 0, empty)
///   OBVERIO_MINEVEIN=copper  vein kind of the three demo seams
///   OBVERIO_MINEFAST=1       five hundred milliseconds per trip
///
/// Everything logs as [MINING] next to the game.
/// </summary>
public static class MiningDemo
{
    public static void RunIfRequested(Node map)
    {
        // The demo never runs in release builds or online, since it rewrites profession, equipment
        // and inventory.
        if (!OS.IsDebugBuild() || DebugEnv.Get("OBVERIO_MINING").Length == 0 || Online.Active)
        {
            return;
        }
        map.AddChild(new MiningDemoRunner { Name = "MiningDemo" });
    }
}

public partial class MiningDemoRunner : Node
{
    private bool _set;
    private double _time;
    private float _autoDelay = 1.5f;

    public override void _Process(double delta)
    {
        _time += delta;
        Player hero = Player.Current;
        OreVeinLayer layer = OreVeinLayer.Current;
        // Waits 0.8 seconds and for both the hero and the vein field, so setup runs against a
        // loaded scene.
        if (hero == null || layer?.Field == null || _time < 0.8)
        {
            return;
        }
        if (!_set)
        {
            // Set before Setup runs, so setup happens once even if it throws.
            _set = true;
            Setup(hero, layer);
            return;
        }
        // Mine like a player stood in front of a vein.
        if (DebugEnv.Get("OBVERIO_MINING") != "auto")
        {
            return;
        }
        _autoDelay -= (float)delta;
        // Never starts a new attempt while one is running; after a finish it waits 0.4 seconds
        // before the next.
        if (_autoDelay > 0f || hero.IsMining)
        {
            return;
        }
        _autoDelay = 0.4f;
        OreVein nearest = null;
        foreach (OreVein vein in layer.Veins.Values)
        {
            // Freed veins can stay in the dictionary for a moment, and touching them would fail.
            if (!GodotObject.IsInstanceValid(vein))
            {
                continue;
            }
            if (nearest == null || vein.GlobalPosition.DistanceTo(hero.GlobalPosition)
                < nearest.GlobalPosition.DistanceTo(hero.GlobalPosition))
            {
                nearest = vein;
            }
        }
        if (nearest != null)
        {
            hero.MineVein(nearest);
        }
    }

    private static void Setup(Player hero, OreVeinLayer layer)
    {
        if (DebugEnv.Get("OBVERIO_MINEFAST") == "1")
        {
            // This changes the shared attempt length for the whole session, not only for the demo.
            Mining.File.AttemptSeconds = 0.5f;
        }
        // Profession tier.
        int rank = Mining.MaxRank;
        string wanted = DebugEnv.Get("OBVERIO_MINERANK");
        if (wanted.Length > 0)
        {
            // An unknown label falls back to tier 1, not the highest; with duplicate labels the
            // last match wins.
            rank = 1;
            for (int i = 1; i <= Mining.MaxRank; i++)
            {
                if (string.Equals(Mining.Label(i), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    rank = i;
                }
            }
        }
        ((ProfessionBook)GameSession.Mining).Set(rank, 0L);

        // Pickaxe: level and charge.
        long charge = 0L;
        string pick = DebugEnv.Get("OBVERIO_MINEPICK");
        if (pick.Length > 0)
        {
            string[] parts = pick.Split(',');
            // The format is "level" or "level,charge"; a value that does not parse throws and
            // setup stops there.
            charge = PickaxeMastery.Pack(int.Parse(parts[0]),
                parts.Length > 1 ? long.Parse(parts[1]) : 0L);
        }
        GameSession.Equipment.Set(ItemSlot.Weapon, "pickaxe", 0, null, charge);

        // Three mining books in the bag.
        GameSession.Inventory.Add("mining_book", 3);

        GD.Print($"[MINING] Rang {((ProfessionBook)GameSession.Mining).Label}, {MiningUi.PickLine(charge)}, Chance {MiningRules.ChanceFor(GameSession.Mining, GameSession.Equipment):0.#} %, Stufe {GameSession.Stats.Level}");

        // Three seams in front of the hero.
        Vector3 forward = -hero.GlobalBasis.Z;
        string[] kinds = DebugEnv.Get("OBVERIO_MINEVEIN").Length > 0
            ? new[] { DebugEnv.Get("OBVERIO_MINEVEIN") }
            : new[] { "iron", "copper", "tin" };
        for (int i = 0; i < 3; i++)
        {
            // The offsets are -3.2, 0 and 3.2 sideways; the middle seam sits 1 unit further out,
            // at 6.5 ahead.
            Vector3 sideways = hero.GlobalBasis.X * ((i - 1) * 3.2f);
            Vector3 point = hero.GlobalPosition + forward * (5.5f + (i == 1 ? 1f : 0f)) + sideways;
            // With a single kind given, all three seams take that kind.
            layer.Field.Add(kinds[i % kinds.Length], point.X, point.Z);
        }

        // Subscribed once by the _set guard; the handler lives as long as the static event.
        MiningActions.Resulted += result =>
        {
            EquippedItem heldPick = PickaxeMastery.Worn(GameSession.Equipment);
            GD.Print($"[MINING] {result.Result} {result.Ore} Punkt={result.Point} Rest={result.Left} {(heldPick == null ? "-" : MiningUi.PickLine(heldPick.Charge))} Erz im Beutel={GameSession.Inventory.CountOf("ore_iron") + GameSession.Inventory.CountOf("ore_copper") + GameSession.Inventory.CountOf("ore_silver") + GameSession.Inventory.CountOf("ore_tin")}");
        };
    }
}
