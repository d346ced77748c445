
namespace Obverio.Shared;

/// <summary>
/// Was ein Spieler an einem Körperplatz trägt: das Stück, seine
/// Verstärkung, seine Bonus-Würfelungen und seine Ladung.
/// </summary>
public sealed record EquippedItem(
    string Id,
    int Plus,
    IReadOnlyList<ItemBonus>? Bonuses = null,
    long Charge = 0)
{
    /// <summary>
    /// Replaces the positional Bonuses with a never-null list, so ToStack and readers need no null
    /// check.
    /// </summary>
    public IReadOnlyList<ItemBonus> Bonuses { get; init; } = Bonuses ?? Array.Empty<ItemBonus>();

    /// <summary>Das angelegte Item als Stapel der Größe eins, mit
    /// Verstärkung, Würfelungen und Ladung.</summary>
    public ItemStack ToStack() => new(Id, 1, Plus, Bonuses) { Charge = Charge };
}
