/*
 * Debug helpers driven by environment variables: OBVERIO_DROPSLOT drops one inventory slot after
 * 1.5 seconds, and OBVERIO_DROPLOOT, a comma list of item ids or "gold", places ground items in an
 * arc in front of the hero after 1 second. Each list entry may start with '!' to sit closer and
 * end with +level.
 */
using Godot;
using System;
using System.Globalization;

/// <summary>
/// Abwurf-Testhilfen. OBVERIO_DROPSLOT wirft ein Inventarfeld ab, OBVERIO_DROPLOOT legt
/// einen Kranz aus Bodenfunden um den Helden.
/// </summary>
public static class LootDemo
{
    public static void RunIfRequested(Node3D hero)
    {
        if (int.TryParse(DebugEnv.Get("OBVERIO_DROPSLOT"), out int dropSlot))
            hero.GetTree().CreateTimer(1.5, true, false, false).Timeout += () =>
            {
                GroundDrop.Drop(new Godot.Collections.Dictionary
                {
                    ["kind"] = "inv", ["index"] = dropSlot
                });
                GD.Print($"[LOOT] Feld {dropSlot} fallen gelassen");
            };
        var list = DebugEnv.Get("OBVERIO_DROPLOOT");
        if (list.Length == 0) return;
        var ownerText = DebugEnv.Get("OBVERIO_LOOTOWNER");
        // "-" means no owner, and an empty value means the current character.
        string owner = ownerText == "-" ? null :
                       ownerText.Length > 0 ? ownerText : GameSession.CharacterName;
        // Seconds of ownership, 45 unless the variable parses as a number.
        float ownerLeft = float.TryParse(DebugEnv.Get("OBVERIO_LOOTOWNERLEFT"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float left) ? left : 45f;
        hero.GetTree().CreateTimer(1.0, true, false, false).Timeout += () =>
        {
            var ids = list.Split(',', System.StringSplitOptions.RemoveEmptyEntries);
            for (int k = 0; k < ids.Length; k++)
            {
                var spec = ids[k].Trim();
                // For example "!sword+3" gives front, id "sword" and level 3.
                bool front = spec.StartsWith('!');   // vorn, näher am Helden
                spec = spec.TrimStart('!');
                int level = 0;
                int plusAt = spec.IndexOf('+');
                // plusAt > 0 leaves a leading '+' as part of the id; a level that fails to parse
                // stays 0.
                if (plusAt > 0)
                {
                    int.TryParse(spec[(plusAt + 1)..], out level);
                    spec = spec[..plusAt];
                }
                bool gold = spec == "gold";
                if (!gold && ItemDatabase.Get(spec) == null)
                {
                    GD.Print($"[LOOT] unbekannt: {spec}");
                    continue;
                }
                // Entries spread from 0.2π to 0.8π: with three ids they sit at 0.2π, 0.5π and
                // 0.8π, and a single id sits at 0.5π, straight ahead.
                float angle = Mathf.Pi * (0.2f + 0.6f * (ids.Length == 1 ? 0.5f : k / (float)(ids.Length - 1)));
                // Front entries sit at 0.8; the others alternate between 1.6 and 2.6 so neighbours
                // don't overlap.
                float radius = front ? 0.8f : 1.6f + (k % 2) * 1.0f;
                var forward = -hero.GlobalTransform.Basis.Z;
                // Flattened so a tilted hero still places items on the ground plane.
                forward.Y = 0f;
                var right = hero.GlobalTransform.Basis.X;
                right.Y = 0f;
                var offset = right.Normalized() * Mathf.Cos(angle) * radius
                           + forward.Normalized() * Mathf.Sin(angle) * radius;
                var position = hero.GlobalPosition + offset;
                // Gold becomes 123 coins with no item id and no owner.
                GroundItem.Create(hero.GetParent(), position,
                                  gold ? null : spec, gold ? 123 : 1, null, level,
                                  gold ? null : owner, ownerLeft);
                GD.Print($"[LOOT] {spec} +{level} bei {position} Besitzer '{owner}'");
            }
        };
    }
}
