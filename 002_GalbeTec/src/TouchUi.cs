/*
 * Converts physical millimetres into viewport pixels so touch targets keep a steady size on any
 * screen, and reports screen-edge insets in the same viewport units. PxPerMm uses the screen's
 * DPI, or a debug override, and rescales window pixels by the visible-rect height over the window
 * height. When the DPI is too low to trust on a touch device, it assumes a fixed phone height
 * instead. SafeInsets draws on the same scale. A static list of registered controls, each removed
 * when it leaves the tree, lets IsOnZone tell whether a point lies on one of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;

/// <summary>Sizing for touch screens: converts millimetres to viewport pixels,
/// reports safe-area insets and keeps a list of controls that own touches.</summary>
public static class TouchUi
{
    public const float TargetMm = 9f;
    private const float EdgeMm = 2.5f;
    private const float MinPlausibleDpi = 100f;
    private const float AssumedPhoneHeightMm = 66f;

    /// <summary>
    /// Null until Active is first read; the result is then cached and never recomputed.
    /// </summary>
    private static bool? _active;

    public static bool Active
    {
        get
        {
            if (!_active.HasValue)
            {
                // Touch mode means a mobile or mobile-web feature tag, or a "--touch" user
                // argument on the command line.
                bool active = OS.HasFeature("mobile") || OS.HasFeature("web_android") || OS.HasFeature("web_ios")
                    || Array.IndexOf(OS.GetCmdlineUserArgs(), "--touch") >= 0;
                _active = active;
                return active;
            }
            return _active.GetValueOrDefault();
        }
    }

    private static Viewport? Root => (Engine.GetMainLoop() as SceneTree)?.Root;

    public static float PxPerMm
    {
        get
        {
            Viewport? root = Root;
            // Without a scene tree there is nothing to measure, so a fixed 4 px per mm is
            // returned.
            if (root == null) return 4f;

            float visibleHeight = root.GetVisibleRect().Size.Y;
            // The floor of 1 keeps a zero-height window from dividing by zero.
            float windowHeight = Mathf.Max(1, DisplayServer.WindowGetSize(0).Y);
            float? debug = DebugDpi();
            // A valid OBVERIO_DPI override replaces the DPI the screen reports.
            float dpi = debug.HasValue ? debug.GetValueOrDefault() : DisplayServer.ScreenGetDpi(-1);

            // For example, a reported 72 DPI on touch with a visible height of 720 gives 720 / 66
            // ≈ 10.9 px/mm.
            if (dpi < MinPlausibleDpi && Active) return visibleHeight / AssumedPhoneHeightMm;
            // For example, 326 DPI gives 12.83 window px/mm; with visible height 720 and window
            // height 1440, that scales to about 6.42 viewport px/mm.
            return dpi / 25.4f * visibleHeight / windowHeight;
        }
    }

    public static float Mm(float mm) => mm * PxPerMm;

    public static float Target => Mm(TargetMm);

    public static (float, float, float, float) SafeInsets()
    {
        // Non-touch sessions get no insets at all, not even the edge margin.
        if (!Active || Root == null) return (0f, 0f, 0f, 0f);

        Vector2I window = DisplayServer.WindowGetSize(0);
        Vector4? debug = DebugSafeArea();
        Vector4 insets = debug.HasValue ? debug.GetValueOrDefault() : PhysicalInsets(window);
        // Insets come in window pixels and are converted to viewport units, the same ratio PxPerMm
        // uses.
        float scale = Root.GetVisibleRect().Size.Y / Mathf.Max(1, window.Y);
        float edge = Mm(EdgeMm);

        // Each side gets at least 2.5 mm, even where the device reports no cutout.
        return (Mathf.Max(edge, insets.X * scale), Mathf.Max(edge, insets.Y * scale),
            Mathf.Max(edge, insets.Z * scale), Mathf.Max(edge, insets.W * scale));
    }

    private static Vector4 PhysicalInsets(Vector2I window)
    {
        Rect2I safe = DisplayServer.GetDisplaySafeArea();
        // A safe area that is empty or larger than the window is ignored, and no insets are
        // applied.
        if (safe.Size.X <= 0 || safe.Size.Y <= 0 || safe.Size.X > window.X || safe.Size.Y > window.Y)
            return Vector4.Zero;

        // Components run left, top, right, bottom, and the SafeInsets tuple keeps that order.
        return new Vector4(
            Mathf.Max(0, safe.Position.X),
            Mathf.Max(0, safe.Position.Y),
            Mathf.Max(0, window.X - safe.End.X),
            Mathf.Max(0, window.Y - safe.End.Y));
    }

    private static float? DebugDpi()
    {
        // The !(dpi > 0f) test rejects zero, negatives and NaN alike.
        if (!float.TryParse(DebugEnv.Get("OBVERIO_DPI"), NumberStyles.Float, CultureInfo.InvariantCulture, out float dpi) || !(dpi > 0f))
            return null;
        return dpi;
    }

    private static Vector4? DebugSafeArea()
    {
        // OBVERIO_SAFEAREA must hold exactly four comma-separated invariant-culture numbers; any bad
        // part discards the whole override.
        string[] parts = DebugEnv.Get("OBVERIO_SAFEAREA").Split(',', StringSplitOptions.None);
        if (parts.Length != 4) return null;

        float[] values = new float[4];
        for (int i = 0; i < 4; i++)
        {
            if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return null;
        }
        // These values are treated as window pixels, just like PhysicalInsets, and are scaled the
        // same way.
        return new Vector4(values[0], values[1], values[2], values[3]);
    }

    public static void RegisterZone(Control control)
    {
        Zones.Add(control);
        // Registering the same control twice adds two entries and two removal handlers.
        control.TreeExiting += () => Zones.Remove(control);
    }

    public static bool IsOnZone(Vector2 position)
    {
        foreach (Control zone in Zones)
        {
            // Freed or hidden zones are skipped, and the test uses the control's global rectangle.
            if (GodotObject.IsInstanceValid(zone) && zone.IsVisibleInTree() && zone.GetGlobalRect().HasPoint(position))
                return true;
        }
        return false;
    }

    private static readonly List<Control> Zones = new();
}
