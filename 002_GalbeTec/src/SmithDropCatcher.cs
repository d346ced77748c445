using Godot;

/// <summary>
/// Fängt den Klick-Drop über dem 3D-Körper des Schmieds ab. Steht der Schmied
/// im Raum, hängt sein kleines Anbieten-/Mündliche-Aufträge-Fenster genau da –
/// der Klick fällt als Unterfenster auf den dahinterliegenden Beutel, der die
/// Ware wieder hochhob. Diese Schicht, HINTER den Fenstern eingebaut, fängt
/// das auf allen Wegen: gezogen wie geklickt.
/// </summary>
public partial class SmithDropCatcher : Control
{
    /// <summary>
    /// Rays reach 300 units from the camera; a smith farther away than that never catches a drop.
    /// </summary>
    private const float MaxDistance = 300f;
    /// <summary>
    /// Only colliders on physics layer bit 8 are tested, so the body hit must sit on that layer.
    /// </summary>
    private const uint InteractableMask = 8u;

    public System.Action<Npc, UpgradeTarget> Dropped { get; set; }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore by default so clicks pass through to the windows above; only an active drag makes
        // this layer catch input.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        // Switching to Stop only while a GUI drag is running lets this full-screen layer receive
        // the drop without ever swallowing normal clicks.
        MouseFilterEnum target = GetViewport().GuiIsDragging()
            ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        if (MouseFilter != target)
        {
            MouseFilter = target;
        }
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        if (data.VariantType != Variant.Type.Dictionary)
        {
            return false;
        }
        Godot.Collections.Dictionary drag = data.AsGodotDictionary();
        // A valid upgrade drag needs a smith under the cursor; otherwise anything GroundDrop
        // accepts still lands here.
        return (UpgradeWindow.TryReadDrop(drag, out _) && SmithUnderMouse() != null)
            || GroundDrop.Accepts(drag);
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Must mirror the test in _CanDropData, since Godot only calls this after that returned
        // true.
        Godot.Collections.Dictionary drag = data.AsGodotDictionary();
        Npc smith = SmithUnderMouse();
        if (smith != null && UpgradeWindow.TryReadDrop(drag, out UpgradeTarget target))
        {
            Dropped?.Invoke(smith, target);
            return;
        }
        // An upgrade drag that misses the smith falls back to the ground drop, as do all other
        // payloads.
        GroundDrop.Drop(drag, true);
    }

    private Npc SmithUnderMouse()
    {
        Camera3D camera = GetViewport().GetCamera3D();
        if (camera == null)
        {
            return null;
        }
        Vector2 mouse = GetViewport().GetMousePosition();
        Vector3 from = camera.ProjectRayOrigin(mouse);
        PhysicsRayQueryParameters3D query = PhysicsRayQueryParameters3D.Create(
            from, from + camera.ProjectRayNormal(mouse) * MaxDistance, InteractableMask);
        Godot.Collections.Dictionary hit = camera.GetWorld3D().DirectSpaceState.IntersectRay(query);
        // The collider is expected to be a direct child of the Npc node; a deeper collider yields
        // no smith.
        return hit.Count > 0 && hit["collider"].As<Node>()?.GetParent() is Npc trader
            && trader.Kind == NpcKind.Blacksmith ? trader : null;
    }
}
