/*
 * Advances boost and transformation timers every frame, and regeneration only offline, then
 * mirrors running boosts and the transformation into the shared bonus list. Sync handles the
 * transformation entry first, then drops "boost:" entries with no matching boost, then refreshes
 * or adds one entry per boost kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>Tickt laufende Boosts und haelt die Buff-Anzeige im Status synchron.</summary>
public static class BoostDisplay
{
    const string Prefix = "boost:";

    /// <summary>Bonus-Id der laufenden Verwandlung.</summary>
    public const string TransformId = "transform";

    /// <summary>Tick jeden Frame; offline tickt zusaetzlich die Regeneration.</summary>
    public static void Tick(double delta)
    {
        GameSession.Boosts.Tick(delta);
        GameSession.Transform.Tick(delta);
        // Online, regeneration is not ticked here.
        if (!Online.Active) GameSession.Regen.Tick(GameSession.Stats, delta);
    }

    // Der Verwandlungsbonus steht wie jeder andere im Status; nur seine Restzeit wird
    // aus der laufenden Verwandlung nachgezogen.
    static void SyncTransform(ActiveBonuses bonuses)
    {
        TransformBook transform = GameSession.Transform;
        if (!transform.Active)
        {
            bonuses.RemoveWhere(bonus => bonus.Id == TransformId);
            return;
        }

        BonusEffect active = bonuses.Find(TransformId);
        // An existing entry only gets its remaining time updated; name, icon and factor stay as
        // they were when it was created.
        if (active != null)
        {
            active.Remaining = (float)transform.Seconds;
            return;
        }
        // Without an orb or item, the entry uses a default name, a star icon and a gold colour.
        // Its value is DamageFactor minus one, so 1.25 gives 0.25.
        TransformOrbDto orb = Transformations.Orbs.FirstOrDefault(o => o.Monster == transform.Monster);
        ItemInfo drink = orb == null ? null : ItemDatabase.Get(orb.Item);
        bonuses.Add(new BonusEffect(TransformId, drink?.NameKey ?? "TRANSFORM_SKILL_NAME",
            drink?.IconPath ?? "res://assets/icons/star.svg",
            drink != null ? GameBootstrap.ToGodot(drink.Color) : new Color("c9a24e"),
            (float)transform.Seconds, TransformRules.DamageFactor(transform) - 1f));
    }

    /// <summary>Raeumt abgelaufene Boosts weg, uebernimmt neue und nachgezogene Restzeiten.</summary>
    public static void Sync()
    {
        ActiveBonuses bonuses = GameSession.Bonuses;
        SyncTransform(bonuses);
        IReadOnlyList<ActiveBoost> boosts = GameSession.Boosts.Items;

        // Effekte verschwundener Boosts entfernen
        bonuses.RemoveWhere(bonus => bonus.Id.StartsWith(Prefix) &&
            !boosts.Any(b => Prefix + b.Kind == bonus.Id &&
                ItemDatabase.Get(b.ItemId)?.NameKey == bonus.NameKey));

        // Removal matched id and item name, so a new item of the same kind drops the old entry and
        // this loop adds a fresh one.
        foreach (ActiveBoost boost in boosts)
        {
            ItemInfo item = ItemDatabase.Get(boost.ItemId);
            // A boost whose item is unknown gets no entry.
            if (item == null) continue;
            BonusEffect active = bonuses.Find(Prefix + boost.Kind);
            if (active != null)
            {
                active.Remaining = (float)boost.Seconds;
            }
            else
            {
                // Percent becomes a fraction, so 15 gives 0.15.
                bonuses.Add(new BonusEffect(Prefix + boost.Kind, item.NameKey, item.IconPath,
                    GameBootstrap.ToGodot(item.Color), (float)boost.Seconds, boost.Percent / 100f));
            }
        }
    }
}
