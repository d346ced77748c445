/*
 * Each frame, turns the player's height into a darkness level, pushes it into the day/night
 * lighting and sky, and sizes a lantern carried by the player to match.
 */
using Godot;

/// <summary>WorldMood for the chasm: darkness follows the player's depth, dimming the
/// day/night lighting, and a player-carried lantern grows with it.</summary>
public partial class SummitAbyssMood : Node
{
    private const float LanternEnergy = 1.5f;
    private const float Step = 0.03f; // quantization so idle frames skip the reapply
    private OmniLight3D? _lantern;
    /// <summary>
    /// Last applied level; -1 until the first apply.
    /// </summary>
    private float _applied = -1f;

    public static void Create(Node parent)
        => parent.AddChild(new SummitAbyssMood { Name = "SummitAbyssMood" });

    public override void _Process(double delta)
    {
        if (Player.Current is not { } player)
            return;
        float depth = player.GlobalPosition.Y - 1f;
        float level = SummitAbyssSite.Darkness(depth);
        // Skips small changes, except when the level reaches exactly 0 from a dimmed state, so the
        // dim is fully cleared instead of staying just above 0.
        if (Mathf.Abs(level - _applied) < Step && (level != 0f || _applied <= 0f))
            return;
        _applied = level;
        DayNight.DepthDim = level;
        DayNight.Apply();
        GraphicsApplier.RefreshSky();
        // Created on the first apply, and again if the node holding it was freed.
        if (_lantern == null || !GodotObject.IsInstanceValid(_lantern))
        {
            _lantern = new OmniLight3D
            {
                Name = "AbyssLantern",
                LightColor = new Color(1.0f, 0.82f, 0.62f),
                OmniRange = 14f,
                ShadowEnabled = false,
                Position = new Vector3(0f, 2.6f, 0.8f),
            };
            player.AddChild(_lantern);
        }
        // The lantern fades in between darkness 0.15 and 0.8 and is hidden at or below 0.15.
        _lantern.LightEnergy = LanternEnergy * Mathf.SmoothStep(0.15f, 0.8f, level);
        _lantern.Visible = level > 0.15f;
    }

    public override void _ExitTree()
    {
        // Clears the depth dim when the mood leaves the scene.
        DayNight.DepthDim = 0f;
    }
}
