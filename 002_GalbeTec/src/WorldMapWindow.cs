using Godot;

// The full world map: the same draggable map as the mini one, only far larger.
public partial class WorldMapWindow : GameWindow
{
    private const float MapPixels = 460f;  // the map's height on screen
    private MiniMapView _view;

    public override void _Ready()
    {
        Place(LayoutPreset.Center, false);
        // Growing both ways keeps the window centred when its content is wider than the preset
        // size.
        GrowHorizontal = GrowDirection.Both;  // grows both ways from the centre
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        AddChild(box);
        box.AddChild(BuildHeader("MINIMAP_TITLE"));
        var name = new Label
        {
            Text = MapNames.Current,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        name.AddThemeFontSizeOverride("font_size", 22);
        name.AddThemeColorOverride("font_color", new Color(1f, 0.90f, 0.62f, 1f));
        box.AddChild(name);
        // FullMap switches the shared minimap view into its large mode; ViewPixels sets its
        // on-screen height.
        _view = new MiniMapView { FullMap = true, ViewPixels = MapPixels };
        box.AddChild(_view);
    }

    public void SetMap(Texture2D map) => _view.SetMap(map);
}
