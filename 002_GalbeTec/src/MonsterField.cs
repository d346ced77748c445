using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>
/// Setzt Monster als reine Item-Liste: hunderte Einträge kosten nichts, die
/// sichtbaren Figuren entstehen nur nahe dem Helden und verschwinden wieder,
/// wenn er sich entfernt. Kämpfende Rudel werden nie für neue verdrängt.
/// </summary>
public partial class MonsterField : Node
{
    private sealed class Pack
    {
        public SpawnZone Zone;
        public Vector3 Ground;
        public int Number;
        public uint Seed;
        public List<Monster> Members;
    }

    private const float UpdateSeconds = 0.4F;
    /// <summary>Unter diesem Abstand zum Helden entsteht ein Rudel.</summary>
    private const float ActivateRadius = 70F;
    /// <summary>Über diesem Abstand versinkt es wieder.</summary>
    private const float DropRadius = 85F;
    /// <summary>So viel weiter weg als das gewünschte Rudel muss ein verdrängtes sein.</summary>
    private const float SwapMargin = 6f;
    /// <summary>Gegen Ruckler: maximal so viele Rudel pro 0,4 s neu.</summary>
    private const int PacksPerUpdate = 2;
    /// <summary>Billig-Gang: so viele Figuren gleichzeitig.</summary>
    private const int LowCap = 24;
    /// <summary>Höchstzahl lebender Figuren in den Feldern.</summary>
    private static int Cap => GraphicsSettings.Preset == QualityPreset.Low ? LowCap : 72;

    private readonly List<Pack> _packs = new();
    private readonly List<Pack> _active = new();
    private Terrain3D _terrain;
    private float _timer;
    private int _liveCount;
    private int _reports;

    /// <summary>Anzahl aller Rudel-Plätze (Prüf-Ausgabe).</summary>
    public int PackCount => _packs.Count;

    /// <summary>Gelände merken, auf dem die Figuren entstehen.</summary>
    public void Setup(Terrain3D terrain) => _terrain = terrain;

    /// <summary>Einen Rudel-Platz mit seinem Bau-Seed vormerken.</summary>
    public void Add(SpawnZone zone, Vector3 ground, int number, uint seed) =>
        _packs.Add(new Pack { Zone = zone, Ground = ground, Number = number, Seed = seed });

    public override void _Process(double delta)
    {
        _timer -= (float)delta;
        // The timer throttles the update to once every 0.4 s; with no hero, _timer stays at zero
        // or below and the check runs again next frame.
        if (_timer > 0 || Player.Current == null)
            return;
        _timer = UpdateSeconds;
        Vector3 hero = Player.Current.GlobalPosition;
        // Timing-Test: tatsächlicher Figuren-Abstand vom Helden.
        if (DebugEnv.Get("OBVERIO_TIMING") == "1" && ++_reports % 10 == 0)
        {
            float nearest = float.MaxValue;
            float farthest = 0;
            foreach (Monster live in Monster.All)
            {
                float d = live.GlobalPosition.DistanceTo(hero);
                nearest = Mathf.Min(nearest, d);
                farthest = Mathf.Max(farthest, d);
            }
            GD.Print($"[FPS] {Engine.GetFramesPerSecond()} Monster {Monster.All.Count} Abstand {nearest:0} bis {farthest:0} m, Held {hero.X:0}/{hero.Z:0}");
        }
        DropFar(hero);
        for (int i = 0; i < PacksPerUpdate; i++)
        {
            // The pick is recomputed on each pass, because Activate gives the pack members and
            // Nearest then skips it.
            Pack wanted = Nearest(hero);
            // Voll: nur weiter, wenn ein entfernteres Rudel Platz macht.
            if (wanted == null || (_liveCount >= Cap && !MakeRoom(hero, wanted)))
                break;
            Activate(wanted);
        }
    }

    /// <summary>Entfernt das fernste Rudel, das nicht kämpft und deutlich weiter weg
    /// ist als das gewünschte.</summary>
    private bool MakeRoom(Vector3 hero, Pack wanted)
    {
        float wantedDistance = wanted.Ground.DistanceTo(hero);
        Pack worst = null;
        // A pack has to be at least SwapMargin farther away than the wanted one; this keeps two
        // packs at similar distances from swapping back and forth.
        float worstDistance = wantedDistance + SwapMargin;
        foreach (Pack active in _active)
        {
            float nearest = float.MaxValue;
            bool fighting = false;
            foreach (Monster live in active.Members)
            {
                if (!GodotObject.IsInstanceValid(live))
                    continue;
                nearest = Mathf.Min(nearest, live.GlobalPosition.DistanceTo(hero));
                fighting |= live.InCombat;
            }
            // A fighting pack is never evicted; a pack with no valid members keeps float.MaxValue
            // as its distance and counts as the farthest.
            if (fighting || nearest <= worstDistance)
                continue;
            worst = active;
            worstDistance = nearest;
        }
        if (worst == null)
            return false;
        Remove(worst);
        return true;
    }

    private void Remove(Pack pack)
    {
        foreach (Monster live in pack.Members)
        {
            if (GodotObject.IsInstanceValid(live))
                live.QueueFree();
        }
        // Subtracts the full list count, including members already freed elsewhere, which matches
        // what Activate added.
        _liveCount -= pack.Members.Count;
        // A null Members marks the pack as dormant, so Nearest may pick it again.
        pack.Members = null;
        _active.Remove(pack);
    }

    private Pack Nearest(Vector3 hero)
    {
        Pack best = null;
        // Comparing squared XZ distances avoids a square root; only packs closer than
        // ActivateRadius qualify.
        float bestDistanceSq = ActivateRadius * ActivateRadius;
        foreach (Pack pack in _packs)
        {
            if (pack.Members != null)
                continue;
            float dx = pack.Ground.X - hero.X;
            float dz = pack.Ground.Z - hero.Z;
            float distanceSq = dx * dx + dz * dz;
            if (distanceSq >= bestDistanceSq)
                continue;
            best = pack;
            bestDistanceSq = distanceSq;
        }
        return best;
    }

    private void Activate(Pack pack)
    {
        // Gleicher Seed bei jedem Erscheinen: Rudelgröße, Positionen und Aussehen stimmen überein.
        RandomNumberGenerator rng = new() { Seed = pack.Seed };
        int groupSize = pack.Zone.GroupSize(rng.AsRandom());
        // Mehrere Mitglieder teilen sich eine Rudel-Nummer.
        int rpcId = groupSize > 1 ? MonsterSpawner.NextPackId() : 0;
        pack.Members = new List<Monster>(groupSize);
        for (int i = 0; i < groupSize; i++)
        {
            // The first member stands on the recorded ground point, and later ones use rng draws
            // that follow from the seed.
            Vector3 at = i == 0 ? pack.Ground : MonsterSpawner.SpotNear(_terrain, rng, pack.Ground);
            Monster monster = new() { Name = $"{pack.Zone.BaseName}{pack.Number}_{i + 1}", PackId = rpcId };
            GetParent().AddChild(monster);
            monster.Setup(_terrain, pack.Zone.MemberInfo(i), pack.Zone.WanderRadius, at, rng.Randi());
            pack.Members.Add(monster);
        }
        _active.Add(pack);
        _liveCount += groupSize;
    }

    private void DropFar(Vector3 hero)
    {
        // Loops backwards because Remove takes packs out of _active.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            Pack pack = _active[i];
            bool near = false;
            foreach (Monster live in pack.Members)
                near |= GodotObject.IsInstanceValid(live) && live.GlobalPosition.DistanceTo(hero) < DropRadius;
            if (!near)
                Remove(pack);
        }
    }
}
