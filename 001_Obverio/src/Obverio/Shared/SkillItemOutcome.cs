/*
 * Pairs a skill item's result with optional skill, counts and wait.
 */
namespace Obverio.Shared;

public readonly record struct SkillItemOutcome(
    SkillItemResult Result,
    string Skill = "",
    int Left = 0,
    long WaitSeconds = 0,
    int Points = 0);
