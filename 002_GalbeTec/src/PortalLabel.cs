/*
 * Returns a new, unparented Label3D that always faces the camera, draws over geometry because
 * depth testing is off, and sits at the given height above its parent's origin.
 */
using Godot;

/// <summary>Ziel-Label über einem Portal, zur Kamera zugewandt.</summary>
public static class PortalLabel
{
    public static Label3D Create(string text, Color color, float height)
    {
        return new Label3D
        {
            Name = "Name",
            Text = text,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 48,
            PixelSize = 0.01f,
            OutlineSize = 12,
            Modulate = color,
            Position = new Vector3(0.0f, height, 0.0f),
            NoDepthTest = true
        };
    }
}
