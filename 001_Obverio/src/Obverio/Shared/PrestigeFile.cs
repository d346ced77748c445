namespace Obverio.Shared;

/// A prestige-task reward entry: mirrors `TrainingItemDto` - an
/// item-database name plus a per-step count.
public sealed class PrestigeItemDto
{
    public string Item { get; set; } = "";
    /// <summary>
    /// A Count of 0 or less is skipped at claim time instead of being paid.
    /// </summary>
    public int Count { get; set; } = 1;
}

/// One prestige task - the shared shape of the data file and the
/// OBVERIO Admin `GetDataResponse.Prestige` list.  `Kind` is the triangle box
/// (Character/Event/Monster) and makes the sub-line; `Metric` + `Target` pick
/// the counter that fills the bar (see `PrestigeRules.CounterKey`);
/// `Classes` picks who a hero needs to be to see and clear it (empty = every
/// class).  A finished task pays Gold and/or items exactly once into the
/// character's wallet / bag, and stays "done" forever - like the bestiary,
/// progress never resets.
public sealed class PrestigeTaskDto
{
    public string Id { get; set; } = "";

    /// The wire/storage enabled flag - a disabled
    /// task cannot be claimed; past claims keep.
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The Kind, Tier and Metric defaults apply when the JSON leaves out those fields.
    /// </summary>
    public string Kind { get; set; } = "monster";

    /// The tier tag - the admin maps it to the existing tier
    /// names when it builds this data; the client no longer needs it.
    public string Tier { get; set; } = "copper";
    public string Metric { get; set; } = "kills";

    /// The counter key's second part: a monster id, an item-database name, a
    /// weapon-kind key, or an event id - see `PrestigeRules.CounterKey`.
    public string Target { get; set; } = "";
    /// <summary>
    /// The strings are parsed case-insensitively into ClassId, and names that do not parse are
    /// dropped.
    /// </summary>
    public List<string> Classes { get; set; } = [];

    /// How much progress the bar needs - kills, points, or event cycles.
    public long Amount { get; set; } = 1;

    /// The showroom name: `text.<lang>` id (wins over the
    /// German fallback) plus the sidecar `NameDe` value.
    public string NameKey { get; set; } = "";
    public string NameDe { get; set; } = "";

    public List<PrestigeItemDto> RewardItems { get; set; } = [];

    /// Prestige rank id lighted for the hero's character on
    /// claim; empty = no rank.
    public string RewardRank { get; set; } = "";
    public long RewardGold { get; set; }
}

/// prestige.json's settings block.
public sealed class PrestigeSettingsDto
{
    public bool Enabled { get; set; } = true;
}

/// The whole `prestige.json`: the settings flag, the tier
/// catalogue and the task tree.
public sealed class PrestigeFile
{
    public PrestigeSettingsDto Settings { get; set; } = new();
    public List<TierDto> Tiers { get; set; } = [];
    public List<PrestigeTaskDto> Tasks { get; set; } = [];
}
