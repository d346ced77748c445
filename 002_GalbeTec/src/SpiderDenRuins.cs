/*
 * Lays ruin dressing over the spider den's chambers: a textured floor disc in every non-brood
 * chamber and a broken ring of wall slabs around each chamber, with occasional stumps. The slabs
 * and stumps are collected as transforms and batched through AdventureKit.AddMulti with the wall
 * material. Make builds materials with world triplanar mapping, so the texture tiles by world
 * position rather than by how each instance is scaled. SpiderDen.Create also takes WallMaterial
 * for its pillars.
 */
using Godot;
using System.Collections.Generic;
using GalbeTec;

/// <summary>
/// Ruinen-Belag des Spinnennests: Felsboden, gemeißelte Wandplatten und
/// Säulenstümpfe.
/// </summary>
public static class SpiderDenRuins
{
    private const string FloorImage = "res://assets/dungeon/belag_boden_ruine.jpg";
    private const string WallImage = "res://assets/dungeon/belag_wand_ruine.jpg";
    private const float TileMeters = 8.0f;
    private const float WallRange = 80f;

    /// <summary>
    /// Each call loads the texture and returns a new material.
    /// </summary>
    public static StandardMaterial3D WallMaterial() => Make(WallImage, 0.1f);

    private static StandardMaterial3D Make(string path, float glow)
    {
        Texture2D tex = GD.Load<Texture2D>(path);
        // With world triplanar UVs scaled by 1/TileMeters, the image repeats once every 8 metres.
        // The same texture drives the emission, weighted by glow.
        return new StandardMaterial3D
        {
            AlbedoTexture = tex,
            Uv1Triplanar = true,
            Uv1WorldTriplanar = true,
            Uv1Scale = Vector3.One / TileMeters,
            AlbedoColor = new Color(0.6f, 0.57f, 0.55f),
            EmissionEnabled = true,
            Emission = new Color(0.5f, 0.48f, 0.46f),
            EmissionTexture = tex,
            EmissionEnergyMultiplier = glow,
            Roughness = 1.0f,
        };
    }

    /// <summary>Legt den Boden der Hallen, die Wandplatten und die Stümpfe an.</summary>
    public static void Create(Node3D root)
    {
        StandardMaterial3D floor = Make(FloorImage, 0.1f);
        var rubble = new List<Transform3D>();          // Wandplatten
        var crack = new List<Transform3D>();           // dünne stehende Reststümpfe
        for (int i = 0; i < SpiderDenSite.Chambers.Length; i++)
        {
            SpiderDenSite.Chamber ch = SpiderDenSite.Chambers[i];
            // Brood chambers get no floor disc but still get the wall ring below. The disc has
            // radius R - 1 and sits 0.04 above the chamber height.
            if (ch.Kind != "brood")
                root.AddChild(new MeshInstance3D
                {
                    Name = $"RuinFloor{i}",
                    Mesh = new CylinderMesh { TopRadius = ch.R - 1f, BottomRadius = ch.R - 1f, Height = 0.06f, RadialSegments = 32, Rings = 1, CapBottom = false },
                    MaterialOverride = floor,
                    Position = new Vector3(ch.X, ch.H + 0.04f, ch.Z),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            // Gemeißelte Wände: flache Platten im Kreis; nicht jeder Abschnitt steht noch.
            float step = 3.6f / ch.R;
            // The angular step 3.6 / R keeps slab spacing near 3.6 metres along the rim; for
            // example, R = 10 gives 0.36 rad and about 17 positions. The hashed start shifts the
            // ring by up to one step.
            float start = AdventureKit.Hash01(i * 13) * step;
            for (float arc = start; arc < Mathf.Tau; arc += step)
            {
                float radius = ch.R - 0.5f;
                float wx = ch.X + Mathf.Cos(arc) * radius, wz = ch.Z + Mathf.Sin(arc) * radius;
                if (SpiderDenSite.IsWalkable(ch.X + Mathf.Cos(arc) * (ch.R + 1.5f), ch.Z + Mathf.Sin(arc) * (ch.R + 1.5f))
                    || SpiderDenSite.IsWalkable(wx, wz)) continue;       // ein Tunnel geht hier hindurch
                // The roll hashes the chamber and the arc in tenths of a radian. Below 0.35 the
                // slot stays empty, so kept slabs range from 2.32 to 4.4 tall.
                float roll = AdventureKit.Hash01(i * 31 + (int)(arc * 10));
                if (roll < 0.35f) continue;
                float wallHeight = 1.2f + roll * 3.2f;
                // A yaw of pi/2 - arc turns the box's long X axis tangent to the circle. The box
                // is 3.2 wide and 0.7 thick, and centring it at half height stands it on the
                // floor.
                rubble.Add(new Transform3D(new Basis(Vector3.Up, -arc + Mathf.Pi / 2f)
                    * Basis.FromScale(new Vector3(3.2f, wallHeight, 0.7f)),
                    new Vector3(wx, ch.H + wallHeight * 0.5f, wz)));
                // Rolls above 0.8 add a stump 1.4 inside the slab with height 0.8 + (roll - 0.8) *
                // 8; for example, roll 0.9 gives 1.6.
                if (roll > 0.8f)
                {
                    float h = 0.8f + (roll - 0.8f) * 8f;
                    crack.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(0.55f, h, 0.55f)),
                        new Vector3(ch.X + Mathf.Cos(arc) * (radius - 1.4f), ch.H + h * 0.5f,
                            ch.Z + Mathf.Sin(arc) * (radius - 1.4f))));
                }
            }
        }
        StandardMaterial3D wall = WallMaterial();
        AdventureKit.AddMulti(root, "RuinWalls", new BoxMesh { Size = Vector3.One }, wall,
            rubble, WallRange);
        AdventureKit.AddMulti(root, "RuinStumps", new CylinderMesh
        {
            TopRadius = 1, BottomRadius = 1.1f, Height = 1, RadialSegments = 10, Rings = 1,
        }, wall, crack, WallRange);
    }
}
