namespace Obverio.Shared;

/// <summary>
/// Welche Waffenart welche Klasse fuehren darf.
/// <para/>
/// - Krieger: Einhand- und Zweihandwaffen
/// - Magier: Stab
/// - Ninja: Dolch, Bogen und Einhand
/// - Nekromant: Sichel und Einhand
/// <para/>
/// Hacke, Sense, Angel und Giesskanne darf jede Klasse benutzen.
/// </summary>
public static class ClassWeapons
{
    /// <summary>
    /// Base classes have no entry here, so before a branch they may carry only tools and the
    /// watering can.
    /// </summary>
    private static readonly Dictionary<ClassId, WeaponKind[]> Allowed = new()
    {
        [ClassId.Warrior]    = new[] { WeaponKind.OneHand, WeaponKind.TwoHand },
        [ClassId.Mage]       = new[] { WeaponKind.Staff },
        [ClassId.Ninja]      = new[] { WeaponKind.Dagger, WeaponKind.Bow, WeaponKind.OneHand },
        [ClassId.Necromancer]= new[] { WeaponKind.Sickle, WeaponKind.OneHand },
    };

    /// <summary>Werkzeug greift ohne Tabelle, jede andere Art nur aus ihrer Reihe.</summary>
    public static bool IsTool(WeaponKind kind)
    {
        return kind is WeaponKind.Pickaxe or WeaponKind.Scythe or WeaponKind.Rod;
    }

    public static IReadOnlyList<WeaponKind> For(ClassId classId) =>
        Allowed.TryGetValue(classId, out var list) ? list : Array.Empty<WeaponKind>();

    /// <summary>
    /// Tools and the watering can are allowed for every class, including base classes.
    /// </summary>
    public static bool Allows(ClassId classId, WeaponKind kind) =>
        IsTool(kind) || kind == WeaponKind.Watering || For(classId).Contains(kind);

    /// <summary>Die Klassen, die <paramref name="kind"/> fuehren duerfen.</summary>
    public static IReadOnlyList<ClassId> ClassesFor(WeaponKind kind) =>
        Enum.GetValues<ClassId>().Where(c => Allows(c, kind)).ToList();
}
