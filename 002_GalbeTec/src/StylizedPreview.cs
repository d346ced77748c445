using System;
using Godot;

// Dev-only: places one of each stylized nature model into the scene, in a ring
// around a start point on the terrain, so the assets can be judged in-engine.
// Models that fail to load are skipped.
public static class StylizedPreview
{
    private const string Folder = "res://assets/stylized/";

    private static readonly Item[] Items =
    {
        new("Tree01", 1.0f, "Leaf01", true, 14f),
        new("Rock01", 1.0f, "Rock01", false, 9f),
        new("Rock02", 1.0f, "Rock01", false, 12f),
        new("Pebbles01", 2.0f, "Rock01", false, 5f),
        new("Bush01", 1.0f, "Bush01", true, 7f),
        new("Flowers01", 3.0f, "Flower01", true, 3f),
        new("Grass01", 3.0f, "Grass01", true, 3f),
    };

    public static void Create(Node parent, GalbeTec.Terrain3D terrain, Vector3 start)
    {
        // Colored mode switches albedo to the colored/ textures and drops normal maps.
        bool colored = DebugEnv.Get("OBVERIO_PREVIEW_COLORED") == "1";
        int index = 0;
        foreach (var item in Items)
        {
            var packed = GD.Load<PackedScene>(Folder + item.Model + ".fbx");
            if (packed == null)
                continue;
            var model = packed.Instantiate<Node3D>();
            string stats = $"[PREVIEW] {item.Model}:";
            foreach (var mesh in model.FindChildren("*", "MeshInstance3D"))
            {
                int tris = 0;
                for (int surface = 0; surface < ((MeshInstance3D)mesh).Mesh.GetSurfaceCount(); surface++)
                {
                    var arrays = ((MeshInstance3D)mesh).Mesh.SurfaceGetArrays(surface);
                    // Three indices per triangle; a surface with no index array counts as zero.
                    tris += arrays[(int)Mesh.ArrayType.Index].AsInt32Array()?.Length / 3 ?? 0;
                }
                stats += $" {mesh.Name}={tris}";
                // Only the LOD0 mesh is kept; the lower LODs are freed.
                if (!mesh.Name.ToString().EndsWith("LOD0"))
                {
                    mesh.GetParent().RemoveChild(mesh);
                    mesh.QueueFree();
                }
                else
                    ApplyMaterials((MeshInstance3D)mesh, item, colored);
            }
            GD.Print(stats);
            parent.AddChild(model);
            model.Scale = Vector3.One * item.Scale;
            // spread around the start point so the models stand side by side
            float angle = index++ * Mathf.Tau / Items.Length;
            // Trees sit on a 10 unit ring, items with spacing below 6 on 4 units, the rest on 7,
            // so large models stand further out.
            float radius = item.Model == "Tree01" ? 10f : item.Spacing < 6f ? 4f : 7f;
            float x = start.X + Mathf.Cos(angle) * radius;
            float z = start.Z + Mathf.Sin(angle) * radius;
            // The height is sampled at the final x/z, so each model stands on the terrain surface.
            model.GlobalPosition = new Vector3(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0f, z)), z);
            if (item.Model == "Tree01")
            {
                // three more trees on the same ring
                for (int copy = 1; copy < 4; copy++)
                {
                    // Copies take the source's materials and scale; the lower LODs are already
                    // detached, so Duplicate copies only the LOD0 mesh.
                    var clone = (Node3D)model.Duplicate();
                    parent.AddChild(clone);
                    // The copies sit at quarter turns from the first tree, putting four trees
                    // evenly on the ring.
                    float a = angle + copy * Mathf.Tau / 4f;
                    float cx = start.X + Mathf.Cos(a) * radius;
                    float cz = start.Z + Mathf.Sin(a) * radius;
                    clone.GlobalPosition = new Vector3(cx, TerrainBuilder.HeightAt(terrain, new Vector3(cx, 0f, cz)), cz);
                }
            }
        }
    }

    // Replaces the imported materials with plain standard materials built from
    // the pack's texture files.
    private static void ApplyMaterials(MeshInstance3D mesh, Item item, bool colored)
    {
        for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
        {
            string meshMaterial = mesh.Mesh.SurfaceGetMaterial(surface)?.ResourceName ?? "";
            string texture = item.Model == "Tree01"
                ? (meshMaterial == "Trunk" ? "Trunk01" : "Leaf01") : item.Texture;
            // Trunks stay opaque with back-face culling; other cutout surfaces render both sides
            // with alpha scissor.
            bool cutout = item.Cutout && meshMaterial != "Trunk";
            // colored: albedo from the colored/ folder and no normal map.
            string baseName = "res://assets/stylized/textures/" + (colored ? "colored/" : "") + texture;
            var material = new StandardMaterial3D
            {
                AlbedoTexture = GD.Load<Texture2D>(baseName + "_ALB.png"),
                Roughness = 0.9f,
                CullMode = cutout ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back,
            };
            if (cutout)
            {
                material.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
                material.AlphaScissorThreshold = 0.5f;
            }
            // The normal map is always looked up outside the colored/ folder.
            string normalPath = "res://assets/stylized/textures/" + texture + "_NRM.png";
            if (!colored && ResourceLoader.Exists(normalPath))
            {
                material.NormalEnabled = true;
                material.NormalTexture = GD.Load<Texture2D>(normalPath);
            }
            mesh.SetSurfaceOverrideMaterial(surface, material);
        }
    }

    private sealed record Item(string Model, float Scale, string Texture, bool Cutout, float Spacing);
}
