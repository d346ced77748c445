using Godot;

/// <summary>
/// The interface picture of a catalogue entry. An icon file that is missing
/// falls back to the generic picture of its category; whether a file exists
/// is remembered per path.
/// </summary>
public static class ItemIcon
{
    public static bool HasPicture(ItemInfo info)
    {
        // An entry without a picture flag never consults the resource loader.
        if (!info.HasPicture)
        {
            return false;
        }
        // The lookup is cached per path, so the resource check runs once per icon path for the
        // whole run.
        bool exists = Exists.TryGetValue(info.IconPath, out bool known)
            ? known
            : Exists[info.IconPath] = ResourceLoader.Exists(info.IconPath);
        return exists;
    }

    public static Texture2D Load(ItemInfo info) =>
        GD.Load<Texture2D>(HasPicture(info) ? info.IconPath : Fallback(info));

    /// <summary>A generic picture is tinted with the item's colour, an own picture keeps its own colours.</summary>
    public static Color Tint(ItemInfo info) =>
        HasPicture(info) ? Colors.White : GameBootstrap.ToGodot(info.Color);

    private static string Fallback(ItemInfo info)
    {
        // Only an entry without an own picture gets here, so it always gets a category picture.
        string name = info.Slot switch
        {
            ItemSlot.Weapon => info.Kind switch
            {
                WeaponKind.Dagger => "dagger",
                WeaponKind.Magic or WeaponKind.Holy or WeaponKind.Dark => "staff",
                _ => "sword",
            },
            ItemSlot.Armor => "armor",
            ItemSlot.Helmet => "helmet",
            ItemSlot.Boots => "boots",
            ItemSlot.Shield => "shield",
            ItemSlot.Bracelet => "bracelet",
            ItemSlot.Necklace => "necklace",
            ItemSlot.Earring => "earring",
            ItemSlot.Belt => "belt",
            ItemSlot.Arrows => "arrows",
            _ => info.Use is ItemUse.HealHp or ItemUse.RestoreSp ? "potion" : "material",
        };
        return "res://assets/icons/item_" + name + ".svg";
    }

    private static readonly System.Collections.Generic.Dictionary<string, bool> Exists = new();
}
