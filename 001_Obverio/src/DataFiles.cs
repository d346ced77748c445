/*
 * Provides teleporter destinations and prices, loaded lazily from teleporter.json through
 * DataFiles.Read and cached in one static field. Reload clears that cache and Override swaps in an
 * in-memory file. Find, Levels and Check each apply the same order of rules: origin level first,
 * then reachability, then the enabled entries in file order. Check turns a destination into an
 * arrival point through MapPortals.Arrival after testing the price against the given gold.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

public sealed class TeleporterDestinationDto
{
	public int Level { get; set; }
	public int Portal { get; set; }
	public bool Enabled { get; set; } = true;
}

public sealed class TeleporterFile
{
	public long Price { get; set; } = 1;
	public List<TeleporterDestinationDto> Destinations { get; set; } = new();
}

public static class TeleporterRules
{
	public const float TownX = 0f;
	public const float TownZ = 11f;

	private static TeleporterFile? _data;
	/// <summary>
	/// The file is read on first access only; after Reload the next access reads it again.
	/// </summary>
	private static TeleporterFile Data => _data ??= DataFiles.Read<TeleporterFile>("teleporter.json");

	public static void Reload() => _data = null;
	public static void Override(TeleporterFile file) => _data = file;

	/// <summary>
	/// A negative configured price clamps to 0, so with Price -5 every gold amount, including 0,
	/// passes the check in Check.
	/// </summary>
	public static long Price => Math.Max(0, Data.Price);

	public static bool Reachable(int level)
		=> MapLevels.PortalTargetAllowed(level)
		&& level != MapLevels.GmIsland
		&& !BlackKingdomSite.Is(level);

	private static readonly TeleporterDestinationDto DesertHome = new() { Level = 1, Enabled = true, Portal = -1 };

	public static TeleporterDestinationDto? Find(int level, int fromLevel = 0)
	{
		// Origin rules come before reachability and file contents: from DesertSite.Level only
		// level 1 resolves, to DesertHome, and from level 2 nothing does.
		if (fromLevel == DesertSite.Level) return level == 1 ? DesertHome : null;
		if (fromLevel == 2) return null;
		if (!Reachable(level)) return null;
		// The first enabled entry for a level wins, and later duplicates are ignored.
		foreach (var destination in Data.Destinations)
			if (destination.Level == level && destination.Enabled) return destination;
		return null;
	}

	public static List<int> Levels(int fromLevel = 0)
	{
		var result = new List<int>();
		if (fromLevel == DesertSite.Level)
		{
			result.Add(1);
			return result;
		}
		if (fromLevel == 2) return result;
		foreach (var destination in Data.Destinations)
			if (destination.Enabled && Reachable(destination.Level) && !result.Contains(destination.Level)) result.Add(destination.Level);
		return result;
	}

	public static TeleportCheck Check(KingdomId kingdom, int level, long gold, out float x, out float z, int fromLevel = 0)
	{
		// The outputs are zeroed first so that the Closed and NoGold results report (0, 0).
		x = 0;
		z = 0;
		var destination = Find(level, fromLevel);
		if (destination is null) return TeleportCheck.Closed;
		if (gold < Price) return TeleportCheck.NoGold;
		(x, z) = MapPortals.Arrival(kingdom, level, level == 1 ? destination.Portal : Math.Max(0, destination.Portal));
		return TeleportCheck.Ok;
	}
}
