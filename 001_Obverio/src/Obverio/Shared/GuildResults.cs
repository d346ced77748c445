/*
 * Result codes for guild, guild bank and guild skill operations, plus a flags enum of member
 * rights. Each permission is a distinct power of two, so rights combine with bitwise OR and are
 * tested with bitwise AND, and None (0) means no rights at all.
 */
namespace Obverio.Shared;

/// Wynik operacji na banku gildii.
public enum GuildBankResult
{
    Ok, NotInGuild, NoRight, Far, NoItem, NotAllowed, BankFull, InventoryFull, NoGold, GoldFull, BadAmount,
}

/// Uprawnienia członka gildii.
[Flags]
public enum GuildPermission
{
    None    = 0,
    Invite  = 1,
    Kick    = 2,
    Notice  = 4,
    Skills  = 8,
    Fighter = 16,
    Bank    = 32,
    /// <summary>
    /// All is 63, the OR of the six permission bits 1+2+4+8+16+32, so it grants every listed right.
    /// </summary>
    All     = Invite | Kick | Notice | Skills | Fighter | Bank,
}

/// Wynik operacji na gildii.
public enum GuildResult
{
    Ok, AlreadyInGuild, NotInGuild, NameBad, NameTaken, Locked, Level, NoGold, Far, NoRight,
    NotLeader, Full, Busy, NotFound, Kingdom, Invalid, LeaderCannotLeave, SuccessorLevel,
    NoItem, NoInvite, BankNotEmpty,
}

/// Wynik operacji na umiejętnościach gildii.
public enum GuildSkillResult
{
    Ok, NotInGuild, NoRight, NotLeader, Far, MaxLevel, NoGold, NoPoints, MaxPoints,
    Unknown, ManaFull, BadAmount, NoMana, Cooldown, NoWar, NotLearned,
}
