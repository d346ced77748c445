/*
 * Builds an island game level on the shared terrain engine and the portal that leads to it.
 * GmIsland registers extra terrain textures, paints five round texture patches with noisy edges,
 * fills a map layout with a safe zone, NPCs, monster spawners and catalog props, and places a grid
 * of building models, giving some of them a swirl animation. GmPortal is an Npc that is added to a
 * parent, snapped to the terrain height, and then given a scaled model, a collision box fitted to
 * that model, a swirl and a name label. Interacting with it sends the player to GmIsland.Level,
 * through the host when online.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// An island level reusing the terrain engine: a sandy island with five
/// textured terrain patches, plus buildings.
/// </summary>
public static class GmIsland
{
    public const int Level = 4;

    // Ids in the terrain texture list that this island shares.
    private const int GrassId = 0, SandId = 3, SnowId = 4, MudId = 5, GravelId = 6, AshId = 7;

    /// <summary>
    /// Center is a point on the ground plane, so its Y holds the world Z; Radius is in metres and
    /// TextureId indexes the terrain texture list.
    /// </summary>
    private sealed record Patch(Vector2 Center, float Radius, int TextureId);

    // Horizontal textures from stylized PBR sets.
    public static void AddTextures(Terrain3DAssets assets)
    {
        assets.SetTextureAsset(SandId, Texture("Sand", "sand", 0.66f));
        assets.SetTextureAsset(SnowId, Texture("Snow", "snow", 0.58f));
        assets.SetTextureAsset(MudId, Texture("Mud", "mud", 0.9f));
        assets.SetTextureAsset(GravelId, Texture("Gravel", "gravel", 0.72f));
        assets.SetTextureAsset(AshId, Texture("Ash", "ash", 1.0f));
    }

    /// <summary>
    /// The file stem builds both paths, so "sand" loads stylized_sand_alb_ht.png and
    /// stylized_sand_nrm_rgh.png; brightness becomes an equal grey tint on all three channels.
    /// </summary>
    private static Terrain3DTextureAsset Texture(string name, string file, float brightness) =>
        TerrainBuilder.CreateTexture(name,
            "res://assets/terrain/stylized_" + file + "_alb_ht.png",
            "res://assets/terrain/stylized_" + file + "_nrm_rgh.png",
            new Color(brightness, brightness, brightness), 0.1f);

    // Paints patches that hold one texture each, with a noisy edge that blends
    // out into the surrounding ground and leaves the paths untouched.
    public static void PaintZones(Terrain3D terrain)
    {
        var data = terrain.Data;
        foreach (var patch in Patches)
        {
            // The noise can pull the distance down by up to 4 m, so a cell up to Radius + 12 m
            // away can still pass the Radius + 8 test; for radius 34 this scans a 93 by 93 cell
            // square.
            var reach = Mathf.CeilToInt(patch.Radius + 12.0f);
            for (var dz = -reach; dz <= reach; dz++)
                for (var dx = -reach; dx <= reach; dx++)
                {
                    // Cells sit on whole-metre coordinates around the rounded centre, while the
                    // distance is still measured from the exact centre.
                    var x = Mathf.RoundToInt(patch.Center.X) + dx;
                    var z = Mathf.RoundToInt(patch.Center.Y) + dz;
                    var distance = new Vector2(x - patch.Center.X, z - patch.Center.Y).Length();
                    // The noise shifts each cell's distance by up to about 4 m either way, so the
                    // patch outline is irregular instead of a clean circle.
                    distance += EdgeNoise.GetNoise2D(x, z) * 4f;
                    // Path distance is taken at the cell centre, hence the half-metre offset;
                    // cells within 4 m of a path keep their existing texture.
                    if (distance > patch.Radius + 8.0f || TerrainBuilder.PathEdgeDistance(x + 0.5f, z + 0.5f) < 4.0f)
                        continue;
                    var position = new Vector3(x, 0, z);
                    // Every cell that passes is overwritten, so where patches overlap the one
                    // later in Patches wins.
                    data.SetControlAuto(position, false);
                    data.SetControlBaseId(position, patch.TextureId);
                    data.SetControlOverlayId(position, 0);
                    // Blend runs from 0 inside Radius - 4 to 1 beyond Radius + 8, fading from the
                    // patch texture to overlay id 0; for radius 34 and distance 36, the input is
                    // (36 - 30) / 12 = 0.5, which smoothstep maps to 0.5.
                    data.SetControlBlend(position, Mathf.SmoothStep(
                        patch.Radius - 4.0f, patch.Radius + 8.0f, distance));
                }
        }
    }

    /// <summary>The island's map layout: a safe zone at the arrival point, NPCs, monster spawners and catalog props.</summary>
    public static MapLayoutData CreateLayout()
    {
        // The safe zone is centred on the arrival point of portal 0 for this kingdom and level.
        var arrival = MapShape.ArrivalPosition(GameSession.Kingdom, Level, 0);
        var layout = new MapLayoutData
        {
            SafeZone = new SafeZoneData { X = arrival.X, Z = arrival.Z, Radius = 14.0f },
            RingZones = false,
        };
        var index = 0;
        // NPCs stand in enum order on one line at z = -62, 10 m apart from x = -20, so the third
        // kind stands at x = 0.
        foreach (NpcKind kind in Enum.GetValues(typeof(NpcKind)))
        {
            layout.Objects.Add(new MapObject
            {
                Type = "npc", Id = kind.ToString(), X = -20.0f + index * 10.0f, Z = -62.0f, Yaw = 0.0f,
            });
            ++index;
        }

        // The island's own creatures: every released monster gets a grid
        // position of its own, as long as positions remain.
        var spots = MonsterGridSpots().GetEnumerator();
        // The grid enumerator is shared across the loop; once it runs out, the remaining released
        // monsters get no spawner.
        foreach (var monster in MonsterData.All.Where(m => m.Released))
        {
            if (!spots.MoveNext()) break;
            layout.Objects.Add(new MapObject
            {
                Type = "spawner", Id = monster.Id,
                X = spots.Current.X, Z = spots.Current.Y,
                Count = 1, Radius = 1.0f, Wander = 2.0f,
            });
        }

        // The remaining catalog entries as free-standing props in rows.
        var entries = new List<CatalogEntry>();
        // Figures, monsters and task NPCs are placed elsewhere.
        foreach (var category in MapCatalog.Categories())
            if (category != "Figuren" && category != "Monster" && category != "Aufgaben")
                entries.AddRange(MapCatalog.Entries(category));
        // Rows hold 11 props 5 m apart; entry 12 lands in column 1 of row 1, at x = -20, z = 19.
        // Only rocks are solid.
        for (var i = 0; i < entries.Count; ++i)
            layout.Objects.Add(new MapObject
            {
                Type = entries[i].Type, Id = entries[i].Id,
                X = -25.0f + (i % 11) * 5.0f, Z = 14.0f + (i / 11) * 5.0f,
                Solid = entries[i].Type == "rock",
            });
        return layout;
    }

    // Grid positions 9 m apart, inside a radius of 98 m and clear of the
    // 11 m around the spot at (8, 78).
    private static IEnumerable<Vector2> MonsterGridSpots()
    {
        // This scans 11 rows (z 50 to 140) by 23 columns (x -100 to 98). The 98 m radius cuts the
        // corners, so (-100, 50) is dropped.
        for (var z = 50.0f; z <= 140.0f; z += 9.0f)
            for (var x = -100.0f; x <= 100.0f; x += 9.0f)
            {
                var spot = new Vector2(x, z);
                if (spot.Length() <= 98.0f && (spot - new Vector2(8.0f, 78.0f)).Length() > 11.0f)
                    yield return spot;
            }
    }

    /// <summary>
    /// Array order decides which patch wins where two of them overlap.
    /// </summary>
    private static readonly Patch[] Patches =
    {
        // One patch per quarter of the island.
        new(new Vector2(75, -45), 34.0f, SandId),
        new(new Vector2(-75, -45), 34.0f, SnowId),
        new(new Vector2(-70, 62), 30.0f, MudId),
        new(new Vector2(70, 62), 28.0f, GravelId),
        new(new Vector2(105, 10), 18.0f, AshId),
    };

    // The buildings and portals of the kingdom maps.
    private static readonly (string Model, float Height)[] Buildings =
    {
        ("res://assets/buildings/lager.glb", 12.0f),
        ("res://assets/buildings/markt.glb", 9.5f),
        ("res://assets/buildings/schmiede.glb", 11.0f),
        ("res://assets/buildings/zelt.glb", 10.0f),
        ("res://assets/buildings/zelt2.glb", 10.0f),
        ("res://assets/buildings/portal.glb", 7.5f),
        ("res://assets/buildings/portal_leer.glb", 7.5f),
        ("res://assets/buildings/engelsportal.glb", 7.0f),
        ("res://assets/buildings/teufelsportal.glb", 7.5f),
        ("res://assets/buildings/engelturm.glb", 45.0f),
        ("res://assets/buildings/teufelsturm.glb", 45.0f),
        ("res://assets/buildings/komet1.glb", 7.0f),
    };

    /// <summary>
    /// The fixed seed gives the patch edges the same shape on every run.
    /// </summary>
    private static readonly FastNoiseLite EdgeNoise = new FastNoiseLite
    {
        Seed = 91, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.12f,
    };

    /// <summary>Textured animation for buildings the single-material models miss.</summary>
    private static void Animate(Node3D root, string scene, Aabb box)
    {
        // Matching uses the file name without its extension, so ".../portal.glb" selects "portal";
        // any model not listed gets no animation, and only the devil portal also gets flames.
        switch (System.IO.Path.GetFileNameWithoutExtension(scene))
        {
            case "portal":
                PortalAnimation.Swirl(root, box, 0.0f, new Color(0.2f, 0.35f, 1.0f, 1.0f),
                    new Color(0.8f, 0.9f, 1.0f, 1.0f), 0.66f, 0.8f, 0.47f, 0.7f);
                break;
            case "portal_leer":
                PortalAnimation.Swirl(root, box, 0.0f, new Color(0.5f, 0.2f, 0.9f, 1.0f),
                    new Color(0.9f, 0.7f, 1.0f, 1.0f), 0.62f, 0.78f, 0.47f, 1.0f);
                break;
            case "engelsportal":
                PortalAnimation.Swirl(root, box, 0.0f, new Color(1.0f, 0.8f, 0.4f, 1.0f),
                    new Color(1.0f, 1.0f, 0.9f, 1.0f), 0.66f, 0.8f, 0.47f, 0.7f);
                break;
            case "teufelsportal":
                PortalAnimation.Swirl(root, box, 0.0f, new Color(0.9f, 0.1f, 0.05f, 1.0f),
                    new Color(1.0f, 0.55f, 0.2f, 1.0f), 0.5f, 0.66f, 0.48f, 0.8f);
                PortalAnimation.Flames(root, box);
                break;
        }
    }

    /// <summary>Places the models in a compact grid off to the side of the spawn.</summary>
    public static void BuildExtras(Node parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "IslandBuildings" };
        parent.AddChild(root);
        for (var i = 0; i < Buildings.Length; ++i)
        {
            // Six buildings per row, 24 m apart along x, with each new row 22 m further toward -z;
            // building 7 sits at column 1, row 1, at (-36, 0, -42).
            var column = i % 6;
            var row = i / 6;
            var position = new Vector3(-60.0f + column * 24.0f + (column >= 3 ? 0 : 0), 0, -20.0f - row * 22.0f);
            var box = TownLandmarks.PlaceModel(root, terrain, Buildings[i].Model,
                position, 0.0f, Buildings[i].Height, true);
            // The box returned by PlaceModel frames the swirl, so the animation follows the placed
            // model's size.
            Animate(root, Buildings[i].Model, box);
        }
    }
}

/// <summary>A portal that travels to a generic target level (the game levels).</summary>
public partial class GmPortal : Npc
{
    private const string ModelPath = "res://assets/buildings/portal.glb";
    private const float ModelScale = 8.0f;

    /// <summary>
    /// Subclasses override these members to change the destination, arrival portal, model, scale,
    /// swirl colours and label without changing the building steps.
    /// </summary>
    protected virtual int TargetLevel => GmIsland.Level;
    protected virtual int ArrivalPortal => 0;
    protected virtual string Model => ModelPath;
    protected virtual float Size => ModelScale;
    protected virtual void AddSwirl(Aabb bounds) =>
        PortalAnimation.Swirl(this, bounds, 0.0f, new Color(0.2f, 0.35f, 1.0f, 1.0f),
            new Color(0.8f, 0.9f, 1.0f, 1.0f), 0.66f, 0.8f, 0.47f, 0.7f);

    public static GmPortal Create(Node parent, Terrain3D terrain, Vector3 position) =>
        Place(new GmPortal { Name = "GmPortal" }, parent, terrain, position);

    /// <summary>
    /// The portal joins the tree and gets its terrain height before Build, because Build reads
    /// GlobalPosition to seat the model and place the collider.
    /// </summary>
    protected static GmPortal Place(GmPortal portal, Node parent, Terrain3D terrain, Vector3 position)
    {
        parent.AddChild(portal);
        portal.Position = new Vector3(position.X, TerrainBuilder.HeightAt(terrain, position), position.Z);
        portal.Build();
        return portal;
    }

    /// <summary>
    /// Offline travel puts the player at the ArrivalPortal spot on the target level; online, only a
    /// portal index goes to the host.
    /// </summary>
    public override void Interact()
    {
        // Online, the host brings this player to the level; otherwise they
        // travel alone straight on.
        if (Online.Active)
            PortalTravel.RequestOnline(PortalData.IndexTo(GameSession.Kingdom, 1, TargetLevel));
        else
            PortalTravel.TravelTo(TargetLevel,
                MapShape.ArrivalPosition(GameSession.Kingdom, TargetLevel, ArrivalPortal));
    }

    private void Build()
    {
        AddToGroup(Group);
        var packed = GD.Load<PackedScene>(Model);
        // If the model fails to load, the portal stays in its group but has no model, collider,
        // swirl or label.
        if (packed == null) return;

        var model = packed.Instantiate<Node3D>();
        AddChild(model);
        model.Scale = Vector3.One * Size;

        // Stand on the ground, then collide with the model's bounds.
        var bounds = Bounds(model);
        // This lifts the model so its lowest mesh point meets the node's height; a node at Y 10
        // with bounds starting at 8.5 is raised by 1.5. The bounds are then measured again after
        // the move.
        model.Position += new Vector3(0, GlobalPosition.Y - bounds.Position.Y, 0);
        bounds = Bounds(model);

        var local = bounds.Position - GlobalPosition;
        // With a collision mask of 0, the body detects nothing itself; it only acts as an obstacle
        // on its own layers.
        var body = new StaticBody3D { CollisionLayer = 9, CollisionMask = 0 };
        // The box is centred on the model bounds relative to the node, and its depth is at least
        // 1.2 m so a flat portal still blocks movement.
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(bounds.Size.X, bounds.Size.Y,
                Mathf.Max(bounds.Size.Z, 1.2f)) },
            Position = local + bounds.Size / 2,
        });
        AddChild(body);
        AddSwirl(bounds);
        Decorate(bounds);
    }

    protected virtual Color LabelColor => new(0.8f, 0.9f, 1.0f, 1.0f);

    protected virtual void Decorate(Aabb bounds)
    {
        // The label floats 0.5 m above the top of the model bounds.
        AddChild(PortalLabel.Create(MapNames.PortalName(TargetLevel, GameSession.Kingdom),
            LabelColor, bounds.Size.Y + 0.5f));
    }

    /// <summary>
    /// Merges the world-space boxes of every MeshInstance3D below the node; with no meshes it
    /// returns an empty box at the origin.
    /// </summary>
    private static Aabb Bounds(Node3D node)
    {
        var found = false;
        var box = new Aabb();
        foreach (MeshInstance3D mesh in node.FindChildren("*", "MeshInstance3D", true, false))
        {
            var meshBox = mesh.GlobalTransform * mesh.GetAabb();
            box = found ? box.Merge(meshBox) : meshBox;
            found = true;
        }
        return box;
    }
}
