namespace ObverioShared;

/// <summary>One quest reward: an item by id.</summary>
public record ItemReward(string ItemId, int Count);

/// <summary>Reward for finishing a quest.</summary>
public record QuestReward(int Exp, int Gold, ItemReward[] Items);

/// <summary>Single quest definition: text keys, goal and reward.</summary>
public record QuestInfo(
    string Id,
    string TitleKey,
    string OfferKey,
    string DoneKey,
    QuestType Type,
    NpcKind Giver,
    string Target,
    int Goal,
    int MinLevel,
    /// <summary>Quest id that must be finished before this one is offered.</summary>
    string? RequiresId,
    QuestReward Reward);

/// <summary>
/// Quest list loaded from quests.json into memory.
/// </summary>
public static class QuestDatabase
{
    /// <summary>Id of the river quest.</summary>
    public const string RiverQuestId = "q_river";

    /// <summary>Kingdom waypoints loaded with the quests.</summary>
    private static readonly List<QuestSpotDto> Spots;

    /// <summary>
    /// Runs once, on first use of the type. If quests.json fails to load, every later use of
    /// QuestDatabase throws.
    /// </summary>
    static QuestDatabase()
    {
        QuestsFile file = DataFiles.Read<QuestsFile>("quests.json");
        All = [.. file.Quests.Select(DataConvert.ToInfo)];
        Spots = file.Spots;
    }

    /// <summary>Waypoint (x,z,radius) where the given quest matters in the player's kingdom.</summary>
    public static (float X, float Z, float Radius)? SpotFor(string questId, KingdomId kingdom)
    {
        // Spots with no kingdom never match, and the first matching spot wins.
        QuestSpotDto? spot = Spots.FirstOrDefault(s =>
            s.Quest == questId && !string.IsNullOrEmpty(s.Kingdom) && KingdomNames.Matches(s.Kingdom!, kingdom));
        return spot == null ? null : (spot.X, spot.Z, spot.Radius);
    }

    /// <summary>
    /// AddForTests replaces this array rather than editing it, and an added quest overrides a
    /// loaded one with the same id.
    /// </summary>
    public static QuestInfo[] All { get; private set; }

    /// <summary>Tests-only: adds temporary quests for the current process.</summary>
    public static void AddForTests(params QuestInfo[] extra) =>
        All = [.. All.Where(quest => extra.All(add => add.Id != quest.Id)), .. extra];

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public static QuestInfo? Get(string id) => All.FirstOrDefault(quest => quest.Id == id);

    /// <summary>Quests the given NPC gives.</summary>
    public static IEnumerable<QuestInfo> For(NpcKind giver) => All.Where(quest => quest.Giver == giver);
}
