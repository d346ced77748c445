/// <summary>Die Portale der Karten: die Marktplatz-Portale je Königreich, die Portale jeder Ebene und der
/// Ankunftsort beim Durchschreiten eines Portals.</summary>
public static class MapPortals
{
    /// <summary>Ankunft beim Portal: so viele Einheiten zur Kartenmitte hin.</summary>
    public const float ArrivalDistance = 8f;

    /// <summary>Die Marktplatz-Portale: Ziel-Ebene, Ort, nur für Blau, nur für das Personal, nur bei Online-Wahl.</summary>
    public static readonly MarketSpot[] Market = new[]
    {
        new MarketSpot(4, 0f, 0f, false, true),
        new MarketSpot(7, 14f, 6f, true, false),       // nur Blau
        new MarketSpot(8, -14f, 6f, true, false),      // nur Blau
        new MarketSpot(9, -14f, -14f, false, false),
        new MarketSpot(18, -22f, 0f, true, false),     // nur Blau
        new MarketSpot(15, 14f, -14f, false, false, true),  // nur Online-Wahl
        new MarketSpot(16, 22f, 0f, true, false),      // nur Blau
        new MarketSpot(17, -14f, 20f, true, false),    // nur Blau
        new MarketSpot(22, -22f, 14f, true, false),    // nur Blau
    };

    /// <summary>
    /// One marketplace portal: BlueOnly keeps it from every kingdom but Blue, StaffOnly passes
    /// through to the portal spec, and Online marks it for the online-only selection.
    /// </summary>
    public readonly record struct MarketSpot(int TargetLevel, float X, float Z, bool BlueOnly, bool StaffOnly, bool Online = false);

    /// <summary>
    /// Only the first entry with that target level counts; a level with no marketplace portal
    /// throws instead of returning a default.
    /// </summary>
    public static MarketSpot MarketSpotOf(int targetLevel)
    {
        foreach (var m in Market) if (m.TargetLevel == targetLevel) return m;
        throw new ArgumentException($"kein Marktplatz-Portal zur Ebene {targetLevel}");
    }

    /// <summary>Die Marktplatz-Portale für ein Königreich: die nur-blauen bekommt nur Blau; mit onlineOnly
    /// bleiben nur die Online-Marktplätze.</summary>
    public static List<PortalSpec> MarketFor(KingdomId kingdom, bool onlineOnly = false)
    {
        // Keeps the order of Market, so a portal's index in this list follows that table after
        // filtering.
        var portals = new List<PortalSpec>();
        foreach (var m in Market)
        {
            // BlueOnly is checked before onlineOnly, so a Blue-only online entry would still be
            // hidden from other kingdoms.
            if (m.BlueOnly && kingdom != KingdomId.Blue) continue;
            if (onlineOnly && !m.Online) continue;
            // Wüste und Eisland haben mehrere Einstiege: jedes Königreich kommt an seiner Ecke an.
            int corner = m.TargetLevel == DesertSite.Level ? DesertSite.CornerOf(kingdom)
                       : m.TargetLevel == IceLandSite.Level ? IceLandSite.CornerOf(kingdom) : 0;
            // Level 8 and 22 take the kingdom's own corner as entry portal; every other target
            // arrives at portal 0.
            portals.Add(new PortalSpec(m.X, m.Z, m.TargetLevel, corner, m.StaffOnly));
        }
        return portals;
    }

    public static List<PortalSpec> Specs(KingdomId kingdom, int level)
    {
        var portals = new List<PortalSpec>();
        // The index of each portal here is what other maps pass as entry: the first entry of a
        // tower at level 5 uses 1, so order matters.
        if (level == 4)
        {
            // Marktplatz: zurück in die Stadt + die Wege in die Außengebiete.
            portals.Add(new PortalSpec(0f, -88f, 1, -1, false));
            // These two are the tower entries that the tower maps return to as portals 1 and 2.
            portals.Add(new PortalSpec(24f, -84f, 5, 0, false));
            portals.Add(new PortalSpec(-24f, -84f, 6, 0, false));
            portals.Add(new PortalSpec(48f, -84f, 10, 0, false, true));
            portals.Add(new PortalSpec(-48f, -84f, 11, 0, false, true));
            portals.Add(new PortalSpec(72f, -66f, 12, 0, false, true));
            portals.Add(new PortalSpec(-72f, -66f, 13, 0, false, true));
            portals.Add(new PortalSpec(0f, -66f, 14, 0, false, true));
            return portals;
        }
        // Level 5 returns through marketplace portal 1 and every other tower through 2, matching
        // the order built for level 4.
        if (TowerSite.IsTower(level)) // Turm: zurück zum Marktplatz und weiter zur Ebene 9
        {
            var entry = level == 5 ? 1 : 2;
            portals.Add(new PortalSpec(0f, 42f, 4, entry, true));
            portals.Add(new PortalSpec(-28f, 28f, 9, entry, false));
            return portals;
        }
        if (level == 7)
        {
            portals.Add(new PortalSpec(-168f, 168f, 16, 4, false));
            return portals;
        }
        if (level == DesertSite.Level) // Wüste: ein Portal je Ecke und eines in die Höhle
        {
            for (var i = 0; i < DesertSite.Corners.Length; i++)
            {
                var owner = DesertSite.CornerKingdom(i);
                // A corner is closed when either its owner or the visiting kingdom is Black.
                var open = owner != KingdomId.Black && kingdom != KingdomId.Black;
                if (open)
                {
                    // Null means the corner belongs to the visitor; otherwise the portal records
                    // whose corner the visitor is using.
                    KingdomId? guestOf = owner != kingdom ? owner : null;
                    portals.Add(new PortalSpec(DesertSite.Corners[i].Item1, DesertSite.Corners[i].Item2, 2, 1, false, false, guestOf));
                }
                else
                    portals.Add(new PortalSpec(DesertSite.Corners[i].Item1, DesertSite.Corners[i].Item2, 0, 0, false));
            }
            portals.Add(new PortalSpec(DesertSite.CavePortal.Item1, DesertSite.CavePortal.Item2, 15, 0, false));
            return portals;
        }
        if (level == SummitAbyssSite.Level)
        {
            portals.Add(new PortalSpec(0f, 26f, 1, -1, false));
            portals.Add(new PortalSpec(SummitAbyssSite.SummitPortal.Item1, SummitAbyssSite.SummitPortal.Item2, 5, 1, false));
            portals.Add(new PortalSpec(SummitAbyssSite.BottomPortal.Item1, SummitAbyssSite.BottomPortal.Item2, 6, 1, false));
            return portals;
        }
        if (GuildArenaSite.Is(level)) // Arena: zurück zum Marktplatz
        {
            var (x, z) = GuildArenaSite.ReturnPortal(level);
            // Arena level 10 maps to marketplace portal 3, level 11 to 4 and so on, which is why
            // the arena portals start at index 3 there.
            portals.Add(new PortalSpec(x, z, 4, 3 + (level - 10), true));
            return portals;
        }
        if (SpiderDungeonSite.Is(level))
        {
            // Exactly two portals are read, so SpiderDungeonSite.Portals must hold at least two
            // spots for every such level.
            for (var i = 0; i < 2; i++)
            {
                var spot = SpiderDungeonSite.Portals(level)[i];
                var link = SpiderDungeonSite.LinkOf(level, i);
                portals.Add(new PortalSpec(spot.X, spot.Z, link.TargetLevel, link.TargetPortal, false));
            }
            return portals;
        }
        if (level == 15)
        {
            portals.Add(new PortalSpec(SpiderDenSite.Portals[0].X, SpiderDenSite.Portals[0].Z, 8, 4, false));
            portals.Add(new PortalSpec(SpiderDenSite.Portals[1].X, SpiderDenSite.Portals[1].Z, 20, 0, false));
            return portals;
        }
        if (AdventureMaps.Is(level))
        {
            foreach (var spot in AdventureMaps.Portals(level))
                portals.Add(new PortalSpec(spot.X, spot.Z, 1, -1, false));
            if (level == 16)
                portals.Add(new PortalSpec(TempleGateSite.Gate.Item1, TempleGateSite.Gate.Item2, 7, 0, false));
            return portals;
        }
        if (GuildLandSite.Is(level))
        {
            var (x, z) = GuildLandSite.Portal(kingdom);
            portals.Add(new PortalSpec(x, z, 1, -1, false));
        }
        return portals;
    }

    public static (float, float) Arrival(KingdomId kingdom, int level, int portal)
    {
        // Portal -1 at level 1 gives the town start; on any other level it falls back to portal 0.
        if (portal < 0) // negatives Portal: in der Stadt der Startplatz, sonst am ersten Portal
            return level == 1 ? MapLevels.TownStart : Arrival(kingdom, level, 0);
        var specs = PortalData.Specs(kingdom, level);
        // A map with no portals sends the player to the origin.
        if (specs.Count == 0) return (0f, 0f);          // keine Portale: Mitte
        // An out-of-range index is clamped to the last portal rather than failing.
        var p = specs[Math.Clamp(portal, 0, specs.Count - 1)];
        var len = MathF.Sqrt(p.X * p.X + p.Z * p.Z);    // vom Portal ein Stück zur Mitte hin
        if (len < 0.001f) return (p.X, p.Z);            // ein Portal im Zentrum: an der Stelle
        // Steps ArrivalDistance toward the origin: a portal at (0, -88) gives (0, -80).
        return (p.X - p.X / len * ArrivalDistance, p.Z - p.Z / len * ArrivalDistance);
    }
}
