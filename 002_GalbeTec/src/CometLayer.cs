using System.Collections.Generic;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Comets on the map. Offline this client places the kingdom's comets
/// itself, or sample comets for dev testing. Online each client mirrors the
/// comets in the host's capsule.
/// </summary>
public partial class CometLayer : Node3D
{
    /// <summary>
    /// Set on entering the tree and cleared on exit only if still this layer, so a layer leaving
    /// late cannot null out a newer one.
    /// </summary>
    public static CometLayer Current { get; private set; }

    /// <summary>This client's roster and timeline. Null online, where
    /// everything arrives over the wire.</summary>
    public CometField Field { get; private set; }

    /// <summary>
    /// Keyed by comet id. Entries can outlive their node, so every read checks IsInstanceValid
    /// first.
    /// </summary>
    readonly Dictionary<int, Comet> _nodes = new();

    public IReadOnlyDictionary<int, Comet> Nodes => _nodes;
    public Terrain3D Terrain => _terrain;
    Terrain3D _terrain;
    /// <summary>Dev mode: spawn sample comets near the hero.</summary>
    bool _demo;
    bool _demoBuilt;
    float _autoTimer;

    /// <summary>The node for a comet id, or null when it is unknown or has
    /// been freed.</summary>
    public Comet Find(int id)
        => _nodes.TryGetValue(id, out var c) && GodotObject.IsInstanceValid(c) ? c : null;

    /// <summary>The live comet whose edge is closest to <paramref name="from"/>
    /// (height ignored), or null when none is within reach.</summary>
    public Comet Nearest(Vector3 from, float reach)
    {
        Comet best = null;
        // Starting at reach means a comet only wins when its edge distance is under reach, so null
        // comes back when nothing is close enough.
        var bestDist = reach;
        foreach (var c in _nodes.Values)
        {
            if (!GodotObject.IsInstanceValid(c) || c.Dying) continue;
            var delta = c.GlobalPosition - from;
            delta.Y = 0;
            // Distance is to the edge, not the centre: a comet 5 away with HitRadius 2 counts as
            // 3, and a hero standing inside gets a negative value.
            var dist = delta.Length() - c.HitRadius;
            if (dist < bestDist) { bestDist = dist; best = c; }
        }
        return best;
    }

    /// <summary>Create the layer, or null when neither side has anything to
    /// show. Online the host's capsule is the whole cast; offline the
    /// kingdom's comets are placed here on the walk prediction grid.</summary>
    public static CometLayer Create(Node parent, Terrain3D terrain, KingdomId kingdom)
    {
        var level = GameSession.MapLevel;
        var demo = DebugEnv.Get("OBVERIO_COMETS");
        // Returns null only when the map has no comets for this kingdom and OBVERIO_COMETS is unset.
        // An online client with neither gets no layer at all.
        if (!CometData.HasAny(level, kingdom) && demo.Length == 0) return null;
        var layer = new CometLayer
        {
            Name = "Comets",
            _terrain = terrain,
            _demo = demo.Length > 0 && !Online.Active,
        };
        parent.AddChild(layer);
        // Online and demo layers start without a Field. Demo builds one later in BuildDemo, once a
        // hero exists.
        if (!Online.Active && !layer._demo)
            layer.Field = new CometField(
                CometPlacement.PlanFor(WalkPrediction.Grid, kingdom, level),
                GameBootstrap.Random);
        return layer;
    }

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        if (Current == this) Current = null;
    }

    public override void _Process(double delta)
    {
        // Demo mode: wait for the hero, then build the sample comets around them.
        if (_demo && !_demoBuilt)
        {
            var hero = Player.Current;
            if (hero != null && GodotObject.IsInstanceValid(hero))
            {
                _demoBuilt = true;
                BuildDemo(hero);
            }
        }
        // Online the host sends comets; offline the timeline spawns its own.
        if (Field == null || Online.Active) return;
        CometCallActions.DebugTick((float)delta);
        // OBVERIO_COMETS=auto: the hero hits every comet each half second, so
        // the death path can be watched without clicking targets.
        if (_demoBuilt && DebugEnv.Get("OBVERIO_COMETS") == "auto")
        {
            var hero = Player.Current;
            if (hero != null && GodotObject.IsInstanceValid(hero))
            {
                _autoTimer += (float)delta;
                if (_autoTimer >= 0.5f)
                {
                    _autoTimer = 0;
                    // Copied to a list because a hit can change the comet set while the loop is
                    // running.
                    foreach (var c in _nodes.Values.ToList())
                        if (GodotObject.IsInstanceValid(c) && !c.Dying)
                            hero.HitComet(c, 40f, false);
                }
            }
        }
        Field.Tick((float)delta, PlayerNear);
        // Offline goes through the same Sync path as online, so nodes follow the local roster the
        // same way they follow the host's.
        Sync(Field.All.Where(c => c.Alive)
            .Select(c => (c.Id, c.Info, c.X, c.Z, c.Hp, age: (float?)c.Age)));
    }

    /// <summary>Living hero within <paramref name="range"/> of a point,
    /// measured on the ground plane.</summary>
    static bool PlayerNear(float x, float z, float range)
    {
        var hero = Player.Current;
        if (hero == null || !GodotObject.IsInstanceValid(hero) || hero.IsDead)
            return false;
        return new Vector2(hero.GlobalPosition.X - x,
            hero.GlobalPosition.Z - z).Length() < range;
    }

    /// <summary>Sample comets in an arc ahead of the hero: up to three kinds
    /// from this map and kingdom. OBVERIO_COMETS=all places every released
    /// kind instead.</summary>
    void BuildDemo(Player hero)
    {
        var mode = DebugEnv.Get("OBVERIO_COMETS");
        var all = mode == "all";
        const int PerKind = 1;
        List<CometInfo> kinds = all
            ? CometData.All.Where(c => c.Dto.Released).ToList()
            : CometData.RowsFor(GameSession.MapLevel, GameSession.Kingdom)
                .Select(r => r.Info).Distinct().Take(3).ToList();
        // When this map and kingdom have no comet rows, the first three known kinds are used so
        // demo mode still shows something.
        if (kinds.Count == 0) kinds = CometData.All.Take(3).ToList();
        var slotsPerComet = new List<CometSlots>();
        for (var k = 0; k < kinds.Count; k++)
        {
            // Spreads the kinds evenly around straight ahead. With three kinds at 0.8 the angles
            // are -0.8, 0 and 0.8 rad, each 11 units from the hero on the -Z side.
            var spread = (k - (kinds.Count - 1) * 0.5f) * (all ? 0.45f : 0.8f);
            var entry = new CometSlots { Info = kinds[k], Count = PerKind };
            entry.Slots.Add((hero.GlobalPosition.X + Mathf.Sin(spread) * 11f,
                hero.GlobalPosition.Z - Mathf.Cos(spread) * 11f));
            slotsPerComet.Add(entry);
        }
        Field = new CometField(slotsPerComet, GameBootstrap.Random);
        GD.Print("[COMETS] " + string.Join(", ", kinds.Select(k => k.Id)));
    }

    /// <summary>Online: reconcile with the host's capsule. Comets the capsule
    /// no longer carries are removed.</summary>
    public void SyncOnline(IEnumerable<CometState> states)
        => Sync(states.Where(s => CometData.Get(s.Kind) != null)
            .Select(s => (s.Id, CometData.Get(s.Kind), s.X, s.Z, s.Hp, (float?)s.Age)));

    /// <summary>Bring the mirror nodes to the given set: spawn new ones, queue
    /// departed ones.</summary>
    void Sync(IEnumerable<(int Id, CometInfo Info, float X, float Z, int Hp,
        float? Age)> wanted)
    {
        var seen = new HashSet<int>();
        foreach (var (id, info, x, z, hp, age) in wanted)
        {
            seen.Add(id);
            if (_nodes.TryGetValue(id, out var node)
                && GodotObject.IsInstanceValid(node) && !node.Dying)
            {
                // An existing live node only gets its hp updated. Position and age are used only
                // when a node is created.
                node.SetHp(hp);
            }
            else
            {
                // A missing, freed or dying node is replaced with a new one under the same id, so
                // an id that comes back after its death plays starts fresh.
                _nodes[id] = Comet.Create(this, _terrain, info, id, x, z,
                    hp, age);
            }
        }
        foreach (var id in _nodes.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            // Dying nodes are skipped here, so their death can finish. The entry is still dropped
            // from the map.
            if (GodotObject.IsInstanceValid(_nodes[id]) && !_nodes[id].Dying)
                _nodes[id].QueueFree();
            _nodes.Remove(id);
        }
    }
}
