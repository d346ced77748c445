/*
 * Reads the branch table from classes.json once into a static field and answers which branches a
 * base class offers and whether a character may take one. Choose runs Check first, and only on Ok
 * does it write the branch id into the caller's reference and grant the configured skill points.
 * ErrorCode then turns a refusal into a client code.
 */
using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>Ergebnis der Branchenwahl.</summary>
public enum ClassChoiceResult
{
    Ok,
    WrongBase,
    AlreadyChosen,
    LowLevel,
    UnknownBranch,
}

/// <summary>Eine waehlbare Branche aus classes.json.</summary>
public sealed class ClassBranchDto
{
    public string Id { get; set; } = "";
    public ClassId BaseClass { get; set; }
    public string NameKey { get; set; } = "";
    public string DescriptionKey { get; set; } = "";
}

public sealed class ClassBranchFile
{
    public int MinLevel { get; set; } = 5;
    public int SkillPoints { get; set; } = 5;
    public List<ClassBranchDto> Branches { get; set; } = new();
}

public static class ClassBranches
{
    /// <summary>
    /// Read once, when the class is first used; nothing here replaces the table afterwards.
    /// </summary>
    private static readonly ClassBranchFile Data = DataFiles.Read<ClassBranchFile>("classes.json");

    public static int MinLevel => Data.MinLevel;
    public static int SkillPoints => Data.SkillPoints;
    public static IReadOnlyList<ClassBranchDto> All => Data.Branches;

    /// <summary>Die Branche zur Kennung; null, wenn unbekannt.</summary>
    public static ClassBranchDto? Get(string id) =>
        string.IsNullOrEmpty(id) ? null : Data.Branches.FirstOrDefault(branch => branch.Id == id);

    public static IReadOnlyList<ClassBranchDto> For(ClassId baseClass) =>
        Data.Branches.Where(branch => branch.BaseClass == baseClass).ToList();

    /// <summary>
    /// The order of tests decides which code wins: an unknown id is reported before an existing
    /// choice. For example, level 3 with a branch already set and a bad id yields UnknownBranch,
    /// not AlreadyChosen.
    /// </summary>
    public static ClassChoiceResult Check(ClassId baseClass, int level, string? current, string branchId)
    {
        var branch = Get(branchId);
        if (branch is null) return ClassChoiceResult.UnknownBranch;
        // Any non-empty current value counts as chosen, so a character picks a branch only once.
        if (!string.IsNullOrEmpty(current)) return ClassChoiceResult.AlreadyChosen;
        if (branch.BaseClass != baseClass) return ClassChoiceResult.WrongBase;
        // With the default MinLevel of 5, level 5 passes and level 4 returns LowLevel.
        if (level < MinLevel) return ClassChoiceResult.LowLevel;
        return ClassChoiceResult.Ok;
    }

    /// <summary>Waehlt die Branche und schreibt die Fertigkeitspunkte gut.</summary>
    public static ClassChoiceResult Choose(ClassId baseClass, CharacterStats stats, ref string? current, string branchId)
    {
        var result = Check(baseClass, stats.Level, current, branchId);
        if (result == ClassChoiceResult.Ok)
        {
            current = branchId;
            // Runs only after Check returned Ok, so a refused choice leaves both current and stats
            // untouched.
            stats.GrantPoints(0, SkillPoints);
        }
        return result;
    }

    /// <summary>Der Fehlercode einer Ablehnung; null bei Erfolg.</summary>
    public static string? ErrorCode(ClassChoiceResult result) => result switch
    {
        ClassChoiceResult.Ok => null,
        ClassChoiceResult.LowLevel => "class_low_level",
        ClassChoiceResult.AlreadyChosen => "class_already",
        ClassChoiceResult.WrongBase => "class_wrong_base",
        _ => "class_unknown",
    };
}
