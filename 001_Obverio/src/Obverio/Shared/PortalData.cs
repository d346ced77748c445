namespace Obverio.Shared;

/// Builds the
/// client handoff for one kingdom/level: the relative tuning plus
/// `MapPortals.MarketFor`'s local green ring.  Built lazily per
/// (kingdom, level) - nothing is paid until a portal is touched - and
/// cached; switching the market portals clears the cache.  The same entries
/// drive the minimap, which is why those coordinates ride in `PortalDto`
/// rather than here.
public static class PortalData
{
    /// How close a hero has to stand to step on a portal (tile steps, so the
    /// circle is generous).  `MainServer` jams the step, so this is the line
    /// between "walked onto it" and "walked past it" - it must clear the 5
    /// tiles the tour puts between two steps.
    public const float UseRadius = 9f;

    /// Whether the plain market portals run for everyone even
    /// when no event is open.  Defaults on (the framework
    /// rule "mounts all attach to the identical structure"); `Program` wires
    /// this to the same toggle that shows the glowing ring, so the switch
    /// stays one knob and a switched-off ring is never walkable.  Flipping it
    /// clears the cache - the market anchor is part of what every handoff
    /// remembers.
    public static bool MarketPortals
    {
        // Reading is not locked; only writes and lookups through For share the cache lock.
        get => marketPortals;
        set
        {
            // The flag and the cache change under one lock, so For never caches a list built with
            // the old setting after the switch.
            lock (Cache)
            {
                marketPortals = value;
                Cache.Clear();
            }
        }
    }

    /// The portals each level carries, positions and all, read once from
    /// `portals.json`.
    static readonly List<PortalMapDto> Maps = DataFiles.Read<PortalsFile>("portals.json").Maps;

    /// <summary>
    /// Keyed by (kingdom, level). Entries stay until MarketPortals is set, since nothing else
    /// removes them.
    /// </summary>
    static readonly Dictionary<(KingdomId, int), IReadOnlyList<PortalDto>> Cache = [];

    // Seeded true for safety; `Program` overrides it from config on every
    // start, so the survival default lives in one place (Config.cs).
    static bool marketPortals = true;

    /// <summary>
    /// Builds on first request and keeps the result. The lock covers the build too, so two callers
    /// never build the same key twice.
    /// </summary>
    public static IReadOnlyList<PortalDto> For(KingdomId kingdom, int level)
    {
        lock (Cache)
        {
            if (!Cache.TryGetValue((kingdom, level), out var portals))
            {
                // Build runs inside the lock, so a slow Specs or Arrival call holds up every other
                // portal lookup.
                portals = Build(kingdom, level);
                Cache[(kingdom, level)] = portals;
            }

            return portals;
        }
    }

    /// The index of the nearest portal that brings the hero to `targetLevel`,
    /// or -1 when that level has no portal here - which, for the black start
    /// room, means the character runs it from the hotbar instead.
    public static int IndexTo(KingdomId kingdom, int level, int targetLevel)
    {
        var portals = For(kingdom, level);
        // Returns the first match in list order, so when two portals lead to the same level, the
        // one listed earlier wins.
        for (var index = 0; index < portals.Count; index++)
        {
            if (portals[index].TargetLevel == targetLevel)
            {
                return index;
            }
        }

        return -1;
    }

    /// The kingdom a character answers to after a handoff.
    /// Null keeps the current one.  Only a character whose own kingdom is
    /// not black and who heads for level 1 or 2 gets a new one: a named
    /// target kingdom other than its own and black, or else the room it
    /// walked in from.  `targetKingdom` is the -1 sentinel off the wire.
    public static KingdomId? VisitAfter(KingdomId own, KingdomId room, int level,
        int targetLevel, int targetKingdom)
    {
        // Black characters and targets other than level 1 or 2 never change kingdom. For example,
        // own Red with target 3 gives null.
        if (own == KingdomId.Black || (targetLevel is not (1 or 2)))
        {
            return null;
        }

        // Any negative value means no named kingdom, not only -1.
        if (targetKingdom >= 0)
        {
            var named = (KingdomId)targetKingdom;
            // Naming your own kingdom or black gives null, meaning stay put. It never falls
            // through to the room rule.
            return named != own && named != KingdomId.Black ? named : null;
        }

        // Home's own pocket rows keep the own answer even if a stale client
        // report names a special kingdom - sticky scope is for the specials.
        return MapLevels.IsSharedRoom(level) || room == own || room == KingdomId.Black
            ? null
            : room;
    }

    /// Which kingdom's catalog the portals list answers with: the shared
    /// level is one world, everything else the room you stand in -
    /// the room travels with the character as a sticky visit scope
    /// until its own world hands it back, so a graduated
    /// special keeps its rows on its own maps and slots.
    public static KingdomId ListKingdom(KingdomId own, KingdomId room, int level) =>
        MapLevels.IsSharedRoom(level) ? own : room;

    /// <summary>
    /// Levels 4 and up come entirely from MapPortals. Only levels below 4 read portals.json.
    /// </summary>
    internal static List<PortalSpec> Specs(KingdomId kingdom, int level)
    {
        if (level >= 4)
        {
            return MapPortals.Specs(kingdom, level);
        }

        // The first matching map wins, and rows with a blank kingdom never match. When no map
        // matches, the list starts empty.
        var map = Maps.FirstOrDefault(m =>
            m.Level == level && !string.IsNullOrEmpty(m.Kingdom) && KingdomNames.Matches(m.Kingdom, kingdom));
        var specs = new List<PortalSpec>();
        // A raw level-level JSON entry (the visual editor's save
        // shape) keeps every field the editor wrote, gates included: for the
        // black start the arrival is wherever that portal is (info-dialog
        // fallback, launcher row).
        foreach (var portal in map?.Portals ?? [])
        {
            specs.Add(new PortalSpec(portal.X, portal.Z, portal.TargetLevel,
                portal.TargetPortal, portal.StaffOnly, portal.ServerOnly));
        }

        // The market ring is added to level 1 only, after the file portals, so their indexes stay
        // the same as in the file.
        if (level == 1)
        {
            // The market opening's own green ring, a local
            // relative handoff pointed back at the level's one real arrival,
            // retired while the market portals are switched off.
            specs.AddRange(MapPortals.MarketFor(kingdom, !marketPortals));
        }

        return specs;
    }

    /// <summary>
    /// Materializes the list once, so the cached value is never re-run lazily.
    /// </summary>
    static IReadOnlyList<PortalDto> Build(KingdomId kingdom, int level) =>
        Specs(kingdom, level).Select(spec => ToDto(spec, kingdom)).ToList();

    /// The wire form.  The target is RELATIVE
    /// (targetLevel/targetKingdom); the absolute arrival is additionally
    /// computed here through MapPortals.Arrival.  StaffOnly/ServerOnly
    /// stay raw so the client can show its disabled state and gate its own
    /// walk.
    static PortalDto ToDto(PortalSpec spec, KingdomId kingdom)
    {
        var dto = new PortalDto
        {
            X = spec.X,
            Z = spec.Z,
            TargetLevel = spec.TargetLevel,
            TargetPortal = spec.TargetPortal,
            TargetKingdom = spec.TargetKingdom is { } target ? (int)target : -1,
            StaffOnly = spec.StaffOnly,
            ServerOnly = spec.ServerOnly,
        };
        // A target level of 0 or below leaves the arrival fields at their defaults, and Arrival is
        // not called.
        if (spec.TargetLevel > 0)
        {
            var (arrivalX, arrivalZ) = MapPortals.Arrival(kingdom, spec.TargetLevel, spec.TargetPortal);
            dto.ArrivalX = arrivalX;
            dto.ArrivalZ = arrivalZ;
        }

        return dto;
    }
}
