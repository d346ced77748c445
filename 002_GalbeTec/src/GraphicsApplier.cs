using Godot;

/// <summary>
/// Wendet die Grafik-Einstellungen (GraphicsSettings) auf Viewport und Welt an:
/// Render-Skalierung und Anti-Aliasing am Viewport; Schatten, Sichtweite und die
/// teureren Umgebungs-Effekte an den vorhandenen Licht-/Kamera-/Umgebungs-Nodes.
/// Beim ersten Zugriff merkt sich der Applier die Ausgangswerte der Effekte je Node
/// und stellt "An" immer von diesem Stand her wieder her.
/// Nodes, die erst spaeter entstehen, zieht NodeAdded nach.
/// </summary>
public partial class GraphicsApplier : Node
{
    private const float ShadowMaxDistance = 80f;
    private const float CameraFarFactor = 1.15f;
    private const float DepthFogThin = 0.7f;
    private const float DepthTintDark = 0.75f;

    public override void _Ready()
    {
        UpdateService.MountInstalled();
        GraphicsSettings.Load();
        GameInput.Register();
        // The subscription comes after Load, so loading the saved values raises no Changed and
        // ApplyAll runs once below.
        GraphicsSettings.Changed += ApplyAll;
        GetTree().NodeAdded += OnNodeAdded;
        ApplyAll();
        if (DesktopWindowButtons.IsWanted)
            Callable.From(() => GetTree().Root.AddChild(new DesktopWindowButtons())).CallDeferred();
    }

    public override void _ExitTree()
    {
        // Only the settings event is detached; the tree's NodeAdded handler stays connected.
        GraphicsSettings.Changed -= ApplyAll;
    }

    private void ApplyAll()
    {
        var root = GetTree().Root;
        root.Scaling3DScale = GraphicsSettings.ResolutionScale;
        // Msaa levels map as 0 = off, 1 = 2x, 2 = 4x; any other value falls back to off.
        root.Msaa3D = GraphicsSettings.Msaa switch
        {
            1 => Viewport.Msaa.Msaa2X,
            2 => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Disabled,
        };
        Engine.MaxFps = GraphicsSettings.MaxFps;
        DisplayServer.WindowSetVsyncMode(GraphicsSettings.VSync
            ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled, 0);
        TranslationServer.SetLocale(GraphicsSettings.Language);
        DisplayModeController.Apply();
        // A full pass over the tree covers existing nodes; later ones arrive through OnNodeAdded.
        ApplyToTree(root);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Vollbild-Schalter per Hotkey; ein gehaltener Schalter (Echo) toggelt nicht wiederholt.
        if (@event.IsActionPressed("toggle_fullscreen")
            && !@event.IsEcho() && DisplayModeController.IsSupported)
        {
            // Routing through SetDisplay saves the mode and raises Changed, which reapplies it via
            // ApplyAll.
            GraphicsSettings.SetDisplay(GraphicsSettings.Display == DisplayMode.Fullscreen
                ? DisplayMode.Window : DisplayMode.Fullscreen);
            GetViewport().SetInputAsHandled();
        }
    }

    private void ApplyToTree(Node node)
    {
        ApplyToNode(node);
        foreach (Node child in node.GetChildren())
            ApplyToTree(child);
    }

    private void OnNodeAdded(Node node)
    {
        // Neu hinzugefuegte Nodes erst deferred anpassen, wenn sie fertig aufgebaut sind.
        if (node is DirectionalLight3D || node is WorldEnvironment || node is Camera3D)
            Callable.From(() => ApplyToNode(node)).CallDeferred();
    }

    /// <summary>
    /// Schatten, Sichtweite bzw. Umgebungs-Effekte je Node.
    /// </summary>
    private static void ApplyToNode(Node node)
    {
        // A deferred call can run after the node was freed, hence the validity check.
        if (!GodotObject.IsInstanceValid(node))
            return;
        switch (node)
        {
            case DirectionalLight3D light:
                // OBVERIO_NOSHADOW=1 forces shadows off regardless of the saved setting; Shadows
                // alone cannot re-enable them.
                light.ShadowEnabled = GraphicsSettings.Shadows && DebugEnv.Get("OBVERIO_NOSHADOW") != "1";
                light.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Orthogonal;
                light.DirectionalShadowMaxDistance = ShadowMaxDistance;
                break;
            case Camera3D camera:
                // The far plane sits 15% beyond the chosen view distance, e.g. 130 m * 1.15 =
                // 149.5 m.
                camera.Far = GraphicsSettings.ViewDistanceMeters * CameraFarFactor;
                break;
            case WorldEnvironment world:
                ApplySky(world);
                ApplyEffects(world);
                break;
        }
    }

    /// <summary>
    /// Wendet die Himmels-Einstellungen erneut auf die Umgebung "Sky3D" der aktuellen Welt an.
    /// </summary>
    public static void RefreshSky()
    {
        var node = WorldMap.Current?.GetNodeOrNull<WorldEnvironment>("Sky3D");
        if (node != null)
            ApplySky(node);
    }

    /// <summary>
    /// Pulls Sky3D's fog in to the chosen view distance, so the far plane stays hidden in it
    /// (as MediaCamera.WidenView pushes it out for flights).
    /// </summary>
    private static void ApplySky(WorldEnvironment node)
    {
        var sky = node.Get("sky").As<GodotObject>();
        if (sky == null)
            return;
        float view = GraphicsSettings.ViewDistanceMeters;
        sky.Set("fog_start", view * WorldMood.FogStartFactor);
        sky.Set("fog_end", view);
        sky.Set("fog_density", WorldMood.FogStrength / view);
    }

    /// <summary>
    /// Umgebungs-Effekte genau einmal merken — danach stellt der Applier "An" immer vom
    /// Ausgangsstand der Szene her, "Aus" schaltet alle ab.
    /// </summary>
    private static void ApplyEffects(WorldEnvironment node)
    {
        bool full = GraphicsSettings.Effects;
        var environment = node.Environment;
        // Without an Environment there is nothing to record, so the meta stays unset until one is
        // assigned.
        if (environment == null)
            return;

        // The starting values are recorded once per node; without this guard a second call with
        // Effects off would record false and "on" could never restore them.
        if (!node.HasMeta("fx_saved"))
        {
            node.SetMeta("fx_saved", true);
            node.SetMeta("fx_glow", environment.GlowEnabled);
            node.SetMeta("fx_ssao", environment.SsaoEnabled);
            node.SetMeta("fx_ssil", environment.SsilEnabled);
            node.SetMeta("fx_sdfgi", environment.SdfgiEnabled);
            node.SetMeta("fx_volumetric", environment.VolumetricFogEnabled);
        }

        // With Effects on, each effect returns to the scene's own starting state, so an effect the
        // scene had off stays off.
        environment.GlowEnabled = full && (bool)node.GetMeta("fx_glow");
        environment.SsaoEnabled = full && (bool)node.GetMeta("fx_ssao");
        environment.SsilEnabled = full && (bool)node.GetMeta("fx_ssil");
        environment.SdfgiEnabled = full && (bool)node.GetMeta("fx_sdfgi");
        environment.VolumetricFogEnabled = full && (bool)node.GetMeta("fx_volumetric");
    }
}
