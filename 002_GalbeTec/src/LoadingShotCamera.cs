using Godot;
using System;
using System.Globalization;
using GalbeTec;

/// <summary>
/// Screenshot hook for the loading world. Debug builds only, gated by OBVERIO_LOADSHOT.
///
/// After 0.3 seconds a camera is placed behind the player. The value is
/// rise,distance,pitch,fov; OBVERIO_CAMYAW sets the yaw in degrees. Canvas layers,
/// 3D labels and the player are hidden for the picture.
/// </summary>
public partial class LoadingShotCamera : Node3D
{
    Terrain3D _terrain;
    float _age;
    bool _placed;

    public static void RunIfRequested(Node map, Terrain3D terrain)
    {
        // Any non-empty OBVERIO_LOADSHOT value enables the shot; release builds never do.
        if (!OS.IsDebugBuild() || DebugEnv.Get("OBVERIO_LOADSHOT").Length == 0) return;
        // ProcessMode Always keeps the countdown running while the tree is paused.
        map.AddChild(
            new LoadingShotCamera { Name = "LoadingShotCamera", _terrain = terrain,
                                    ProcessMode = ProcessModeEnum.Always });
    }

    public override void _Process(double delta)
    {
        _age += (float)delta;
        // Hiding runs every frame, so a player, canvas layer or 3D label added later is hidden
        // too.
        if (Player.Current != null) Player.Current.Visible = false;
        HideCanvasLayers(GetTree().Root);
        // The 0.3 second wait gives the player time to spawn. The camera is placed only once.
        if (!_placed && _age > 0.3f && Player.Current != null)
        {
            _placed = true;
            Place(Player.Current.GlobalPosition);
        }
    }

    static void HideCanvasLayers(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is CanvasLayer canvas) canvas.Visible = false;
            else if (child is Label3D text) text.Visible = false;
            // Recurses into every child, so canvas layers nested under other nodes are also
            // hidden.
            HideCanvasLayers(child);
        }
    }

    void Place(Vector3 target)
    {
        var values = DebugEnv.Get("OBVERIO_LOADSHOT").Split(',');
        float rise = Value(values, 0, 16f), distance = Value(values, 1, 26f);
        float pitch = Value(values, 2, -14f), fov = Value(values, 3, 55f);
        float yaw = 0.0f;
        if (float.TryParse(DebugEnv.Get("OBVERIO_CAMYAW"), NumberStyles.Float,
                           CultureInfo.InvariantCulture, out float degrees))
            yaw = Mathf.DegToRad(degrees);
        // At yaw 0 the player is looked at along -Z; the camera sits distance units behind along
        // +Z.
        var towards = new Vector3(-Mathf.Sin(yaw), 0, -Mathf.Cos(yaw));
        var position = target - towards * distance;
        float ground = _terrain != null ? TerrainBuilder.HeightAt(_terrain, position) : target.Y;
        // The camera rises above whichever is higher, terrain or player. With defaults it sits 16
        // units above that and 26 units back.
        position.Y = Mathf.Max(ground, target.Y) + rise;
        var camera = new Camera3D { Fov = fov, Current = true };
        AddChild(camera);
        camera.GlobalPosition = position;
        // The pitch is in degrees, so the default -14 tilts the view down toward the player.
        camera.GlobalRotation = new Vector3(Mathf.DegToRad(pitch), yaw, 0);
        camera.MakeCurrent();
        GD.Print($"[LOADSHOT] Kamera bei {position} Blick {yaw * 180.0f / Mathf.Pi:0} Grad");
    }

    /// <summary>
    /// Missing or unparsable fields keep their default, so "20" changes only the rise.
    /// </summary>
    static float Value(string[] values, int index, float fallback)
        => index < values.Length &&
           float.TryParse(values[index], NumberStyles.Float,
                          CultureInfo.InvariantCulture, out float value) ? value : fallback;
}
