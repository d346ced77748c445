using System;
using System.Linq;
using Obverio.Shared.Catalog;
using Obverio.Shared.Protocol;

namespace Obverio.Game.Fishing;

/// <summary>
/// The fishing decisions as pure functions over the fishing book: casting,
/// rolling the catch, and checking a reported reel.
/// </summary>
public static class FishingCatchRules
{
    /// <summary>How far a player may drift between the cast and the reel, world units.</summary>
    public const float MoveTolerance = 1.5f;

    /// <summary>How early a reel is still believed, in seconds.</summary>
    public const float TimingSlack = 0.6f;

    /// <summary>True when the pack holds a fishing book.</summary>
    public static bool HasBook(Inventory inventory)
    {
        // Scans a fixed 180 pack slots; empty slots give a null item id.
        for (var i = 0; i < Inventory.Size; i++)
        {
            if (ItemDatabase.Get(inventory[i]?.ItemId)?.Use == ItemUse.FishBook)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The first pack slot holding bait, by slot order; -1 when there is none.</summary>
    public static int FindBait(Inventory inventory)
    {
        for (var i = 0; i < Inventory.Size; i++)
        {
            var stack = inventory[i];
            if (stack != null && FishingData.IsBait(stack.ItemId))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>The weight a catch entry carries, after bait and book; 0 when the rod or book excludes it.</summary>
    public static float WeightOf(CatchDto entry, int rodLevel, string bait, bool book)
    {
        // Rows naming an unknown item never roll.
        if (entry.MinRod > rodLevel || (entry.NeedsBook && !book) || ItemDatabase.Get(entry.Item) == null)
        {
            return 0;
        }

        var weight = Math.Max(0, entry.Weight);
        // Bait and book multipliers touch only rows at or above the rare tier; weight 4 with bait
        // factor 1.5 and a book factor of 2 gives 12.
        if (entry.Rarity >= FishingData.File.RareRarity)
        {
            weight *= FishingData.Bait(bait)?.RareFactor ?? 1;
            weight *= book ? FishingData.File.BookFactor : 1;
        }
        return weight;
    }

    /// <summary>Rolls one catch. Empty is a nothing, which is weighted against the other entries.</summary>
    public static string RollCatch(int rodLevel, string bait, bool book, IRandom rng)
    {
        var options = FishingData.File.Catches
            .Select(c => (Item: c.Item, Weight: WeightOf(c, rodLevel, bait, book)))
            .Where(c => c.Weight > 0)
            .ToList();
        // The nothing weight joins the total but has no row, so a pick that outlasts every row
        // returns empty; with all weights at zero the result is always empty.
        var total = options.Sum(o => o.Weight) + Math.Max(0, FishingData.File.NothingWeight);
        var pick = rng.Next() * total;
        foreach (var (name, weight) in options)
        {
            pick -= weight;
            if (pick < 0)
            {
                return name;
            }
        }
        return "";
    }

    /// <summary>The fastest a player may reel in a fish of this rarity.</summary>
    public static float MinReelSeconds(int rarity)
    {
        // With a progress gain of 0.35 the minimum is 2 seconds.
        return 0.7f / FishingDifficulty.ForRarity(rarity).ProgressGain;
    }

    /// <summary>Casts, checking the gear and consuming the bait.</summary>
    public static CastResult Cast(Inventory inventory, Equipment equipment, BoostBook? boosts, IRandom rng,
        double now, float x, float z, out FishingSession? session, float? biteSeconds = null)
    {
        session = null;
        var rod = RodMastery.WornRod(equipment);
        if (rod == null)
        {
            return CastResult.NoRod;
        }

        var index = FindBait(inventory);
        if (index < 0)
        {
            return CastResult.NoBait;
        }

        var bait = inventory[index]!.ItemId;
        // Bait is spent before the roll, so it is consumed even when the roll comes up empty.
        inventory.RemoveOne(index);

        var rodLevel = RodMastery.Level(rod.Id, rod.Charge);
        // The book check runs after bait removal, on the pack as it is after the cast.
        var catch_ = RollCatch(rodLevel, bait, HasBook(inventory), rng);
        session = new FishingSession
        {
            Catch = catch_,
            Rarity = catch_.Length == 0 ? 0 : FishingData.RarityOf(catch_),
            BiteSeconds = biteSeconds ?? FishingGame.RollBiteDelay(rng),
            StartTime = now,
            X = x,
            Z = z,
            Sight = boosts?.Has(BoostKind.FishSight) ?? false,
        };
        return CastResult.Ok;
    }

    /// <summary>
    /// Checks a reported reel against what the server knows: the line is out, the
    /// player stayed put, and the reel came no sooner than the bite plus the round
    /// allows. Then the fish is landed.
    /// </summary>
    public static ReelResult Reel(FishingSession? session, bool success, double now, float x, float z,
        Inventory inventory, Equipment equipment, IRandom rng, out bool rodPoint)
    {
        rodPoint = false;
        if (session == null)
        {
            return ReelResult.NoSession;
        }
        if (!success)
        {
            return ReelResult.Escaped;
        }
        var dx = x - session.X;
        var dz = z - session.Z;
        if (dx * dx + dz * dz > MoveTolerance * MoveTolerance)
        {
            return ReelResult.Moved;
        }
        // Lets a reel count up to 0.6 seconds early; a 3 second bite with a 2 second minimum
        // accepts from 4.4 seconds.
        if (now - session.StartTime < session.BiteSeconds + MinReelSeconds(session.Rarity) - TimingSlack)
        {
            return ReelResult.TooFast;
        }
        return Land(session, x, z, inventory, equipment, rng, out rodPoint);
    }

    /// <summary>
    /// Hands over the fish and, for a live catch, may give the worn rod a point.
    /// <paramref name="rodPoint"/> tells whether it did.
    /// </summary>
    public static ReelResult Land(FishingSession session, float x, float z, Inventory inventory,
        Equipment equipment, IRandom rng, out bool rodPoint)
    {
        rodPoint = false;
        var dx = x - session.X;
        var dz = z - session.Z;
        // Repeated here because Land can be called without Reel.
        if (dx * dx + dz * dz > MoveTolerance * MoveTolerance)
        {
            return ReelResult.Moved;
        }
        var rod = RodMastery.WornRod(equipment);
        if (rod == null)
        {
            return ReelResult.NoRod;
        }
        if (session.Catch.Length == 0)
        {
            return ReelResult.Nothing;
        }
        // A non-zero return means not everything fit; the rod point is then not rolled.
        if (inventory.Add(session.Catch, 1) > 0)
        {
            return ReelResult.Full;
        }
        var charge = rod.Charge;
        // Only the live form of a fish can raise the rod.
        if (FishingData.FishOf(session.Catch).Item2 == FishState.Live && RodMastery.RollPoint(rod.Id, ref charge, rng))
        {
            equipment.SetCharge(ItemSlot.Weapon, charge);
            rodPoint = true;
        }
        return ReelResult.Caught;
    }

    /// <summary>The longest a round may take, from the cast, and still be believed.</summary>
    public static double MaxRoundSeconds(FishingSession session)
    {
        // Adds 2 and 5 seconds of slack around the round's maximum length.
        return session.BiteSeconds + 2
               + FishingDifficulty.ForRarity(session.Rarity).MaxSeconds + 5;
    }

    /// <summary>The client message key for a refused cast; empty for anything else.</summary>
    public static string Code(CastResult result)
    {
        return result switch
        {
            CastResult.NoRod => "fish_no_rod",
            CastResult.NoBait => "fish_no_bait",
            CastResult.Busy => "fish_busy",
            CastResult.NoWater => "fish_no_water",
            _ => "",
        };
    }
}
