/*
 * Lists the thirteen NPC kinds, numbered from zero in declaration order.
 */
namespace Obverio;

/// Typy NPC.
public enum NpcKind
{
    Merchant, Blacksmith, Elder, Storekeeper,
    Biologist, Teacher, Angler, Guard,
    Doctor, Teleporter, Pioneer, GuildGuard,
    Rebirth,
}
