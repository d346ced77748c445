namespace Obverio.Shared;

/// One book line inside a training tier: the buy form's exact fields
/// (option text, expense-item database name, cost count, exp cost).
public sealed class ProfessionTrainingDto
{
    public string Tier { get; set; } = "";
    public int Item { get; set; } = 1;
    public List<int> Books { get; set; } = [];
    /// <summary>
    /// A Chance of 100 is taken when the JSON leaves it out.
    /// </summary>
    public float Chance { get; set; } = 100;
    public long ExpCost { get; set; }

    /// Lock-mode waiting room: the shortest / longest real
    /// minutes from buying a cookbook to waking with its page - one roll per
    /// training.  Carried over
    /// from the old per-book rolls: 15 - 480 minutes profession training,
    /// 1440 - 3000 race race.  0 = the built-in default (60 - 480).
    public float WaitMinHours { get; set; }
    public float WaitMaxHours { get; set; }
}

/// One skill's books (book-name model).  The book
/// names are the `professions` rows themselves - teaching is the one purchase
/// flow.  The `Tree` / `Level` fields are the retired resolved target
/// and are no longer emitted or read (a legacy file's values are simply
/// ignored).
public sealed class ProfessionDto
{
    public string Id { get; set; } = "";
    public List<string> Books { get; set; } = [];
}

/// The full professions/training file (switched to
/// DataFiles loading - shipped with the game instead of its former
/// GameConfig/professions.json home).  A file that fails to
/// parse (or has no usable content) falls back whole to the upstream
/// defaults - mixed defaults and custom file rows are never created.
public sealed class ProfessionFile
{
    public List<SkillTierDto> Tiers { get; set; } = [];
    public List<ProfessionTrainingDto> Training { get; set; } = [];
    public List<ProfessionDto> Professions { get; set; } = [];
}
