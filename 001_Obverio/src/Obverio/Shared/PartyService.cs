namespace Obverio.Shared;

/// <summary>A party member as the party sees them.</summary>
public record PartyMember(string Id, string Name, int Level, int Hp, int MaxHp, ClassId Class = ClassId.Warrior, bool IsSelf = false, bool HasBranch = true);

/// <summary>An open party invite: who sent it and their id.</summary>
public record PartyInvite(string From, string FromId);
