public static class HeroLook
{
    /// <summary>Body model `heroModel` as in ClassDef.</summary>
    public static string ModelPath(ClassId heroClass, ItemInfo? armor) =>
        armor?.HeroModel is { } model && (armor.Class is null || armor.Class == heroClass) && Godot.ResourceLoader.Exists(model)
            ? model
            : GameData.HeroModelPath(heroClass);

    /// <summary>
    /// Swap the weapon meshes for the wielded items: dual-wield pairs each get their hand, and
    /// two-handers get both fists forward. Also sets the stance pose (and the two-handed lean).
    /// Returns what is attached, so the next change can remove it.
    /// </summary>
    public static Weapons AttachWeapons(Godot.Node3D model, CharacterAnimator animator, ItemInfo? weapon)
    {
        // Only the main-hand piece is looked up here; the off-hand piece is looked up only for
        // dual-wield pairs, so a two-hander never gets a second mesh.
        HeroGear.GearPiece? main = HeroGear.For(weapon, false);
        Godot.Node3D? mainNode = main is null ? null : HeroGear.Attach(model, main);
        Godot.Node3D? offNode = HeroGear.IsPair(weapon) && HeroGear.For(weapon, true) is { } off
            ? HeroGear.Attach(model, off)
            : null;
        // The left hand closes into a fist for swords and bows even with no off-hand mesh, since
        // both hands hold one weapon.
        HandGrip? hands = HeroGear.Hands(model);
        hands?.Set("Right", mainNode is not null ? HandGrip.Grip.Fist : null);
        // The left hand holds its own weapon, or joins the grip of a two-hander.
        hands?.Set("Left", offNode is not null || weapon?.Kind is WeaponKind.Sword or WeaponKind.Bow ? HandGrip.Grip.Fist : null);

        // A null weapon counts as unarmed, which clears the two-handed, dagger, stance and
        // long-staff flags together.
        WeaponKind kind = weapon?.Kind ?? WeaponKind.Unarmed;
        animator.TwoHanded = kind == WeaponKind.Sword;
        animator.Daggers = HeroGear.IsPair(weapon);
        animator.Stance = kind switch
        {
            WeaponKind.Staff or WeaponKind.Wand => "Staff",
            WeaponKind.Sickle => "Sickle",
            WeaponKind.Bow => "Bow",
            _ => null,
        };
        // A long staff gets its own pose.
        animator.LongStaff = kind == WeaponKind.Staff;
        // Either node may be null; callers keep this record and hand it to Detach before attaching
        // the next set.
        return new Weapons(mainNode, offNode);
    }

    public static void Detach(Weapons? weapons)
    {
        // Nothing was attached yet, so there is nothing to remove.
        if (weapons is null) return;
        HeroGear.Detach(weapons.Main);
        HeroGear.Detach(weapons.Off);
    }

    /// <summary>A mount model by what its saddle is: the horse until we see others.</summary>
    public static string MountModel(string? mountItemId) =>
        (string.IsNullOrEmpty(mountItemId) ? null : ItemDatabase.Get(mountItemId))?.Model is { Length: > 0 } model
            ? model
            : "res://assets/mounts/pferd.glb";

    public sealed record Weapons(Godot.Node3D? Main, Godot.Node3D? Off);
}
