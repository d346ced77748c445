/*
 * Client requests that move quests and class choice forward, each naming its quest, NPC or branch
 * by a string.
 */
namespace Obverio.Shared;

public sealed class QuestTurnInMsg : ClientMsg { public string Id { get; set; } = ""; }
public sealed class QuestTalkMsg : ClientMsg { public string Npc { get; set; } = ""; }
public sealed class QuestReachedMsg : ClientMsg { public string Id { get; set; } = ""; }
public sealed class ClassChooseMsg : ClientMsg { public string BranchId { get; set; } = ""; }
