using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Obverio.Shared.Catalog;
using Obverio.Shared.Protocol;

namespace Obverio.Game.Fishing;

/// <summary>
/// The fishing settings, read from fishing.json and cached until reset.
/// </summary>
public static class FishingData
{
    /// <summary>
    /// Both caches are filled lazily and cleared together by Reset.
    /// </summary>
    private static FishingFile? _file;
    private static Dictionary<string, (FishDto dto, FishState state)>? _byItem;

    /// <summary>The parsed file, read on first use.</summary>
    public static FishingFile File => _file ??= Load();

    /// <summary>The highest rod level there is, 1 when the file has none.</summary>
    public static int MaxRodLevel => File.RodLevels.Count == 0 ? 1 : File.RodLevels.Max(l => l.Level);

    /// <summary>
    /// The row for a level: the exact one, else the nearest, else a default
    /// with 10 points.
    /// </summary>
    public static RodLevelDto Level(int level)
    {
        // Nearest by absolute distance; on a tie the lower level wins, because the list is sorted
        // in Load and OrderBy is stable.
        return File.RodLevels.FirstOrDefault(l => l.Level == level)
               ?? File.RodLevels.OrderBy(l => Math.Abs(l.Level - level)).FirstOrDefault()
               ?? new RodLevelDto { Level = level, Points = 10 };
    }

    /// <summary>The row for a rod kind, or <c>null</c> for anything that is not one.</summary>
    public static RodDto? Rod(string itemId)
    {
        return File.Rods.FirstOrDefault(r => r.Item == itemId);
    }

    /// <summary>The bait's row, or <c>null</c> when the name is not bait.</summary>
    public static BaitDto? Bait(string itemId)
    {
        return File.Baits.FirstOrDefault(b => b.Item == itemId);
    }

    /// <summary>True when <paramref name="itemId"/> is bait and casting will eat one.</summary>
    public static bool IsBait(string itemId)
    {
        return Bait(itemId) != null;
    }

    /// <summary>The catch row for <paramref name="itemId"/>, or <c>null</c> when the catch table has none.</summary>
    public static CatchDto? Catch(string itemId)
    {
        return File.Catches.FirstOrDefault(c => c.Item == itemId);
    }

    /// <summary>
    /// The <see cref="FishDto">fish row</see> and which form <paramref name="itemId"/> is in;
    /// no row and <c>None</c> for anything else.
    /// </summary>
    public static (FishDto? Fish, FishState KindOf) FishOf(string itemId)
    {
        _byItem ??= BuildIndex();
        // A null id skips the lookup, which would throw on a null key.
        return itemId != null && _byItem.TryGetValue(itemId, out var hit) ? hit : (null, FishState.None);
    }

    /// <summary>
    /// The rarity tier of a caught item, 0 for anything the table does not catch.
    /// </summary>
    public static int RarityOf(string itemId)
    {
        return Catch(itemId)?.Rarity ?? 0;
    }

    private static Dictionary<string, (FishDto, FishState)> BuildIndex()
    {
        var index = new Dictionary<string, (FishDto, FishState)>();
        foreach (var dto in File.Fish)
        {
            // A repeated name keeps its last row, and a name appearing once in
            // each column is whatever the assignments leave after all three.
            index[dto.Live] = (dto, FishState.Live);
            // Dead and grilled overwrite the live entry when a row reuses the same id.
            index[dto.Dead] = (dto, FishState.Dead);
            index[dto.Grilled] = (dto, FishState.Grilled);
        }
        return index;
    }

    /// <summary>
    /// Reads the file and sorts the rod levels by level.
    /// </summary>
    private static FishingFile Load()
    {
        var file = DataFiles.Read<FishingFile>("fishing.json");
        // Sorted once here so nearest-level ties in Level resolve to the lower level.
        file.RodLevels.Sort((a, b) => a.Level.CompareTo(b.Level));
        return file;
    }

    /// <summary>
    /// Drops the cache, using the given file or reading the file again on next use.
    /// </summary>
    public static void Reset(FishingFile? file = null)
    {
        // Passing null makes File read fishing.json again on next use; the item index is rebuilt
        // from whichever file is current.
        _file = file;
        _byItem = null;
    }
}
