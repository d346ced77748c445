using System.Linq;
using Godot;

/// <summary>
/// A fish leaving the water: launches from the take, rises and tumbles in an arc,
/// and vanishes mid-air.
///
/// Falling back onto the surface is deliberately left out: the fish shrinks away at
/// the end of its flight instead.
/// </summary>
public partial class FishJump : Node3D
{
    private const float FlightSeconds = 0.75f;
    private const float HoldSeconds = 0.6f;  // time spent at the end point before it is gone
    private const float ArcHeight = 1.6f;

    private Vector3 _from;
    private Vector3 _to;
    private float _time;

    public static void Spawn(Node? parent, FishDto fish, Vector3 from, Vector3 to)
    {
        if (parent == null) return;
        var scene = ResourceLoader.Load<PackedScene>(fish.Model);
        if (scene == null) return;

        var jump = new FishJump
        {
            Name = "FishJump",
            _from = from,
            _to = to,

            // Its own transform: the parent's scale is not inherited, so the fish keeps
            // the size it is fitted to below.
            TopLevel = true
        };

        var model = scene.Instantiate<Node3D>();
        jump.AddChild(model);
        parent.AddChild(jump);
        jump.GlobalPosition = from;
        Fit(model, fish.Length);
    }

    // Max-axis normalise to the entry's length, then center on the box. No grip line, no
    // per-fish numbers; the flight just needs the fish whole and sized.
    private static void Fit(Node3D model, float length)
    {
        var bounds = new Aabb();
        var first = true;
        foreach (var mesh in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            // Each mesh box is brought into the model's own space first, so nested transforms
            // count toward the merged bounds.
            var local = model.GlobalTransform.AffineInverse() * mesh.GlobalTransform * mesh.GetAabb();
            // The first box seeds the bounds, so the result never includes the origin of an empty
            // Aabb.
            bounds = first ? local : bounds.Merge(local);
            first = false;

            // The flight is fast and alone, so the fish casts no shadow.
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            Brighten(mesh);
        }

        var natural = Mathf.Max(bounds.Size.X, Mathf.Max(bounds.Size.Y, bounds.Size.Z));
        // A model with no meshes, or with degenerate ones, keeps its natural size and position.
        if (natural <= 0.0001f) return;

        // The longest side becomes the wanted length. A 2.0 box fitted to a 0.5 length gets s =
        // 0.25, and the offset is the center scaled by the same 0.25.
        var s = length / natural;
        model.Scale = Vector3.One * s;
        model.Position = -bounds.GetCenter() * s;
    }

    // The models' materials are reworked on a copy: no metallic to speak of, and however
    // glossy the source file, a roughness of at least 0.55.
    private static void Brighten(MeshInstance3D mesh)
    {
        for (var i = 0; i < mesh.GetSurfaceOverrideMaterialCount(); i++)
        {
            // Only StandardMaterial3D surfaces are changed. Duplicating them keeps the shared
            // resource untouched for other users of the model.
            if (mesh.GetActiveMaterial(i)?.Duplicate() is not StandardMaterial3D m) continue;
            m.Metallic = 0;
            m.MetallicTexture = null;
            m.Roughness = Mathf.Max(m.Roughness, 0.55f);
            mesh.SetSurfaceOverrideMaterial(i, m);
        }
    }

    // The flight holds at the end: the fish stops travelling and spinning at its end point,
    // still wriggling, before it shrinks away.
    public override void _Process(double delta)
    {
        _time += (float)delta;
        // t is clamped to 1, so once the flight time has passed the fish stays at _to for the
        // whole hold.
        var t = Mathf.Min(_time / FlightSeconds, 1f);

        // The arc adds 4·h·t·(1−t) above the straight line, which is zero at both ends and peaks
        // at t = 0.5 with exactly ArcHeight: 1.6 · 4 · 0.25 = 1.6.
        GlobalPosition = _from.Lerp(_to, t) + Vector3.Up * (ArcHeight * 4f * t * (1f - t));

        // The wiggle doubles once the flight is over, and the yaw spin drops to zero, so the fish
        // only wriggles in place during the hold.
        var wiggle = Mathf.Sin(_time * 26f) * (t < 1f ? 0.25f : 0.5f);
        Rotation = new Vector3(Mathf.Sin(_time * 9f) * 0.4f, _time * (t < 1f ? 7f : 0f) + wiggle, wiggle * HoldSeconds);

        // After 0.36s of the hold the fish shrinks away over the remaining 0.24s.
        const float holdEnd = FlightSeconds + HoldSeconds;
        const float shrink = 0.24f;
        // This equals FlightSeconds + HoldSeconds, so the node is freed right as the scale reaches
        // its floor.
        var remaining = 1.35f;
        // The scale runs linearly from 1 down to a floor of 0.01. At 1.23s it is (1.35 − 1.23) /
        // 0.24 = 0.5.
        if (_time > holdEnd - shrink)
            Scale = Vector3.One * Mathf.Max(0.01f, (holdEnd - _time) / shrink);
        if (_time >= remaining)
            QueueFree();
    }
}
