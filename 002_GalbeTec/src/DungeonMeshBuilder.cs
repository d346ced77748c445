using Godot;

/// <summary>
/// Builds quads into one mesh. Normals are computed, not assumed from
/// winding order.
/// </summary>
public sealed class DungeonMeshBuilder
{
    private readonly SurfaceTool _tool = new();
    private readonly Material _material;
    private int _quads;

    public DungeonMeshBuilder(Material material)
    {
        _material = material;
        _tool.Begin(Mesh.PrimitiveType.Triangles);
        _tool.SetMaterial(material);
    }

    /// <summary>Number of quads added; zero means nothing to render.</summary>
    public int Quads => _quads;

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD)
    {
        // The normal comes from the corner positions, so a quad given in either winding still gets
        // a consistent normal; corners must be coplanar and distinct or Normalized yields zero.
        Vector3 normal = (d - a).Cross(b - a).Normalized();
        AddVertex(a, uvA, normal);
        AddVertex(b, uvB, normal);
        AddVertex(c, uvC, normal);
        // Each quad becomes triangles a-b-c and a-c-d, so corners must run around the edge in
        // order, not crosswise.
        AddVertex(a, uvA, normal);
        AddVertex(c, uvC, normal);
        AddVertex(d, uvD, normal);
        _quads++;
    }

    private void AddVertex(Vector3 position, Vector2 uv, Vector3 normal)
    {
        // Normal and UV are set before AddVertex because SurfaceTool attaches the pending
        // attributes to the next vertex.
        _tool.SetNormal(normal);
        _tool.SetUV(uv);
        _tool.AddVertex(position);
    }

    /// <summary>The mesh instance, or null when there is nothing to render.</summary>
    public MeshInstance3D Build(string name)
    {
        // Committing with no vertices would give an empty mesh, so callers get null and must check
        // for it.
        if (_quads == 0) return null;
        return new MeshInstance3D
        {
            Name = name,
            Mesh = _tool.Commit(),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }
}
