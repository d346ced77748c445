using System.Collections.Generic;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Слой жильных месторождений: держит узлы жил в согласии с набором MiningField
/// (общим с сервером). Офлайн поле строится и тикает здесь; онлайн жилы приходят
/// снимком сервера через SyncOnline.
/// </summary>
public partial class OreVeinLayer : Node3D
{
    public static OreVeinLayer Current { get; private set; }

    private readonly Dictionary<int, OreVein> _veins = new();

    public MiningField Field { get; private set; } // null онлайн: живёт на сервере.
    private readonly List<(float X, float Z)> _anchors = new();
    private Terrain3D _terrain;

    public IReadOnlyDictionary<int, OreVein> Veins => _veins;

    public static OreVeinLayer Create(Node parent, Terrain3D terrain)
    {
        // A map level that allows no veins gets no layer, so callers must handle null.
        if (Mining.MaxVeins(GameSession.MapLevel) <= 0) return null;
        OreVeinLayer layer = new()
        {
            Name = "OreVeins",
            _terrain = terrain
        };
        parent.AddChild(layer);
        // Онлайн поле не строит и не тикает: жилы приходят снимком сервера (SyncOnline).
        if (!Online.Active)
            layer.Field = new MiningField(GameSession.MapLevel, GameBootstrap.Random, layer.CanPlace);
        return layer;
    }

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        // Clear only if still ours, so a newer layer that entered the tree first is not unset.
        if (Current == this) Current = null;
    }

    /// <summary>Жила встаёт только на проходимой земле: по сетке ходьбы, а без сетки —
    /// не ниже ступени рельефа; не в безопасной зоне и не в городе.</summary>
    private bool CanPlace(float x, float z)
    {
        WalkGrid grid = WalkPrediction.Grid;
        if (grid != null)
        {
            // With a walk grid, the point must be inside it, walkable by monsters and standable;
            // the height check below applies only when no grid exists.
            if (!grid.Contains(x, z) || !grid.CanMonsterWalk(x, z) || !grid.CanStand(x, z)) return false;
        }
        else if (_terrain != null &&
                 TerrainBuilder.HeightAt(_terrain, new Vector3(x, 0f, z)) < 1.1f)
            return false;
        return !SafeZone.Contains(new Vector3(x, 0f, z)) &&
               !MapShape.InTown(x, z, 0f);
    }

    /// <summary>Офлайн: тикает общий MiningField вокруг живого игрока и сводит
    /// узлы жил с его набором.</summary>
    public override void _Process(double delta)
    {
        if (Field == null || Online.Active) return;
        _anchors.Clear();
        Player player = Player.Current;
        // With no living player the anchor list stays empty and the field still ticks with no
        // anchors.
        if (player != null && GodotObject.IsInstanceValid(player) && !player.IsDead)
            _anchors.Add((player.GlobalPosition.X, player.GlobalPosition.Z));

        Field.Tick((float)delta, _anchors);

        Sync(Field.Veins.Select(v => (v.Id, v.Kind, v.X, v.Z)));
    }

    /// <summary>Онлайн: тот же набор жил по снимку сервера — id, вид, место.</summary>
    public void SyncOnline(IEnumerable<VeinState> states)
        => Sync(states.Select(s => (s.Id, s.Kind, s.X, s.Z)));

    private void Sync(IEnumerable<(int Id, string Kind, float X, float Z)> wanted)
    {
        HashSet<int> seen = new();
        foreach ((int id, string kind, float x, float z) in wanted)
        {
            seen.Add(id);
            // An entry whose node was freed elsewhere is not skipped, so the vein is created again
            // under the same id.
            if (_veins.TryGetValue(id, out OreVein vein) && GodotObject.IsInstanceValid(vein)) continue;
            VeinDto def = Mining.Vein(kind);
            // An unknown kind leaves the id in seen but creates no node, so it is retried on every
            // sync.
            if (def == null) continue;
            Vector3 pos = new(x, TerrainBuilder.HeightAt(_terrain, new Vector3(x, 0f, z)), z);
            _veins[id] = OreVein.Create(this, pos, def, id);
        }

        // жилы, которых больше нет в наборе, — узел роняем
        foreach (int id in _veins.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            if (GodotObject.IsInstanceValid(_veins[id])) _veins[id].QueueFree();
            _veins.Remove(id);
        }
    }
}
