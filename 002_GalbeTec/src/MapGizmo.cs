using System.Collections.Generic;
using Godot;

/// <summary>Move / size / turn handles shown on the selected thing; client-only (picking its own box
/// layer). Move: three axis arrows. Turn: whole-object rings about the world axes. Size: an axis bar;
/// the center block is always there, and with free scaling on the three axis bars join it.
/// Each handle's body is a <see cref="Handle"/> the pointer grabs, and the gizmo scales itself
/// on screen so it reads the same at any depth.</summary>
public partial class MapGizmo : Node3D
{
    /// <summary>Gizmo physics layer — its own box layer, never editor pointing.</summary>
    public const uint PickLayer = 1 << 5;

    /// <summary>What a selected thing shows: the move arrows, the turn rings, or the size handles.</summary>
    public enum Mode { Move, Rotate, Scale }

    /// <summary>One draggable body's identity: the operation and the world axis it acts along.</summary>
    public readonly record struct Handle(Kind Kind, int Axis);
    public enum Kind { Move, Rotate, Scale, ScaleAll }

    private static readonly Color[] AxisColors = { new("e8453c"), new("5bd75b"), new("4a8cff") };
    private const float ScreenFactor = 0.13f;
    private const float AxisLength = 1.5f;

    private readonly Dictionary<ulong, Handle> _handles = new();

    /// <summary>A world axis's line.</summary>
    public static Vector3 AxisVector(int axis)
        => axis == 0 ? Vector3.Right : axis == 1 ? Vector3.Up : Vector3.Back;

    /// <summary>Replace the handles with the mode's set. Size with scaling off only gets the
    /// center ball; the per-axis bars come with free scaling.</summary>
    public void Rebuild(Mode mode, bool full)
    {
        // RemoveChild detaches at once so GetChildren and the new handles never see last mode's
        // nodes while QueueFree waits for frame end.
        foreach (Node child in GetChildren()) { RemoveChild(child); child.QueueFree(); }
        // Instance ids of freed bodies would otherwise keep mapping to stale handles.
        _handles.Clear();

        switch (mode)
        {
            case Mode.Move:
                for (int a = 0; a < 3; a++) BuildArrow(a);
                break;
            case Mode.Rotate:
                // The ball sits on the diagonal between the two axes the ring spans, off the
                // ring's own axis, so each ring's grab point is distinct.
                BuildRing(1, new Vector3(0.707f, 0f, 0.707f));
                // Without free scaling only the Y ring is offered, so turning stays about the
                // vertical.
                if (full)                                        // all three with free scaling
                {
                    BuildRing(0, new Vector3(0f, 0.707f, 0.707f));
                    BuildRing(2, new Vector3(0.707f, 0.707f, 0f));
                }
                break;
            default:
                AddBody(new Handle(Kind.ScaleAll, 0), Vector3.Zero, new Vector3(0.5f, 0.5f, 0.5f),
                        new BoxMesh { Size = new Vector3(0.28f, 0.28f, 0.28f) }, Vector3.Zero,
                        new Color("f2f2f2"));
                // Zero iterations when full is off, leaving only the center block.
                for (int a = 0; a < (full ? 3 : 0); a++) BuildScaleAxis(a);
                break;
        }
    }

    /// <summary>The handle under the mouse, if the pointer lands on one this frame. Null when the
    /// gizmo is hidden or the ray misses every handle.</summary>
    public Handle? Pick(Camera3D camera, Vector2 mouse)
    {
        if (!Visible) return null;
        Vector3 origin = camera.ProjectRayOrigin(mouse);
        // The ray is cut at 1500 units; handles farther than that cannot be picked.
        Vector3 to = origin + camera.ProjectRayNormal(mouse) * 1500f;
        Godot.Collections.Dictionary hit = GetWorld3D().DirectSpaceState.IntersectRay(
            PhysicsRayQueryParameters3D.Create(origin, to, PickLayer));
        if (hit.Count == 0) return null;
        ulong id = hit["collider"].AsGodotObject().GetInstanceId();
        // A hit on a body in this layer that this gizmo did not build yields null rather than a
        // wrong handle.
        return _handles.TryGetValue(id, out Handle handle) ? handle : null;
    }

    /// <summary>Sit at the thing's position and keep a constant on-screen size.</summary>
    public void Follow(Vector3 position, Camera3D camera)
    {
        GlobalPosition = position;
        // Scale grows linearly with camera distance, e.g. 10 units away gives 1.3; the 0.3 floor
        // stops it shrinking to nothing when the camera is nearly on top of it.
        float scale = Mathf.Max(0.3f, camera.GlobalPosition.DistanceTo(position) * ScreenFactor);
        Scale = Vector3.One * scale;
    }

    // ----- the three modes' handles -----

    private void BuildArrow(int axis)
    {
        Handle handle = new(Kind.Move, axis);
        Color color = AxisColors[axis];
        // Shaft of 1.1 centred at 0.75 runs from 0.2 to 1.3, leaving a gap at the origin for the
        // center block.
        Oriented(new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.04f, Height = 1.1f, RadialSegments = 8 },
                 axis, 0.75f, color);
        // Cone centred at 1.45 with height 0.35 overlaps the shaft end and tips out near 1.625.
        Oriented(new CylinderMesh { TopRadius = 0f, BottomRadius = 0.13f, Height = 0.35f, RadialSegments = 12 },
                 axis, AxisLength - 0.05f, color);
        // Pick box centred at 0.95 with length 1.7 covers 0.1 to 1.8, a bit past both shaft and
        // tip for easier grabbing.
        AddBody(handle, AxisVector(axis) * 0.95f, AxisBox(axis, AxisLength + 0.2f, 0.34f));
    }

    private void BuildScaleAxis(int axis)
    {
        Handle handle = new(Kind.Scale, axis);
        Color color = AxisColors[axis];
        // Thinner, shorter shaft than the move arrow (0.1 to 1.2) so the knob at 1.3 sits just
        // beyond it.
        Oriented(new CylinderMesh { TopRadius = 0.025f, BottomRadius = 0.025f, Height = 1.1f, RadialSegments = 6 },
                 axis, 0.65f, color);
        Vector3 knob = AxisVector(axis) * (AxisLength - 0.2f);
        // The pick cube is nearly twice the knob's size so the small block is easy to hit.
        AddBody(handle, knob, new Vector3(0.4f, 0.4f, 0.4f),
                new BoxMesh { Size = new Vector3(0.22f, 0.22f, 0.22f) }, knob, color);
    }

    private void BuildRing(int axis, Vector3 ballAt)
    {
        Handle handle = new(Kind.Rotate, axis);
        Color color = AxisColors[axis];
        // A flat torus laid along this axis: its hole spins about the axis asked.
        Oriented(new TorusMesh { InnerRadius = 0.97f, OuterRadius = 1f, Rings = 48, RingSegments = 4 },
                 axis, 0f, color);
        // Only the ball is pickable; the thin torus itself has no collision.
        AddBody(handle, ballAt, new Vector3(0.5f, 0.5f, 0.5f),
                new SphereMesh { Radius = 0.14f, Height = 0.28f, RadialSegments = 12, Rings = 6 },
                ballAt, color);
    }

    /// <summary>The pick box for an axis-aligned bar (long on X, Y, or Z, thin across).</summary>
    private static Vector3 AxisBox(int axis, float length, float thickness)
        => axis == 0 ? new Vector3(length, thickness, thickness)
         : axis == 1 ? new Vector3(thickness, length, thickness)
         : new Vector3(thickness, thickness, length);

    /// <summary>The standard primitives (cylinder arrows, a torus ring) stand along Y; turning
    /// one by the right X or Z rotation lays it along its own axis.</summary>
    private void Oriented(Mesh mesh, int axis, float center, Color color)
    {
        MeshInstance3D mi = new()
        {
            Mesh = mesh,
            Position = AxisVector(axis) * center,
            Rotation = axis == 0 ? new Vector3(0f, 0f, Mathf.DegToRad(-90f))
                     : axis == 2 ? new Vector3(Mathf.DegToRad(90f), 0f, 0f)
                     : Vector3.Zero,
            MaterialOverride = Material(color),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(mi);
    }

    /// <summary>One clickable body; its pick box can sit apart from its visible mesh.</summary>
    private void AddBody(Handle handle, Vector3 center, Vector3 size, Mesh mesh = null,
                         Vector3 meshAt = default, Color color = default)
    {
        if (mesh is not null)
        {
            AddChild(new MeshInstance3D { Mesh = mesh, Position = meshAt,
                MaterialOverride = Material(color), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        }
        // Mask 0: the body only needs to be found by rays, never to detect anything.
        StaticBody3D body = new() { CollisionLayer = PickLayer, CollisionMask = 0 };
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Position = center });
        AddChild(body);
        // Keyed by the StaticBody3D's id, which is what IntersectRay reports as the collider.
        _handles[body.GetInstanceId()] = handle;
    }

    private static StandardMaterial3D Material(Color color)
        => new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = color,
            NoDepthTest = true,    // never swallowed by the geometry it sits next to
            RenderPriority = 20,
        };
}
