using Godot;

/// <summary>Setzt Vollbild oder Fenster nach den Grafikeinstellungen.</summary>
public static class DisplayModeController
{
    /// <summary>Nicht auf Mobilgeräten und im Web.</summary>
    public static bool IsSupported { get => !OS.HasFeature("mobile") && !OS.HasFeature("web"); }

    const float WindowScreenShare = 0.8f;
    static readonly Vector2I WindowMaxSize = new(1280, 720);
    static readonly Vector2I WindowMinSize = new(960, 540);

    public static void Apply()
    {
        var wanted = GraphicsSettings.Display;
        // Die Debug-Variable überschreibt die Einstellung.
        var debugMode = OS.IsDebugBuild() ? DebugEnv.Get("OBVERIO_FORCEDISPLAY") : "";
        // Values other than "fullscreen" or "window" are ignored and the saved setting applies.
        if (debugMode == "fullscreen") wanted = DisplayMode.Fullscreen;
        else if (debugMode == "window") wanted = DisplayMode.Window;
        // The override is read first so that the editor check below can see it.
        if (!IsSupported || DisplayServer.GetName() == "headless" || IsMovieRun()) return;
        // Im Editorlauf das Fenster lassen, wie es ist — außer die Debug-Variable verlangt einen Modus.
        if (debugMode == "" && OS.HasFeature("editor")) return;

        var mode = DisplayServer.WindowGetMode();
        if (wanted == DisplayMode.Fullscreen)
        {
            if (mode != DisplayServer.WindowMode.Fullscreen)
                DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        }
        else if (mode != DisplayServer.WindowMode.Windowed)
        {
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
            // The border flag is only cleared when actually switching to windowed.
            DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, false);
            FitWindow();
        }
        if (DebugEnv.Get("OBVERIO_TIMING") == "1" || debugMode != "")
            GD.Print($"[Display] Modus {DisplayServer.WindowGetMode()} Größe {DisplayServer.WindowGetSize()}"
                + $" Rahmen {!DisplayServer.WindowGetFlag(DisplayServer.WindowFlags.Borderless)}");
    }

    /// <summary>Im --write-movie-Lauf bleibt das Fenster unverändert.</summary>
    static bool IsMovieRun()
    {
        foreach (var arg in OS.GetCmdlineArgs())
            if (arg == "--write-movie") return true;
        return false;
    }

    /// <summary>Zentriert das Fenster auf 80 % der nutzbaren Bildschirmfläche — höchstens 1280x720,
    /// mindestens 960x540, aber nie größer als der Bildschirm.</summary>
    static void FitWindow()
    {
        var usable = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen());
        // 80 % of the usable area, capped at 1280x720: 1920x1080 gives 1536x864, capped to
        // 1280x720; 1280x800 gives 1024x640.
        var size = new Vector2I(Mathf.Min(WindowMaxSize.X, (int)(usable.Size.X * WindowScreenShare)),
            Mathf.Min(WindowMaxSize.Y, (int)(usable.Size.Y * WindowScreenShare)));
        // Raised to at least 960x540 and then limited to the screen, so a screen smaller than the
        // minimum still fits.
        size = new Vector2I(Mathf.Min(Mathf.Max(size.X, WindowMinSize.X), usable.Size.X),
            Mathf.Min(Mathf.Max(size.Y, WindowMinSize.Y), usable.Size.Y));
        DisplayServer.WindowSetSize(size);
        // Centres within the usable area, which excludes taskbars.
        DisplayServer.WindowSetPosition(usable.Position + (usable.Size - size) / 2);
    }
}
