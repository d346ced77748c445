using Godot;

/// <summary>
/// Lokal gespeicherte Spieleinstellungen.
/// </summary>
public static class GameplaySettings
{
    const string SettingsPath = "user://settings.cfg";
    const string Section = "gameplay";
    static bool _loaded;

    /// <summary>Namen von Gegenständen immer einblenden.</summary>
    public static bool ShowItemNames { get; private set; }

    /// <summary>Nach jeder Änderung ausgelöst, damit bereits angezeigte Beschriftungen nachziehen.</summary>
    public static event System.Action Changed;

    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        var cfg = new ConfigFile();
        // Without a readable file the value stays false.
        if (cfg.Load(SettingsPath) == Error.Ok)
            ShowItemNames = (bool)cfg.GetValue(Section, "show_item_names", false);
        // Die Debug-Variable überschreibt die gespeicherte Wahl.
        var env = DebugEnv.Get("OBVERIO_ITEMNAMES");
        // Any non-empty value other than "1" turns names off.
        if (env.Length > 0) ShowItemNames = env == "1";
    }

    /// <summary>Setzt die Wahl und speichert sie in der Einstellungsdatei.</summary>
    public static void SetShowItemNames(bool show)
    {
        Load(); // zuerst laden, damit ein späteres Load die Wahl nicht überschreibt
        ShowItemNames = show;
        var cfg = new ConfigFile();
        // Reload first so the audio section in the same file is kept.
        cfg.Load(SettingsPath);
        cfg.SetValue(Section, "show_item_names", show);
        cfg.Save(SettingsPath);
        Changed?.Invoke();
    }
}
