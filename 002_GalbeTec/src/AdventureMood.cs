using Godot;

/// <summary>Sets the day-night depth dimming while it is in the tree.</summary>
public partial class AdventureMood : Node
{
    public const float SpiderDim = 0.85f;
    public const float FireDim = 0.3f;

    private float _dim;

    public static void Create(Node parent, float dim) => parent.AddChild(new AdventureMood { Name = "AdventureMood", _dim = dim });

    public override void _Ready()
    {
        // Apply and sky refresh follow the new dim so it shows at once.
        DayNight.DepthDim = _dim;
        DayNight.Apply();
        GraphicsApplier.RefreshSky();
    }

    /// <summary>
    /// Leaving the tree resets the dim to 0, not to any value held before.
    /// </summary>
    public override void _ExitTree() => DayNight.DepthDim = 0f;
}
