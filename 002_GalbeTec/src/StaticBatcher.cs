using System;
using System.Collections.Generic;
using Godot;

// Merges the static meshes beneath the given sources into one MeshInstance3D
// under the parent. Surfaces are grouped by material through SurfaceTool, and
// each chunk is transformed into the parent's space. Skinned meshes are left
// where they are. The merged source meshes are removed from the scene.
public static class StaticBatcher
{
    public static MeshInstance3D Merge(Node3D parent, IEnumerable<Node3D> sources, string name)
    {
        // Surface transforms are expressed relative to the parent.
        var inv = parent.GlobalTransform.AffineInverse();
        // Keyed by a texture/render-settings signature rather than by reference, so distinct standard
        // materials that look alike share one surface and one draw call.
        var groups = new Dictionary<string, (Material Material, SurfaceTool Tool)>();
        var consumed = new List<MeshInstance3D>();
        foreach (var source in sources)
        {
            foreach (var mesh in MeshesOf(source))
            {
                // Skinned meshes are skipped because baking would freeze them in their current
                // pose; they stay in place and are not freed.
                if (mesh.Mesh == null || HasSkin(mesh.Mesh))
                    continue;
                consumed.Add(mesh);
                // Maps the mesh's local vertices into the parent's space, so the merged mesh
                // renders correctly once added as the parent's child.
                Transform3D xform = inv * mesh.GlobalTransform;
                for (int surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
                {
                    var material = mesh.GetActiveMaterial(surface);
                    string key = KeyOf(material);
                    if (!groups.TryGetValue(key, out var group))
                    {
                        var tool = new SurfaceTool();
                        tool.Begin(Mesh.PrimitiveType.Triangles);
                        tool.SetMaterial(material);
                        group = (material, tool);
                        groups[key] = group;
                    }
                    // Within a group the first material seen is the one kept; later surfaces with
                    // the same key render with it.
                    group.Tool.AppendFrom(mesh.Mesh, surface, xform);
                }
            }
        }

        var baked = new ArrayMesh();
        // Each group commits as one surface of the baked mesh, so the surface count equals the
        // number of distinct keys.
        foreach (var (_, group) in groups)
            group.Tool.Commit(baked);
        var result = new MeshInstance3D { Name = name, Mesh = baked };
        parent.AddChild(result);
        // The merged source meshes are detached and freed.
        foreach (var mesh in consumed)
        {
            // Sources are freed only after the bake, because AppendFrom still reads their meshes
            // during the loop.
            // Children such as collision bodies or skinned meshes are kept under the mesh's parent.
            foreach (var child in mesh.GetChildren())
                child.Reparent(mesh.GetParent(), true);
            mesh.GetParent().RemoveChild(mesh);
            mesh.QueueFree();
        }
        return result;
    }

    // A mesh with bone data on any surface counts as skinned and is not merged.
    private static bool HasSkin(Mesh mesh)
    {
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            var arrays = mesh.SurfaceGetArrays(surface);
            if (arrays.Count > (int)Mesh.ArrayType.Bones
                && arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The root is yielded itself when it is a mesh, since FindChildren only searches descendants.
    /// </summary>
    private static IEnumerable<MeshInstance3D> MeshesOf(Node3D root)
    {
        if (root is MeshInstance3D own)
            yield return own;
        foreach (var node in root.FindChildren("*", "MeshInstance3D"))
            yield return (MeshInstance3D)node;
    }

    private static string KeyOf(Material material)
    {
        if (material is BaseMaterial3D standard)
            return $"{TextureKey(standard.AlbedoTexture)}|{TextureKey(standard.NormalTexture)}"
                + $"|{TextureKey(standard.MetallicTexture)}|{standard.CullMode}|{standard.AlbedoColor}"
                + $"|{standard.Transparency}|{standard.Roughness}|{standard.EmissionEnabled}"
                + $"|{standard.Emission}|{standard.ShadingMode}";
        // Non-standard materials group only with the same instance; a null material falls under
        // one shared key.
        return material?.GetInstanceId().ToString() ?? "none";
    }

    // Textures without a resource path are told apart by instance.
    private static string TextureKey(Texture2D texture)
    {
        if (texture == null)
            return "";
        return string.IsNullOrEmpty(texture.ResourcePath)
            ? "#" + texture.GetInstanceId()
            : texture.ResourcePath;
    }
}
