using Obverio.Shared;
using Godot;

public static class GroundIcon
{
    public const string Folder = "res://assets/ui/ground/";
    public const string DefaultPath = Folder + "default.png";
    public const string GoldPath = Folder + "gold.png";

    /// <summary>
    /// Weapons speak with their inventory picture, so a dropped sword or axe
    /// looks exactly as it does on the bag grid. Everything else -- potions,
    /// maps, plain gold items -- has no inventory picture here, so it keeps either
    /// its own ground.png or the house marker.
    /// </summary>
    public static bool UsesInventoryPicture(ItemInfo info)
        => info.Slot == ItemSlot.Weapon;

    /// <summary>
    /// Picks the picture in order: gold marker for a null item, the bag picture for weapons, a
    /// listed ground icon that exists, a picture named after the item id, then the house marker.
    /// </summary>
    public static Texture2D Load(ItemInfo info)
    {
        if (info == null)
            return GD.Load<Texture2D>(GoldPath);

        if (UsesInventoryPicture(info))
            return ItemIcon.Load(info);

        if (!string.IsNullOrEmpty(info.GroundIcon) && Has(info.GroundIcon))
            return GD.Load<Texture2D>(info.GroundIcon);

        var own = Folder + info.Id + ".png";
        return GD.Load<Texture2D>(Has(own) ? own : DefaultPath);
    }

    /// <summary>
    /// The same grade tint the bag icon wears, so the player recognises the
    /// drop at a glance.
    /// </summary>
    public static Color Tint(ItemInfo info)
        => info != null && UsesInventoryPicture(info) ? ItemIcon.Tint(info) : Colors.White;

    /// <summary>
    /// A weapon's side grows with its cell count, for example 0.3 × 3 cells = 0.9; other items take
    /// 0.34 and gold 0.42.
    /// </summary>
    public static float Size(ItemInfo info)
        => info != null
            ? (UsesInventoryPicture(info) ? 0.3f * info.Cells : 0.34f)
            : 0.42f;

    public static bool Stands(ItemInfo info)
        => info != null && !UsesInventoryPicture(info);

    public static float Opacity(ItemInfo info) => Stands(info) ? 0.78f : 1f;

    private static readonly System.Collections.Generic.Dictionary<string, bool> Exists = new();

    /// <summary>
    /// Results are cached per path, including misses, so repeated drops of the same item ask the
    /// resource loader once.
    /// </summary>
    private static bool Has(string path)
    {
        if (!Exists.TryGetValue(path, out var found))
            Exists[path] = found = ResourceLoader.Exists(path);
        return found;
    }
}
