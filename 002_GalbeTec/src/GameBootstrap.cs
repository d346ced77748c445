using Godot;

/// <summary>
/// Verdrahtung des Godot-Clients mit den Ports aus Obverio.Shared. Beim Laden des Moduls werden
/// Datenquelle und Protokollausgabe gesetzt.
/// </summary>
public static class GameBootstrap
{
    /// <summary>Erst beim ersten Zugriff an Godots Zufallsgenerator gebunden.</summary>
    static IRandom _random;

    /// <summary>
    /// Runs when the assembly loads, before any code reads DataStore or GameLog.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        DataStore.Source = new GodotDataSource();
        GameLog.Warning = message => GD.PushWarning(message);
        GameLog.Error = message => GD.PushError(message);
    }

    /// <summary>Godot-RandomNumberGenerator als Shared-IRandom.</summary>
    public static IRandom Random => _random ??= new RandomNumberGenerator().AsRandom();

    /// <summary>Wandelt den Shared-Wert in Godots Color.</summary>
    public static Color ToGodot(this Rgb color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// The wrapper keeps the given generator, so seed and state stay shared with it.
    /// </summary>
    public static IRandom AsRandom(this RandomNumberGenerator rng) => new GodotRandom(rng);

    sealed class GodotRandom : IRandom
    {
        readonly RandomNumberGenerator _rng;
        public GodotRandom(RandomNumberGenerator rng) { _rng = rng; }
        /// <summary>
        /// RandiRange includes both min and max.
        /// </summary>
        public int Range(int min, int max) => _rng.RandiRange(min, max);
        public float Next() => _rng.Randf();
    }
}
