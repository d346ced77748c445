using System;
using System.Collections.Generic;
using System.Linq;

namespace ObverioServer.Shared;

/// <summary>Settings of one war kind.</summary>
public sealed class GuildWarKindDef
{
    /// <summary>
    /// Matched against WarKind names ignoring case.
    /// </summary>
    public string Id { get; set; } = "";   // WarKind value
    public bool Enabled { get; set; }
    /// <summary>War duration by default and its floor/ceiling.</summary>
    public int DefaultMinutes { get; set; }     = 30;
    public int MinMinutes     { get; set; }     = 5;
    public int MaxMinutes     { get; set; }     = 120;
    /// <summary>Highest point limit that may be agreed.</summary>
    public int MaxPointLimit { get; set; } = 100000;
}

/// <summary>
/// The guild_war.json file: timings, rank changes and the war kinds.
/// </summary>
public sealed class GuildWarFile
{
    /// <summary>How long a challenge lives, in seconds.</summary>
    public int RequestSeconds { get; set; } = 300;
    /// <summary>How many minutes in advance a war is announced.</summary>
    public int AnnounceMinutes { get; set; } = 2;
    /// <summary>How many seconds there are to join the war.</summary>
    public int JoinSeconds { get; set; } = 30;
    /// <summary>Rank changes for a win, a draw and a loss (see <see cref="GuildWarRank"/>).</summary>
    public int RankWin { get; set; } = 10;
    public int RankDraw { get; set; } = 3;
    public int RankLoss { get; set; } = -5;
    /// <summary>Fewest members a guild needs in the war.</summary>
    public int MinFighters { get; set; } = 1;
    /// <summary>After how many minutes a war is forfeited.</summary>
    public int ForfeitMinutes { get; set; } = 5;
    /// <summary>Whether field kills give points by the level of the victim.</summary>
    public bool FieldKillPointsFromLevel { get; set; } = true;
    /// <summary>How many records to show in the history.</summary>
    public int HistoryShown { get; set; } = 10;

    public List<GuildWarKindDef> Kinds { get; set; } = [];
}

/// <summary>
/// Every getter clamps the file value, so a bad file never yields out-of-range timings or ranks.
/// </summary>
public static class GuildWarConfig
{
    private static GuildWarFile? _data;
    /// <summary>
    /// Loaded lazily on first use; Reload clears it so the next read loads the file again.
    /// </summary>
    private static GuildWarFile Data => _data ??= Load();

    private static GuildWarFile Load()
    {
        var file = DataFiles.Read<GuildWarFile>("guild_war.json");
        // With no kinds in the file, every WarKind is listed and only Field is enabled.
        if (file.Kinds == null || file.Kinds.Count == 0)
        {
            file.Kinds = Enum.GetValues<WarKind>().Select(kind =>
                new GuildWarKindDef { Id = kind.ToString(), Enabled = kind == WarKind.Field }).ToList();
        }
        return file;
    }

    /// <summary>Read again after a file change.</summary>
    public static void Reload() => _data = null;
    /// <summary>Replace the configuration (tests).</summary>
    public static void Override(GuildWarFile data) => _data = data;

    public static int RequestSeconds  => Math.Clamp(Data.RequestSeconds, 5, 3600);
    /// <summary>
    /// Minutes are clamped before being turned into seconds: 2 minutes give 120.
    /// </summary>
    public static int AnnounceSeconds => Math.Clamp(Data.AnnounceMinutes, 0, 60) * 60;
    public static int JoinSeconds     => Math.Clamp(Data.JoinSeconds, 1, 600);
    public static int RankWin         => Math.Clamp(Data.RankWin, 0, 100000);
    public static int RankDraw        => Math.Clamp(Data.RankDraw, 0, 100000);
    /// <summary>
    /// A loss can never raise the rank, and a win or draw never lowers it.
    /// </summary>
    public static int RankLoss        => Math.Clamp(Data.RankLoss, -100000, 0);
    public static int MinFighters     => Math.Clamp(Data.MinFighters, 1, 30);
    /// <summary>
    /// Clamped to 1..120 minutes: 5 gives 300 seconds.
    /// </summary>
    public static int ForfeitSeconds  => Math.Clamp(Data.ForfeitMinutes, 1, 120) * 60;
    public static bool FieldKillPointsFromLevel => Data.FieldKillPointsFromLevel;
    public static int HistoryShown    => Math.Clamp(Data.HistoryShown, 1, 50);

    public static IReadOnlyList<GuildWarKindDef> Kinds => Data.Kinds;
    public static GuildWarKindDef? Find(WarKind kind) =>
        Data.Kinds.FirstOrDefault(def => string.Equals(def.Id, kind.ToString(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// A kind missing from the file counts as disabled.
    /// </summary>
    public static bool Enabled(WarKind kind) => Find(kind)?.Enabled ?? false;
    public static int DefaultMinutes(WarKind kind) =>
        Math.Clamp(Find(kind)?.DefaultMinutes ?? 30, 1, 600);

    /// <summary>Checks the terms: the kind is enabled, the minutes are within bounds and the point
    /// limit is under the cap. <c>null</c> — valid.</summary>
    public static string? CheckTerms(WarKind kind, int minutes, int pointLimit)
    {
        GuildWarKindDef? def = Find(kind);
        if (def is null || !def.Enabled) return "war_kind_off";
        // The upper bound never drops below the lower one, so a file with MaxMinutes under
        // MinMinutes still allows MinMinutes itself.
        if (minutes < Math.Max(1, def.MinMinutes) || minutes > Math.Max(def.MinMinutes, def.MaxMinutes)) return "war_minutes";
        // A limit of 0 passes this check.
        if (pointLimit < 0 || pointLimit > Math.Max(0, def.MaxPointLimit)) return "war_points";
        return null;
    }
}
