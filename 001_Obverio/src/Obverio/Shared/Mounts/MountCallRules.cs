using System;
using System.Linq;

namespace Obverio.Shared.Mounts;

/// <summary>Ergebnis eines Rufs des Reittiers.</summary>
public enum MountCallResult
{
    /// <summary>Das Tier ist da.</summary>
    Ok,

    /// <summary>Das Tier bleibt aus.</summary>
    Missed,

    /// <summary>Nicht genug Goldstücke.</summary>
    NoGold,

    /// <summary>Kein Reittier freigeschaltet.</summary>
    NoMount
}

/// <summary>
/// Logik des Reittier-Rufs — jeder Ruf kostet 5 000 gs.
/// Goldstück-Abbuchung und Zufallswert kommen von aussen: so bleibt die ganze Logik
/// ohne Skillliste, Goldkonto und Hero-Satz testbar.
/// </summary>
public static class MountCallRules
{
    /// <summary>Kosten je Ruf.</summary>
    public const long GoldCost = 5_000L;

    /// <summary>Chance auf dem niedrigsten Rang.</summary>
    public const double MinChancePercent = 1d;

    /// <summary>Chance auf dem höchsten Rang.</summary>
    public const double MaxChancePercent = 100d;

    /// <summary>Wartezeit zwischen zwei Rufversuchen.</summary>
    public const float CooldownSeconds = 3f;

    /// <summary>Chancen-Ende der normalen Stufen.</summary>
    public const double NormalEndPercent = 20d;

    /// <summary>Chancen-Ende der Meister.</summary>
    public const double MasterEndPercent = 60d;

    /// <summary>
    /// Chance in Prozent je aktivem Rang, abschnittsweise linear: die normalen Stufen
    /// 1 % → 20 %, die Meister 20 % → 60 %, die Ränge darüber 60 % → 100 %.
    /// </summary>
    public static double ChancePercent(int rank, int maxRank)
    {
        // With one rank or fewer there is no curve, so every call succeeds.
        if (maxRank <= 1) return MaxChancePercent;
        rank = Math.Clamp(rank, 1, maxRank);
        var tiers = Professions.File.Tiers;
        // Tier sizes come from the profession data. At least one normal rank is assumed even if
        // the tier is missing.
        var normals = Math.Clamp(tiers.FirstOrDefault(t => t.Id == "normal")?.Count ?? 0, 1, maxRank);
        // The masters boundary is cumulative. For example, normal 10 and master 5 give masters =
        // 15.
        var masters = Math.Clamp(normals + (tiers.FirstOrDefault(t => t.Id == "master")?.Count ?? 0), normals, maxRank);
        // With normals 10, masters 15 and maxRank 20: rank 10 gives 20 %, rank 12 gives 20 +
        // 40·2/5 = 36 %, and rank 20 gives 100 %.
        if (rank <= normals)
            return Lerp(1, MinChancePercent, normals, NormalEndPercent, rank);
        if (rank <= masters)
            return Lerp(normals, NormalEndPercent, masters, MasterEndPercent, rank);
        return Lerp(masters, MasterEndPercent, maxRank, MaxChancePercent, rank);
    }

    /// <summary>Linear von (<paramref name="fromRank"/>, <paramref name="fromPercent"/>) nach (<paramref name="toRank"/>, <paramref name="toPercent"/>).</summary>
    private static double Lerp(int fromRank, double fromPercent, int toRank, double toPercent, int rank)
        => toRank <= fromRank ? toPercent : fromPercent + (toPercent - fromPercent) * (rank - fromRank) / (toRank - fromRank);

    /// <summary>Chance in Prozent je aktivem Rang — Ausbaustand <see cref="Professions.MaxRank"/>.</summary>
    public static double ChancePercent(int rank) => ChancePercent(rank, Professions.MaxRank);

    /// <summary>
    /// Ein Reittier-Rufversuch: kostet nur etwas, wenn es überhaupt ein Tier gibt und
    /// der Beutel die 5 000 gs deckt; danach <b>immer</b> die Chance aus
    /// <paramref name="rank"/>. <paramref name="hasMount"/> meldet,
    /// ob ein Reittier freigeschaltet ist — sonst gibt es nichts zu rufen.
    /// </summary>
    public static MountCallResult Call(Inventory inventory, int rank, int maxRank, bool hasMount, IRandom rng)
    {
        // No mount means no charge. The gold check comes before the roll so a failed payment never
        // rolls.
        if (!hasMount) return MountCallResult.NoMount;
        // Gold is spent even when the roll misses.
        if (!inventory.TrySpendGold(GoldCost)) return MountCallResult.NoGold;
        // Scales the roll to percent before comparing. A chance of 100 always succeeds when Next
        // stays below 1.
        return rng.Next() * 100d < ChancePercent(rank, maxRank) ? MountCallResult.Ok : MountCallResult.Missed;
    }

    /// <summary>Prozentzahl für die Anzeige — eine Stelle hinter dem Komma nur wo nötig.</summary>
    public static string ChanceLabel(int rank, int maxRank)
    {
        var chance = ChancePercent(rank, maxRank);
        // Values within 0.05 of a whole number print without a decimal: 36.0 shows as "36", 21.04
        // as "21", 23.3 as "23.3".
        return Math.Abs(chance - Math.Round(chance)) < 0.05 ? Math.Round(chance).ToString("0") : chance.ToString("0.0");
    }
}
