namespace Obverio.Shared;

/// <summary>
/// Źródło danych tekstowych.
/// </summary>
public interface IDataSource
{
    /// <summary>
    /// Czyta zawartość pliku danych.
    /// </summary>
    string? ReadText(string file);
}
