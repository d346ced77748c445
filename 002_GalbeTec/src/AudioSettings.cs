using Godot;

/// <summary>Lautstärke pro Kanal; gilt sofort und wird nur lokal gespeichert.
/// Einstellbar sind Gesamt, Musik und Effekte.</summary>
public static class AudioSettings
{
    /// <summary>Musik-Bus im AudioServer; liegt neben dem fest angelegten «Master».</summary>
    public const string MusicBus = "Music";
    public const string SfxBus = "SFX";
    private const string SettingsPath = "user://settings.cfg";
    private const string Section = "audio";
    private static bool _loaded;

    public static float Master { get; private set; } = 0.8f;
    public static float Music { get; private set; } = 0.5f;
    public static float Effects { get; private set; } = 0.9f;
    /// <summary>Schaltet den Master-Bus stumm.</summary>
    public static bool Muted { get; private set; }

    /// <summary>Wird nach jeder gespeicherten Änderung ausgelöst.</summary>
    public static event System.Action Changed;

    /// <summary>Legt die Busse an und setzt die gespeicherte Lautstärke; wirkt nur beim ersten Aufruf.</summary>
    public static void Load()
    {
        // Only the first call reads the file; after that the in-memory values count, so a later
        // Load cannot undo a setter.
        if (_loaded) return;
        _loaded = true;
        var cfg = new ConfigFile();
        if (cfg.Load(SettingsPath) == Error.Ok)
        {
            // ConfigFile reads numbers back as double, so unbox as double before narrowing to
            // float; the clamp keeps a hand-edited file within 0..1.
            Master = Mathf.Clamp((float)(double)cfg.GetValue(Section, "master", Master), 0f, 1f);
            Music = Mathf.Clamp((float)(double)cfg.GetValue(Section, "music", Music), 0f, 1f);
            Effects = Mathf.Clamp((float)(double)cfg.GetValue(Section, "effects", Effects), 0f, 1f);
            // Read only when the file loaded; otherwise the property defaults above stay and are
            // pushed to the buses by Apply.
            Muted = (bool)cfg.GetValue(Section, "muted", false);
        }
        Apply();
    }

    public static void SetMaster(float value)
    {
        Master = Mathf.Clamp(value, 0f, 1f);
        Save("master", Master);
    }

    public static void SetMusic(float value)
    {
        Music = Mathf.Clamp(value, 0f, 1f);
        Save("music", Music);
    }

    public static void SetEffects(float value)
    {
        Effects = Mathf.Clamp(value, 0f, 1f);
        Save("effects", Effects);
    }

    public static void SetMuted(bool muted)
    {
        // Without this, a later Load would replace the chosen value with the stored one.
        Load(); // gespeicherte Werte zuerst laden
        Muted = muted;
        Save("muted", muted);
    }

    private static void Save(string key, Variant value)
    {
        // Buses change even if writing the file fails.
        Apply();
        var cfg = new ConfigFile();
        // Reload first so other keys and sections sharing settings.cfg, such as "gameplay", are
        // kept when saving.
        cfg.Load(SettingsPath); // Fehler ignorieren; fehlende Sektion wird von SetValue angelegt
        cfg.SetValue(Section, key, value);
        cfg.Save(SettingsPath);
        Changed?.Invoke();
    }

    /// <summary>Schiebt die drei Werte in die Busse.</summary>
    public static void Apply()
    {
        // Master and mute are set before the other buses are looked up or created.
        SetBus(0, Master); // Bus 0 ist immer «Master»
        AudioServer.SetBusMute(0, Muted);
        SetBus(EnsureBus(MusicBus), Music);
        SetBus(EnsureBus(SfxBus), Effects);
    }

    /// <summary>Liefert den Index des Busses; fehlt er noch, wird er angelegt und an «Master» geleitet.</summary>
    public static int EnsureBus(string name)
    {
        int index = AudioServer.GetBusIndex(name);
        if (index >= 0) return index;

        AudioServer.AddBus();
        // AddBus appends at the end, so the new bus is the last index.
        index = AudioServer.BusCount - 1;
        AudioServer.SetBusName(index, name);
        // Routed to Master so the master volume and mute also cover music and effects.
        AudioServer.SetBusSend(index, "Master");
        return index;
    }

    private static void SetBus(int index, float linear)
    {
        // LinearToDb(0) is negative infinity, so near-silence is pinned to -80 dB; for example 0.5
        // gives about -6 dB.
        AudioServer.SetBusVolumeDb(index, linear <= 0.001f ? -80f : Mathf.LinearToDb(linear));
    }
}
