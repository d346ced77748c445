using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>
/// Charakter nach Klasse: bis zur fuenften Stufe Knappe, Hexer, Ninja oder Beschwoerer, danach
/// Krieger, Magier, Ninja oder Nekromant je nach Branche.
/// </summary>
public enum ClassId
{
    /// <summary>
    /// Values 0 to 3 are the base classes before the branch, 4 to 7 those after it.
    /// </summary>
    Shovel,
    Warlock,
    Scout,
    Summoner,
    Warrior,
    Mage,
    Ninja,
    Necromancer,
}
