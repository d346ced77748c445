/*
 * Draws a pointer toward the current map ping. It is a full-screen overlay that ignores the mouse;
 * while MapPing is visible and Player.Current exists, it keeps a flat gold arrow mesh under the
 * player. The arrow sits about 1.35 units out in the ping's XZ direction, turned to face it, and a
 * distance label is drawn below the player on screen. _Process places the arrow and requests a
 * redraw, and _Draw reads the same ping and player state so it draws the label only while the
 * arrow is shown. Coming within MapPing.ReachedDistance on the XZ plane clears the ping.
 */
using System;
using Godot;

/// <summary>Gold arrow floating over the player, pointing to the map-screen ping.</summary>
public partial class PingArrow : Control
{
    MeshInstance3D _arrow;
    static readonly Color Gold = new("ffcf3a");
    const float Distance3D = 1.35f;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Accepts only the form "x,z". A value that does not split into exactly two parsable
        // floats leaves the ping unchanged.
        string[] seed = DebugEnv.Get("OBVERIO_PING").Split(',');
        if (seed.Length == 2 && float.TryParse(seed[0], out float x) && float.TryParse(seed[1], out float z))
            MapPing.Set(x, z);
    }

    public override void _ExitTree()
    {
        // The arrow is parented to the player, not to this control, so it has to be freed here
        // explicitly.
        if (GodotObject.IsInstanceValid(_arrow))
            _arrow.QueueFree();
    }

    public override void _Process(double delta)
    {
        Player player = Player.Current;
        if (!MapPing.Visible || player == null)
        {
            if (GodotObject.IsInstanceValid(_arrow))
                _arrow.Visible = false;
            // The redraw still runs so _Draw returns early and the previous label disappears.
            QueueRedraw();
            return;
        }

        Vector2 delta2 = new(MapPing.X - player.GlobalPosition.X, MapPing.Z - player.GlobalPosition.Z);
        // Distance is measured on X and Z only, so height differences do not count.
        if (delta2.Length() < MapPing.ReachedDistance)
        {
            MapPing.Clear();
            return;
        }
        // Builds the arrow again if it was freed or detached from its parent, for example after
        // the player changed.
        EnsureArrow(player);

        Vector2 dir = delta2.Normalized();
        // Pulse moves between 0 and 1 with a period of about 1382 ms (2π·220), so the arrow moves
        // between 1.35 and 1.47 units away from the player.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 220.0f);
        Vector3 offset = new Vector3(dir.X, 0f, dir.Y) * (Distance3D + 0.12f * pulse);
        _arrow.GlobalPosition = new Vector3(player.GlobalPosition.X + offset.X, player.GlobalPosition.Y + 0.12f, player.GlobalPosition.Z + offset.Z);
        // The mesh tip points along local -Z. A yaw of atan2(-dir.X, -dir.Y) turns -Z onto (dir.X,
        // 0, dir.Y), so the tip faces the ping.
        _arrow.GlobalRotation = new Vector3(0, Mathf.Atan2(-dir.X, -dir.Y), 0);
        _arrow.Visible = true;
        QueueRedraw();
    }

    void EnsureArrow(Player player)
    {
        if (GodotObject.IsInstanceValid(_arrow) && _arrow.GetParent() != null)
            return;
        MeshInstance3D arrow = new() { Mesh = BuildMesh() };
        // TopLevel keeps the player's rotation from affecting the arrow; its world position is set
        // every frame.
        arrow.TopLevel = true;
        arrow.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Unshaded with culling disabled, so the flat triangles look the same from above and
        // below.
        arrow.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = Gold,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _arrow = arrow;
        player.AddChild(_arrow);
    }

    static ArrayMesh BuildMesh()
    {
        ArrayMesh mesh = new();
        AddArrow(mesh, 0.5f, Gold, 0f);
        return mesh;
    }

    static void AddArrow(ArrayMesh mesh, float scale, Color color, float lift)
    {
        SurfaceTool tool = new();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetColor(color);
        tool.SetNormal(Vector3.Up);
        // Three triangles: a head from the tip (0,-1) to wings at ±0.62, and a 0.44-wide shaft
        // from -0.2 to 0.70 split into two triangles. At scale 0.5 the tip sits 0.5 units ahead of
        // the origin.
        Vector2[] points = {
            new(0f, -1f), new(0.62f, -0.2f), new(-0.62f, -0.2f),
            new(-0.22f, -0.2f), new(0.22f, -0.2f), new(0.22f, 0.70f),
            new(-0.22f, -0.2f), new(0.22f, 0.70f), new(-0.22f, 0.70f),
        };
        foreach (Vector2 p in points)
            tool.AddVertex(new Vector3(p.X * scale, lift, p.Y * scale));
        tool.Commit(mesh);
    }

    public override void _Draw()
    {
        Camera3D cam = GetViewport().GetCamera3D();
        if (!MapPing.Visible || cam == null || !GodotObject.IsInstanceValid(_arrow) || !_arrow.Visible || Player.Current == null)
            return;
        Vector3 p = Player.Current.GlobalPosition;
        float distance = new Vector2(MapPing.X - p.X, MapPing.Z - p.Z).Length();
        // A distance of 12.4 gives "12 m"; when an owner is set, the owner and two spaces come
        // first.
        string label = MapPing.Owner == null ? $"{Mathf.RoundToInt(distance)} m" : $"{MapPing.Owner}  {Mathf.RoundToInt(distance)} m";
        Vector2 screen = cam.UnprojectPosition(p);
        Font f = ThemeDB.FallbackFont;
        Vector2 size = f.GetStringSize(label, HorizontalAlignment.Left, -1, 18);
        // Centred horizontally on the player's projected origin and placed 42 px below it.
        Vector2 pos = screen + new Vector2(-size.X / 2f, 42f);
        // A near-opaque black copy offset by one pixel is drawn first as a shadow under the gold
        // text.
        DrawString(f, pos + Vector2.One, label, HorizontalAlignment.Left, -1, 18, new Color(0, 0, 0, 0.9f));
        DrawString(f, pos, label, HorizontalAlignment.Left, -1, 18, Gold);
    }
}
