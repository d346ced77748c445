using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>
/// Wynik użycia przedmiotu umiejętności (księgi, kamienie, resety, nauczyciel).
/// </summary>
public enum SkillItemResult
{
    /// <summary>
    /// The first three are read outcomes; the rest are refusals or results of forget, reset, focus
    /// and teacher actions.
    /// </summary>
    Advanced, Progress, Failed,
    NoBranch, NotSkillItem, WrongClass, NotLearned, NotMastered, WrongStage,
    MaxRank, Waiting, NoExp,
    Forgotten, ForgetMastered,
    ResetDone,
    Focused, FocusAlready,
    WaitCleared, NothingToClear,
    TeacherDone, TeacherTooHigh, TeacherNoGold,
    NothingToReset, ResetAllDone, ClassReset,
}
