using System.Collections.Generic;
using System.Linq;

namespace ObverioServer.Shared;

/// <summary>
/// A guild's skill level, the points put into each skill, its mana and its war rank points.
/// Each level gives one point to put into a skill.
/// </summary>
public sealed class GuildSkillState
{
    public int Level { get; set; }
    public long Mana { get; set; }
    public long RankPoints { get; set; }
    /// <summary>Points put into each skill, by skill id.</summary>
    public Dictionary<string, int> Points { get; set; } = new();

    public long ManaMax => GuildSkillConfig.ManaMax;
    public int PointsFree => Level - Points.Values.Sum();

    public int PointsOf(string skillId) => Points.TryGetValue(skillId, out var points) ? points : 0;

    public GuildSkillsView ToView() => new()
    {
        Level = Level, Mana = Mana, RankPoints = RankPoints, Points = new Dictionary<string, int>(Points),
    };

    /// <summary>A missing view gives a fresh state.</summary>
    public static GuildSkillState From(GuildSkillsView? view) => view == null ? new GuildSkillState() : new GuildSkillState
    {
        Level = view.Level, Mana = view.Mana, RankPoints = view.RankPoints,
        Points = new Dictionary<string, int>(view.Points ?? new Dictionary<string, int>()),
    };
}
