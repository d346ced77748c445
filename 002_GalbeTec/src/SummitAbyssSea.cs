using Godot;

/// <summary>Das Meer in der Senke der Tiefen: Wasser auf der Teichhöhe (ohne den Bereich am Steg),
/// auf dem das GEISTERSCHIFF ruht, hinten ins Wasser gesenkt. Licht grün-blau vom Schiff.</summary>
public static class SummitAbyssSea
{
    private const string ShipPath = "res://assets/buildings/geisterschiff.glb";
    private const float Cell = 4f;
    /// <summary>Den Steg-Abschnitt im Meer aussparen.</summary>
    private const float Margin = 13f;

    /// <summary>Wie weit das Schiff unter die Wasserlinie gesenkt wird, in Metern.</summary>
    private const float ShipSink = 2.5f;

    /// <summary>Baut das Meer und das Schiff.</summary>
    public static void Create(Node3D root)
    {
        root.AddChild(BuildWater());
        AddShip(root);
    }

    /// <summary>Das Meer: ein 4-m-Gitter à la WaterBuilder, aber auf der Teichhöhe und ohne den
    /// Platz des Stegs selbst.</summary>
    private static MeshInstance3D BuildWater()
    {
        // Each cell adds two triangles of six vertices with upward normals, forming a flat sheet
        // at pond height.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        float y = SummitAbyssSite.PondWaterHeight;
        const float extent = 400f;
        // Covers -400 to 400 in 4 m steps, which makes 200 × 200 = 40,000 cells before the jetty
        // cells are cut out.
        for (float z = -extent; z < extent; z += Cell)
            for (float x = -extent; x < extent; x += Cell)
            {
                // der Zellenmittelpunkt entscheidet, was zum Steg gehört
                if (SummitAbyssSite.SeaDistance(x + 2f, z + 2f) < -Margin)
                    continue;
                // Both triangles wind a-b-c and a-c-d, so the two halves of a cell face the same
                // way.
                var a = new Vector3(x, y, z);
                var b = new Vector3(x + Cell, y, z);
                var c = new Vector3(x + Cell, y, z + Cell);
                var d = new Vector3(x, y, z + Cell);
                foreach (var v in new[] { a, b, c, a, c, d })
                {
                    tool.SetNormal(Vector3.Up);
                    tool.AddVertex(v);
                }
            }

        // Casts no shadow because a flat water sheet would only darken the ground beneath it.
        var sea = new MeshInstance3D { Name = "Sea", Mesh = tool.Commit() };
        sea.MaterialOverride = WaterBuilder.CreateMaterial();
        sea.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return sea;
    }

    /// <summary>Das Geisterschiff, ins Wasser gesenkt, mit grün-blauem Licht darüber.</summary>
    private static void AddShip(Node3D root)
    {
        var scene = GD.Load<PackedScene>(ShipPath);
        // A missing ship model only produces a warning, so the sea is still built without the
        // ship.
        if (scene is null)
        {
            GD.PushWarning("Geisterschiff nicht gefunden: " + ShipPath);
            return;
        }
        var ship = scene.Instantiate<Node3D>();
        ship.Name = "GhostShip";
        // verkleinert aufs Maß des Stegs
        ship.Scale = Vector3.One * 0.7f;
        ship.RotationDegrees = new Vector3(0f, 90f, 0f);
        // unter die Wasserlinie gesenkt
        ship.Position = new Vector3(4f, SummitAbyssSite.PondWaterHeight - ShipSink, -160f);
        root.AddChild(ship);

        // das Schiff wirft keine Schatten
        foreach (var node in ship.FindChildren("*", "MeshInstance3D", true, false))
            if (node is MeshInstance3D mesh)
                mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;

        // The light is added as a sibling of the ship, not its child, so it ignores the ship's 0.7
        // scale. It sits at the ship's X/Z, 22 m above the water.
        root.AddChild(new OmniLight3D
        {
            Name = "GhostShipLight",
            LightColor = new Color(0.6f, 1f, 0.85f),
            LightEnergy = 1.6f,
            OmniRange = 55f,
            ShadowEnabled = false,
            Position = new Vector3(4f, SummitAbyssSite.PondWaterHeight + 22f, -160f),
        });
    }
}
