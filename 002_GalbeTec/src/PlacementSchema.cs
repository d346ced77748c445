/*
 * Data shapes for the placement catalog: the file's folder list, one folder's settings, and each
 * resulting catalog entry.
 */
using System.Collections.Generic;

public sealed class CatalogFolderDto
{
    public string Folder { get; set; }
    public bool Short { get; set; }
    /// <summary>
    /// A folder without a type counts as "prop".
    /// </summary>
    public string Type { get; set; } = "prop";
    public string Category { get; set; }
}

public sealed class CatalogFile
{
    public List<CatalogFolderDto> Folders { get; set; } = new();
}

public sealed record CatalogEntry(string Category, string Name, string Type, string Id);
