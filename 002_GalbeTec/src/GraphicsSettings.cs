/*
 * Keeps the process-wide graphics options as static properties, reads them from a config file and
 * writes the whole set back after each change. Each setter clamps or checks its input where
 * needed, then calls Commit, which recomputes the matching quality preset, saves every value and
 * raises Changed so subscribers can reapply them. Load must run before the values are read; until
 * then the property initializers apply, and they equal the Medium row. Choosing a preset
 * overwrites its seven fields but keeps VSync, language and display mode.
 */
using System;
using Godot;

/// <summary>
/// Grafik-Einstellungen: Aufloesung (Render-Skalierung), Qualitaetsstufen, Schatten,
/// Sichtweite, Effekte, MSAA, FPS-Grenze, VSync, Sprache und Vollbild. Gespeichert in
/// user://settings.cfg, Abschnitt "graphics"; der GraphicsApplier holt die Aenderungen
/// ueber Changed ab.
/// </summary>
public static class GraphicsSettings
{
    /// <summary>MSAA-Werte 0-2 = Aus/2x/4x.</summary>
    public const int MaxMsaaLevel = 2;

    private const string FilePath = "user://settings.cfg";
    private const string Section = "graphics";

    /// <summary>
    /// Raised without arguments after the file is written, so handlers read the new values from the
    /// properties.
    /// </summary>
    public static event Action Changed;

    public static QualityPreset Preset { get; private set; } = QualityPreset.Medium;
    public static float ResolutionScale { get; private set; } = 0.8f;
    public static bool Shadows { get; private set; } = true;
    public static bool Effects { get; private set; }

    /// <summary>MSAA-Stufe innerhalb von <see cref="MaxMsaaLevel"/> (Aus/2x/4x).</summary>
    public static int Msaa { get; private set; }

    /// <summary>FPS-Grenze; 0 = unbegrenzt (Stufen siehe <see cref="FpsOptions"/>).</summary>
    public static int MaxFps { get; private set; } = 60;

    /// <summary>Sichtweiten-Stufe, Index in <see cref="ViewDistances"/> (Meter).</summary>
    public static int ViewDistance { get; private set; } = 1;

    /// <summary>Sichtweite der aktuellen Stufe in Metern.</summary>
    public static float ViewDistanceMeters => ViewDistances[ViewDistance];

    /// <summary>Sichtweiten je Stufe (Meter).</summary>
    public static readonly float[] ViewDistances = { 80f, 130f, 200f };

    /// <summary>FPS-Stufen: 30/45/60/unbegrenzt.</summary>
    public static readonly int[] FpsOptions = { 30, 45, 60, 0 };

    /// <summary>Wolken an/aus.</summary>
    public static bool Clouds { get; private set; } = true;

    public static bool VSync { get; private set; } = true;

    /// <summary>Aktive Sprache (Code aus <see cref="LanguageCodes"/>).</summary>
    public static string Language { get; private set; } = "en";

    public static DisplayMode Display { get; private set; } = DisplayMode.Fullscreen;

    /// <summary>
    /// Both language arrays hold 18 entries in the same order, for example "de" and "Deutsch" at
    /// index 0.
    /// </summary>
    public static readonly string[] LanguageCodes =
    {
        "de",
        "en",
        "fr",
        "es",
        "pl",
        "tr",
        "ru",
        "vi",
        "ar",
        "zh_TW",
        "hi",
        "pt_BR",
        "sw",
        "id",
        "th",
        "tl",
        "ja",
        "ko",
    };

    public static readonly string[] LanguageNames =
    {
        "Deutsch",
        "English",
        "Français",
        "Español",
        "Polski",
        "Türkçe",
        "Русский",
        "Tiếng Việt",
        "العربية",
        "繁體中文",
        "हिन्दी",
        "Português (BR)",
        "Kiswahili",
        "Bahasa Indonesia",
        "ไทย",
        "Filipino",
        "日本語",
        "한국어",
    };

    /// <summary>
    /// The View field is an index into ViewDistances, not a distance in meters.
    /// </summary>
    private record PresetValues(float Scale, bool Shadows, bool Effects, int Msaa, int Fps, int View, bool Clouds);

    /// <summary>
    /// Rows are indexed by the QualityPreset value cast to int, both when a preset is applied and
    /// when DetectPreset returns (QualityPreset)i. For example, row 1 gives scale 0.8, shadows, no
    /// effects, no MSAA, 60 FPS, view index 1 (130 m) and clouds.
    /// </summary>
    private static readonly PresetValues[] Presets =
    {
        new(0.6f, false, false, 0, 30, 0, false),
        new(0.8f, true, false, 0, 60, 1, true),
        new(1f, true, true, 1, 60, 2, true),
    };

    public static void Load()
    {
        var file = new ConfigFile();
        // A missing or unreadable file takes the default path, which sets values but does not save
        // them or raise Changed.
        if (file.Load(FilePath) != Error.Ok)
        {
            var preset = OS.HasFeature("mobile") ? QualityPreset.Low : QualityPreset.Medium;
            Assign(Presets[(int)preset]);
            VSync = true;
            Language = DetectLanguage();
            Preset = preset;
            return;
        }

        // The stored double is narrowed to float and clamped; a stored 0.3 becomes 0.5, which
        // matches no preset row.
        ResolutionScale = Mathf.Clamp(
            (float)file.GetValue(Section, "resolution_scale", 0.8f).AsDouble(),
            0.5f,
            1f
        );
        Shadows = (bool)file.GetValue(Section, "shadows", true);
        Effects = (bool)file.GetValue(Section, "effects", false);
        Msaa = Mathf.Clamp((int)file.GetValue(Section, "msaa", 0), 0, MaxMsaaLevel);
        // The FPS value is used as stored; a value outside FpsOptions, such as 90, only makes
        // DetectPreset report Custom.
        MaxFps = (int)file.GetValue(Section, "max_fps", 60);
        ViewDistance = Mathf.Clamp((int)file.GetValue(Section, "view_distance", 1), 0, ViewDistances.Length - 1);
        Clouds = (bool)file.GetValue(Section, "clouds", true);
        VSync = (bool)file.GetValue(Section, "vsync", true);
        // Only a stored 1 maps to Window; any other number falls back to Fullscreen.
        Display = (int)file.GetValue(Section, "display_mode", (int)DisplayMode.Fullscreen) == 1
            ? DisplayMode.Window
            : DisplayMode.Fullscreen;
        // The detected language is only the default for a missing key; a stored code not in
        // LanguageCodes becomes "en".
        var language = (string)file.GetValue(Section, "language", DetectLanguage());
        Language = Array.IndexOf(LanguageCodes, language) >= 0 ? language : "en";
        // The preset itself is never saved, so it is always derived from the loaded values.
        Preset = DetectPreset();
    }

    public static void ApplyPreset(QualityPreset preset)
    {
        // Custom names no row of values, so it is ignored without saving or raising Changed.
        if (preset == QualityPreset.Custom)
            return;
        Assign(Presets[(int)preset]);
        Commit();
    }

    public static void SetResolutionScale(float value)
    {
        ResolutionScale = Mathf.Clamp(value, 0.5f, 1f);
        Commit();
    }

    public static void SetShadows(bool value)
    {
        Shadows = value;
        Commit();
    }

    public static void SetEffects(bool value)
    {
        Effects = value;
        Commit();
    }

    public static void SetMsaa(int level)
    {
        Msaa = Mathf.Clamp(level, 0, MaxMsaaLevel);
        Commit();
    }

    public static void SetMaxFps(int fps)
    {
        MaxFps = fps;
        Commit();
    }

    public static void SetViewDistance(int index)
    {
        ViewDistance = Mathf.Clamp(index, 0, ViewDistances.Length - 1);
        Commit();
    }

    public static void SetClouds(bool value)
    {
        Clouds = value;
        Commit();
    }

    public static void SetVSync(bool value)
    {
        VSync = value;
        Commit();
    }

    public static void SetDisplay(DisplayMode mode)
    {
        Display = mode;
        Commit();
    }

    public static void SetLanguage(string code)
    {
        // Unknown codes are dropped silently, with no save and no Changed event.
        if (Array.IndexOf(LanguageCodes, code) < 0)
            return;
        Language = code;
        Commit();
    }

    private static void Assign(PresetValues values)
    {
        ResolutionScale = values.Scale;
        Shadows = values.Shadows;
        Effects = values.Effects;
        Msaa = values.Msaa;
        MaxFps = values.Fps;
        ViewDistance = values.View;
        Clouds = values.Clouds;
    }

    /// <summary>Preset "Custom", sobald die Werte keiner Stufe mehr entsprechen.</summary>
    private static QualityPreset DetectPreset()
    {
        // The first matching row wins; the scale is compared approximately because it may come
        // back from the file as a narrowed double.
        for (var i = 0; i < Presets.Length; i++)
        {
            var values = Presets[i];
            if (
                Mathf.IsEqualApprox(values.Scale, ResolutionScale)
                && values.Shadows == Shadows
                && values.Effects == Effects
                && values.Msaa == Msaa
                && values.Fps == MaxFps
                && values.View == ViewDistance
                && values.Clouds == Clouds
            )
                return (QualityPreset)i;
        }
        return QualityPreset.Custom;
    }

    /// <summary>
    /// The full locale is tried first, so "pt_BR" matches directly; "de_AT" misses, then its
    /// language part "de" matches; "zh_CN" fails both steps, since only "zh_TW" is listed, and
    /// gives "en".
    /// </summary>
    private static string DetectLanguage()
    {
        var locale = OS.GetLocale();
        if (Array.IndexOf(LanguageCodes, locale) >= 0)
            return locale;
        var language = OS.GetLocaleLanguage();
        var index = Array.IndexOf(LanguageCodes, language);
        return index >= 0 ? LanguageCodes[index] : "en";
    }

    private static void Commit()
    {
        // The preset is recomputed before the event, so handlers already see Custom or the
        // matching level.
        Preset = DetectPreset();
        Save();
        Changed?.Invoke();
    }

    private static void Save()
    {
        // Built from an empty ConfigFile, so the written file holds only the keys set below.
        var file = new ConfigFile();
        file.SetValue(Section, "resolution_scale", ResolutionScale);
        file.SetValue(Section, "shadows", Shadows);
        file.SetValue(Section, "effects", Effects);
        file.SetValue(Section, "msaa", Msaa);
        file.SetValue(Section, "max_fps", MaxFps);
        file.SetValue(Section, "view_distance", ViewDistance);
        file.SetValue(Section, "clouds", Clouds);
        file.SetValue(Section, "vsync", VSync);
        file.SetValue(Section, "display_mode", (int)Display);
        file.SetValue(Section, "language", Language);
        file.Save(FilePath);
    }
}
