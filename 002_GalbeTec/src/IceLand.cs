using Godot;
using GalbeTec;

/// <summary>
/// Builds the ice land on the placed terrain: its bridges into one shared solid body,
/// its decor, its camps, and the tint of its water.
/// </summary>
public static class IceLand
{
    public static void Create(Node3D parent, Terrain3D terrain)
    {
        Node3D root = new Node3D { Name = "IceLand" };
        parent.AddChild(root);
        StaticBody3D solids = AdventureKit.Solids(root, "IceSolids");

        // Bridges are built into the one shared solid body made just before.
        IceLandBridges.Build(root, solids);
        IceLandDecor.Build(root, terrain);
        BuildCamps(root, terrain);
        // The tint looks up the water under the given parent, not under the new root.
        TintWater(parent);
    }

    /// <summary>
    /// Places a campfire on the ground at each camp spot of the site; the first two
    /// carry a lamp.
    /// </summary>
    private static void BuildCamps(Node3D root, Terrain3D terrain)
    {
        int placed = 0;
        foreach (AdventureSpot spot in IceLandSite.SpawnSpots)
        {
            if (spot.Kind != "camp") continue;
            // Each fire's height is read from the terrain at its spot. The counter rises only on
            // camp spots, so the lamps go to the first two camps in the site's order, not the
            // first two spots.
            AdventureKit.AddCampfire(root, new Vector3(spot.X, AdventureKit.Ground(terrain, spot.X, spot.Z), spot.Z),
                placed++ < 2);
        }
    }

    /// <summary>
    /// Tints the water in this land's icy blue. Does nothing when there is no water node
    /// with a shader material.
    /// </summary>
    private static void TintWater(Node3D parent)
    {
        // Reaching through a missing node or a material of another kind yields no shader here, and
        // the tint is skipped.
        if (parent.GetNodeOrNull<MeshInstance3D>("Water")?.MaterialOverride is not ShaderMaterial shader) return;
        shader.SetShaderParameter("shallow_color", new Color(0.42f, 0.70f, 0.80f, 0.82f));
        shader.SetShaderParameter("deep_color", new Color(0.12f, 0.36f, 0.50f, 0.92f));
    }
}
