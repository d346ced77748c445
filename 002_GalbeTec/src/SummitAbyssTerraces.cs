using Godot;
using GalbeTec;

/// <summary>Die steinige Natur der Terrassen, prozedural + deterministisch gesät: LowPoly-Bäume in den
/// Bergen, Steine an den Hängen und den Graben entlang — nie auf der schmalen Spur am inneren Rand.
/// Im Abgrund kein Baum, nur Steine in kaltem Stein-Ton.</summary>
public static class SummitAbyssTerraces
{
    /// <summary>Modell, Anzahl im Berg, Anzahl im Abgrund, Maßstabsbereich.</summary>
    private static readonly Spec[] Specs =
    {
        new("Tree01", 5, 0, 0.45f, 0.75f),
        new("Rock01", 2, 4, 0.18f, 0.42f),
        new("Rock02", 2, 3, 0.14f, 0.30f),
        new("Pebbles01", 4, 5, 0.40f, 0.90f),
    };

    private static readonly Color AbyssRockTint = new Color(0.42f, 0.36f, 0.34f);
    private const int Seed = 90909;

    /// <summary>Die Spur am inneren Rand bleibt frei.</summary>
    private const float LaneClear = 7f;
    private const float EdgeKeep = 2.5f;
    /// <summary>Best-Effort-Platzierung bohrt nicht endlos (und blockiert nie den Ladevorgang).</summary>
    private const float MaxAttempts = 30f;
    /// <summary>Bogenweite vor/zurück um die Terrassenmitte, in der gesät wird.</summary>
    private const float AlongReach = 24f;
    /// <summary>Sichtweite der gesäten Modelle.</summary>
    private const float FarRange = 170f;
    /// <summary>Wie weit die Prop-Wurzel unter der Geländehöhe steckt.</summary>
    private const float Sink = 0.15f;

    /// <summary>Bäume & Steine an den zwei Rampen: die Terrasse im Berg, der Graben im Abgrund.</summary>
    public static void Create(Node3D root, Terrain3D terrain)
    {
        // A fixed seed and a fixed loop order give the same layout on every load. Reordering Specs
        // or the loops changes every position.
        var rng = new RandomNumberGenerator { Seed = Seed };
        foreach (var spec in Specs)
        {
            // Mountain runs before abyss, and both draw from the same generator.
            foreach (var mountain in new[] { true, false })
            {
                var transforms = new System.Collections.Generic.List<Transform3D>();
                int count = mountain ? spec.MountainCount : spec.AbyssCount;
                // Best-Effort-Platzierung: was nicht passt, bleibt weg — das darf den Ladevorgang
                // nie aufhalten.
                for (int i = 0; i < 5; i++)
                    Place(terrain, rng, spec, mountain, i, count, transforms);
                // A null tint leaves mountain models in their own colour, while abyss models get
                // the cold stone tint.
                StylizedScatter.PlaceModels(root, spec.Model, transforms, FarRange,
                    mountain ? (Color?)null : AbyssRockTint);
            }
        }
    }

    /// <summary>
    /// Draws up to count props near terrace index. It tries at most count × 30 times, so some props
    /// may be missing.
    /// </summary>
    private static void Place(Terrain3D terrain, RandomNumberGenerator rng, Spec spec,
                              bool mountain, int index, int count, System.Collections.Generic.List<Transform3D> output)
    {
        var site = mountain ? SummitAbyssSite.Mountain : SummitAbyssSite.Abyss;
        // Samples within ±24 m of arc length around the middle of the terrace.
        float platformLength = SummitAbyssSite.TerraceMiddleLength(index);
        const float cap = 0.12f;
        // Position entlang des Bandes (Bogenlänge), daraus der Winkel auf der Rampe.
        for (int found = 0, steps = 0; steps < count * (int)MaxAttempts && found < count; steps++)
        {
            float length = platformLength + rng.RandfRange(-AlongReach, AlongReach);
            float angle = site.ThetaAtLength(length);
            float usable = SummitAbyssSite.HalfWidth(site, angle) - EdgeKeep;
            // Skips the sample where the band is too narrow to keep both the 7 m lane and the 2.5
            // m edge clear.
            if (usable <= LaneClear)
                continue;
            var (px, pz) = site.PointAt(angle);
            float globalAngle = site.StartAngle + angle;
            // The sideways offset is 7 m or more from the centre line, on either side chosen at
            // random.
            float across = rng.RandfRange(LaneClear, usable) * (rng.Randf() < 0.5f ? -1f : 1f);
            float x = px + Mathf.Cos(globalAngle) * across;
            float z = pz + Mathf.Sin(globalAngle) * across;
            // Rejects slopes steeper than 0.12. Trees keep 5 m from same-kind props, other models
            // 2.5 m.
            if (SummitAbyssSite.Slope(x, z) > cap || TooClose(output, x, z, spec.Model == "Tree01" ? 5f : EdgeKeep))
                continue;
            float s = rng.RandfRange(spec.MinScale, spec.MaxScale);
            // Sinks the root in proportion to scale. A scale of 0.5 puts it 0.075 m below the
            // ground.
            var at = new Vector3(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z)) - Sink * s, z);
            // Pebbles are stretched 1.3 times vertically.
            output.Add(new Transform3D(new Basis(Vector3.Up, rng.RandfRange(0f, Mathf.Tau))
                .Scaled(new Vector3(s, s * (spec.Model == "Pebbles01" ? 1.3f : 1f), s)), at));
            found++;
        }
    }

    /// <summary>
    /// Compares squared distances in the XZ plane, which avoids a square root.
    /// </summary>
    private static bool TooClose(System.Collections.Generic.List<Transform3D> placed, float x, float z, float distance)
    {
        foreach (var t in placed)
            if (new Vector2(t.Origin.X - x, t.Origin.Z - z).LengthSquared() < distance * distance)
                return true;
        return false;
    }

    private sealed record Spec(string Model, int MountainCount, int AbyssCount, float MinScale, float MaxScale);
}
