/*
 * Builds a fixed 248×248 paper-doll board: a faint figure image with equipment tiles placed from
 * Layout. Each slot gets an IconSlot for clicks and drag-and-drop, plus a TextureRect laid over it
 * that shows the item picture. Refresh rereads GameSession.Equipment for every tile. It is
 * subscribed to Equipment.Changed in _Ready and unsubscribed in _ExitTree. Dragging out produces
 * an "equip" payload, dropping accepts matching inventory items, a press unequips, and a right
 * click opens premium actions.
 */
using System.Collections.Generic;
using Godot;

// Paper-doll slots around a faint figure outline.
public partial class EquipmentPanel : CenterContainer
{
    /// <summary>
    /// Rects are in board coordinates inside BoardSize. Tiles are not square, so the IconSlot icon
    /// takes the smaller side; the weapon's 56×140 gives 56.
    /// </summary>
    private static readonly (ItemSlot Slot, Rect2 Rect)[] Layout =
    {
        (ItemSlot.Arrows, new(14, 10, 36, 36)),      // arrows, off to the left
        (ItemSlot.Helmet, new(86, 8, 72, 64)),       // helmet
        (ItemSlot.Earring, new(194, 8, 44, 44)),     // earring
        (ItemSlot.Weapon, new(12, 56, 56, 140)),     // weapon - tall, off to the left
        (ItemSlot.Armor, new(82, 80, 80, 104)),      // armor
        (ItemSlot.Shield, new(182, 60, 56, 64)),     // shield
        (ItemSlot.Necklace, new(194, 132, 44, 44)),  // necklace
        (ItemSlot.Bracelet, new(194, 184, 44, 44)),  // bracelet
        (ItemSlot.Boots, new(96, 194, 52, 46)),      // boots
        (ItemSlot.Belt, new(12, 204, 56, 36))        // belt
    };
    private static readonly Vector2 BoardSize = new(248, 248);
    private const string FigurePath = "res://assets/icons/person.svg";

    /// <summary>
    /// _slots and _pictures are filled together for each slot. Refresh iterates _slots and indexes
    /// _pictures, so the two dictionaries must hold the same keys.
    /// </summary>
    private readonly Dictionary<ItemSlot, IconSlot> _slots = new();
    private readonly Dictionary<ItemSlot, TextureRect> _pictures = new();

    public override void _Ready()
    {
        var board = new Control { CustomMinimumSize = BoardSize, MouseFilter = MouseFilterEnum.Stop };
        // The 130-wide figure is centered: (248 − 130) / 2 = 59 px from the left, 6 px from the
        // top. An alpha of 0.06 and Ignore keep it a background that takes no clicks.
        Vector2 figure = new(130f, 236f);
        board.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(FigurePath),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Position = new Vector2((BoardSize.X - figure.X) / 2f, 6f),
            Size = figure,
            Modulate = new Color(1f, 1f, 1f, 0.06f),
            MouseFilter = MouseFilterEnum.Ignore
        });

        foreach (var (slot, rect) in Layout)
        {
            // When the class is not Ninja, the Arrows slot gets neither a tile nor a picture, so
            // Refresh never visits it.
            if (slot == ItemSlot.Arrows && GameSession.Class != ClassId.Ninja)
                continue;   // only archers carry arrows

            var drag = new IconSlot(Mathf.Min(rect.Size.X, rect.Size.Y))
            {
                DragProvider = () => GameSession.Equipment.Get(slot) == null ? null
                    : IconSlot.Payload("equip", 0, slot.ToString()),
                DropFilter = data =>
                {
                    // Only inventory payloads are accepted. An empty inventory cell or an item for
                    // another slot makes the ?. comparison false.
                    if ((string)data["kind"] != "inv") return false;
                    ItemInfo moved = ItemDatabase.Get(
                        GameSession.Inventory[(int)data["index"]]?.ItemId);
                    return moved?.Slot == slot;
                },
                DropHandler = data => ItemActions.Equip((int)data["index"]),
                Position = rect.Position, CustomMinimumSize = rect.Size, Size = rect.Size
            };
            DarkStyle.Slot(drag);
            // A press unequips this slot, and a right click opens the premium action menu for it.
            drag.Pressed += () => ItemActions.Unequip(slot);
            drag.RightClicked = () => PremiumActions.Show(true, slot, -1);
            _slots[slot] = drag;
            board.AddChild(drag);

            // Picture per slot, sized under the slot's inner padding.
            var picture = new TextureRect
            {
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                Position = rect.Position + new Vector2(3, 3),
                Size = rect.Size - new Vector2(6, 6),
                MouseFilter = MouseFilterEnum.Ignore
            };
            _pictures[slot] = picture;
            board.AddChild(picture);
        }
        AddChild(board);
        // Refresh runs immediately, so the tiles are correct before the first Changed event
        // arrives.
        GameSession.Equipment.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree() =>
        GameSession.Equipment.Changed -= Refresh;

    private void Refresh()
    {
        foreach (var (slot, tile) in _slots)
        {
            EquippedItem equipped = GameSession.Equipment.GetItem(slot);
            ItemInfo info = ItemDatabase.Get(equipped?.Id);
            TextureRect picture = _pictures[slot];
            // With no known item equipped, the picture is cleared and the tile shows the slot's
            // placeholder icon and name.
            if (info == null)
            {
                picture.Texture = null;
                tile.SetEmpty(GD.Load<Texture2D>(PlaceholderIcon(slot)), TKeys.Tr(TipText.SlotKey(slot)));
                continue;
            }
            Texture2D icon = ItemIcon.Load(info);
            Color tint = UiStyle.ItemTint(info);
            picture.Texture = icon;
            picture.Modulate = tint;
            // The corner label reads "+3" only when Plus is above zero. The tooltip adds the
            // premium extra text after the item text.
            tile.SetCovered(icon, tint, equipped.Plus > 0 ? $"+{equipped.Plus}" : string.Empty,
                TipText.Item(info, 1, equipped.Plus, equipped.Bonuses) + PremiumTip.Extra(equipped.ToStack()));
        }
    }

    /// <summary>
    /// Boots and any slot not listed fall back to the boots icon.
    /// </summary>
    private static string PlaceholderIcon(ItemSlot slot) => slot switch
    {
        ItemSlot.Weapon => "res://assets/icons/item_sword.svg",
        ItemSlot.Armor => "res://assets/icons/item_armor.svg",
        ItemSlot.Helmet => "res://assets/icons/item_helmet.svg",
        ItemSlot.Shield => "res://assets/icons/item_shield.svg",
        ItemSlot.Necklace => "res://assets/icons/item_necklace.svg",
        ItemSlot.Bracelet => "res://assets/icons/item_bracelet.svg",
        ItemSlot.Earring => "res://assets/icons/item_earring.svg",
        ItemSlot.Belt => "res://assets/icons/item_belt.svg",
        ItemSlot.Arrows => "res://assets/icons/item_arrows.svg",
        _ => "res://assets/icons/item_boots.svg"
    };
}
