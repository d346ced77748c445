/*
 * Builds eight IconSlot cells and hands each to the host control that hostFor returns for its cell
 * number. Each cell maps to an absolute quick-slot index through the current page. Slots are
 * redrawn through Refresh whenever quick slots, inventory or skills change. The owner must keep
 * calling UpdateCooldowns so the bar follows page switches and cooldown sweeps, and must call
 * Dispose to drop the three subscriptions. Drag payloads of kind "inv", "skill" and "quick" pass
 * CanDrop and are applied by DropOnSlot to the absolute index under the cursor.
 */
using System;
using Godot;
using Godot.Collections;

/// <summary>
/// Eight-slot quick bar. Hosts are supplied by the caller so the same bar can
/// be placed on different canvases.
/// </summary>
public sealed class QuickBar : IDisposable
{
    public const int SlotCount = 8;
    private const float SlotSize = 52f;

    private readonly IconSlot[] _slots = new IconSlot[SlotCount];
    private readonly Action<int> _pageChanged;
    private int _page;

    public QuickBar(Func<int, Control> hostFor, float slotSize = SlotSize, bool plain = false,
        Action<int> pageChanged = null)
    {
        _pageChanged = pageChanged;
        for (int i = 0; i < SlotCount; i++)
        {
            // The captured cell stays fixed, but each lambda calls Index(cell) when it fires, so
            // drag, drop and press all act on whichever page is current at that moment.
            int cell = i;
            var slot = new IconSlot(slotSize)
            {
                DragProvider = () => GameSession.QuickSlots[Index(cell)] == null ? null
                    : IconSlot.Payload("quick", Index(cell), GameSession.QuickSlots[Index(cell)].Id),
                DropFilter = CanDrop,
                DropHandler = data => DropOnSlot(Index(cell), data),
            };
            if (plain)
                slot.UsePlainStyle(false);
            else
                slot.SetHotkey(QuickSlotData.KeyLabel(i));
            // Does nothing while no Player.Current exists.
            slot.Pressed += () => Player.Current?.UseQuickSlot(Index(cell));
            _slots[i] = slot;
            hostFor(i).AddChild(slot);
        }

        GameSession.QuickSlots.Changed += Refresh;
        GameSession.Inventory.Changed += Refresh;
        GameSession.Skills.Changed += Refresh;
        Refresh();
    }

    public void Dispose()
    {
        GameSession.QuickSlots.Changed -= Refresh;
        GameSession.Inventory.Changed -= Refresh;
        GameSession.Skills.Changed -= Refresh;
    }

    /// <summary>Updates the cooldown sweeps and follows the held quick page.</summary>
    public void UpdateCooldowns()
    {
        // Refreshes the slots and notifies pageChanged only when the page has actually switched.
        // The cooldown sweep below is reapplied on every call.
        int page = QuickPage.Current;
        if (page != _page)
        {
            _page = page;
            Refresh();
            _pageChanged?.Invoke(page);
        }
        for (int i = 0; i < SlotCount; i++)
            _slots[i].SetCooldown(CooldownOf(Index(i)));
    }

    /// <summary>Absolute quick-slot index of visible cell i on the current page.</summary>
    private int Index(int slot) => QuickSlotData.IndexOf(_page, slot);

    /// <summary>Remaining share of the slot's cooldown for potions and skills alike.</summary>
    public static float CooldownOf(int index)
    {
        QuickEntry entry = GameSession.QuickSlots[index];
        // Every item entry shares the single "potion" cooldown key, each skill uses its own id,
        // and an empty slot reports 0.
        string key = entry?.Kind == QuickKind.Item ? "potion"
            : entry?.Kind == QuickKind.Skill ? entry.Id : null;
        return key == null ? 0f : GameSession.Cooldowns.Fraction(key);
    }

    /// <summary>
    /// Content of one slot. Potions count the items still carried so the number
    /// drops as the player drinks; skills show a single count.
    /// </summary>
    public static bool Describe(int index, out Texture2D icon, out Color tint, out int count, out string tip)
    {
        QuickEntry entry = GameSession.QuickSlots[index];
        // An item or skill id that its database does not return falls through to the empty result.
        if (entry?.Kind == QuickKind.Item && ItemDatabase.Get(entry.Id) is ItemInfo info)
        {
            count = GameSession.Inventory.CountOf(entry.Id);
            icon = ItemIcon.Load(info);
            // A potion with none left stays on the bar, darkened by 0.65, instead of being
            // cleared. For example, three carried show count 3 at full tint.
            tint = count > 0 ? UiStyle.ItemTint(info) : UiStyle.ItemTint(info).Darkened(0.65f);
            tip = TipText.Item(info, count, 0);
            return true;
        }
        if (entry?.Kind == QuickKind.Skill && SkillDatabase.Get(entry.Id) is SkillInfo skill)
        {
            count = 1;
            icon = SkillIcon.Load(skill);
            tint = SkillIcon.Tint(skill, true);
            tip = TipText.Skill(skill, GameSession.Skills.Level(skill.Id));
            return true;
        }
        icon = null;
        tint = Colors.White;
        count = 0;
        tip = "";
        return false;
    }

    public static bool CanDrop(Dictionary data)
    {
        string kind = (string)data["kind"];
        return kind == "inv" || kind == "skill" || kind == "quick";
    }

    /// <summary>Apply a drop onto a quick slot inside the current page.</summary>
    public static void DropOnSlot(int index, Dictionary data)
    {
        switch ((string)data["kind"])
        {
            case "inv":
                // The payload index names an inventory cell. If that cell is empty, the quick slot
                // is left unchanged.
                if (GameSession.Inventory[(int)data["index"]]?.ItemId is string itemId)
                    GameSession.QuickSlots.Set(index, new QuickEntry(QuickKind.Item, itemId));
                break;
            case "skill":
                GameSession.QuickSlots.Set(index, new QuickEntry(QuickKind.Skill, (string)data["id"]));
                break;
            case "quick":
                // Both indices are absolute quick-slot indices, so the swap moves the two entries
                // between their slots.
                GameSession.QuickSlots.Swap((int)data["index"], index);
                break;
        }
    }

    private void Refresh()
    {
        for (int i = 0; i < SlotCount; i++)
        {
            // Describe resolves the absolute index for this page. A false result clears the cell.
            if (Describe(Index(i), out Texture2D icon, out Color tint, out int count, out string tip))
                _slots[i].SetContent(icon, tint, count, tip, 0);
            else
                _slots[i].SetEmpty(null, "");
        }
    }
}
