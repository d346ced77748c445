/*
 * Dims DayNight lighting by 0.30 while this node is in the tree, reapplying light and sky once
 * ready and clearing it on exit.
 */
using Godot;

public partial class GuildArenaMood : Node
{
    private const float Dim = 0.30f;

    public static void Create(Node parent) =>
        parent.AddChild(new GuildArenaMood { Name = "GuildArenaMood" });

    public override void _Ready()
    {
        DayNight.DepthDim = Dim;
        DayNight.Apply();
        GraphicsApplier.RefreshSky();
    }

    public override void _ExitTree() => DayNight.DepthDim = 0f;
}
