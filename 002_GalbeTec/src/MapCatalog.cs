/*
 * Builds the category list and the per-category entries that the map editor offers for placement.
 * Categories come from the folder list in editor_catalog.json, deduplicated, followed by three
 * fixed categories. Entries for those fixed categories are generated from NPC kinds, monster data
 * and explore quests. Any other category scans every JSON folder with that category name for model
 * files. The JSON file is read again on every call to Categories or Entries.
 */
using Godot;
using System.IO;
using System.Linq;
using System.Collections.Generic;

public static class MapCatalog
{
    public const string CategoryNpc = "Figuren";
    public const string CategorySpawner = "Monster";
    public const string CategoryMarker = "Aufgaben";

    /// <summary>
    /// Compared against the lowercased extension, so "Tree.GLB" matches as well.
    /// </summary>
    private static readonly string[] ModelExtensions = { ".gltf", ".glb", ".tscn", ".scn" };

    public static List<string> Categories()
    {
        var names = DataFiles.Read<CatalogFile>("editor_catalog.json").Folders
            .Select(folder => folder.Category)
            .Distinct()
            .ToList();
        // Distinct covers only the categories from the file; the fixed three are appended
        // afterwards, so they always come last.
        names.Add(CategoryNpc);
        names.Add(CategorySpawner);
        names.Add(CategoryMarker);
        return names;
    }

    public static List<CatalogEntry> Entries(string category)
    {
        var entries = new List<CatalogEntry>();

        // Each fixed category returns early, so a JSON folder that uses the same category name is
        // never scanned.
        if (category == CategoryNpc)
        {
            foreach (NpcKind npc in System.Enum.GetValues<NpcKind>())
                entries.Add(new CatalogEntry(category, TKeys.Tr(DialogWindow.NpcNameKey(npc)), "npc", npc.ToString()));
            return entries;
        }

        if (category == CategorySpawner)
        {
            foreach (MonsterInfo monster in MonsterData.All)
                entries.Add(new CatalogEntry(category,
                    TKeys.Tr(monster.NameKey) + " (" + string.Format(TKeys.Tr("EDIT_LEVEL"), monster.Level) + ")",
                    "spawner", monster.Id));
            return entries;
        }

        if (category == CategoryMarker)
        {
            // Quests, die man dort annimmt.
            foreach (QuestInfo quest in QuestDatabase.All.Where(quest => quest.Type == QuestType.Explore))
                entries.Add(new CatalogEntry(category, TKeys.Tr(quest.TitleKey), "marker", quest.Id));
            return entries;
        }

        // Several folders may share a category; their models are concatenated in the order the
        // folders appear in the file.
        foreach (CatalogFolderDto folder in DataFiles.Read<CatalogFile>("editor_catalog.json").Folders)
        {
            if (folder.Category != category)
                continue;
            entries.AddRange(ModelsIn(folder));
        }

        return entries;
    }

    /// <summary>
    /// Lazy iterator: the directory is opened only when the sequence is enumerated, which AddRange
    /// does at once. A folder that cannot be opened yields no entries.
    /// </summary>
    private static IEnumerable<CatalogEntry> ModelsIn(CatalogFolderDto folder)
    {
        using var dir = DirAccess.Open(folder.Folder);
        if (dir == null)
            yield break;

        var files = from file in dir.GetFiles()
                    where ModelExtensions.Contains(Path.GetExtension(file).ToLowerInvariant())
                    orderby file
                    select file;
        foreach (string file in files)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            // With Short the id is the bare name without extension. Otherwise the folder string is
            // joined directly to the file name, so the folder value must already end with a
            // separator.
            yield return new CatalogEntry(folder.Category, name, folder.Type,
                folder.Short ? name : folder.Folder + file);
        }
    }
}
