namespace Obverio.Shared;

/// <summary>Datenzugriff innerhalb von Obverio.Shared;
/// der Host setzt die Quelle beim Start (Spiel: GameBootstrap, Server: Program).</summary>
public static class DataStore
{
    private static IDataSource? _source;
    public static IDataSource Source
    {
        // Any access before the host sets the source throws rather than returning null.
        get => _source ?? throw new InvalidOperationException("DataStore.Source ist nicht gesetzt (Spiel: GameBootstrap, Server: Program).");
        set => _source = value;
    }
}
