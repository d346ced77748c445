/*
 * Runs the blacksmith upgrade window. A bag item dropped on the main slot becomes the upgrade
 * target after it is checked. `Refresh` then rebuilds the whole view from that target: the item
 * icon, up to four material slots with have/need counts, the gold fee and a before/after stat
 * preview from `UpgradePreview`. It runs whenever equipment or inventory change and whenever
 * visibility changes. `_target` is the only selection state, and it is cleared on hide or when its
 * slot empties. The upgrade button calls `ItemActions.Upgrade` and floats the result over the
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;

/// <summary>Input-free formatter kept apart from Godot UI so it can be tested directly.</summary>
public static class UpgradePreview
{
    /// <summary>
    /// Builds a multi-line preview headed by the item name with the next plus level. Below that are
    /// the usable classes and then one line per stat, each showing the current value and, where it
    /// differs, an arrow to the value at `next`.
    /// </summary>
    public static string Text(ItemInfo info, int plus, int next)
    {
        System.Text.StringBuilder builder = new($"{TKeys.Tr(info.NameKey)} +{next}");
        // Combat weapons list every class from `ClassWeapons` unless the kind is a tool or has no
        // classes. Other items list a single class only when `info.Class` is set.
        if (info.Slot == ItemSlot.Weapon && info.Kind != WeaponKind.None) // only actual combat weapons
        {
            if (!ClassWeapons.IsTool(info.Kind) &&
                ClassWeapons.ClassesFor(info.Kind).Count > 0)
                builder.Append("\n[" + TKeys.Tr("UPGRADE_USABLE") + "] " +
                    string.Join(" / ",
                        ClassWeapons.ClassesFor(info.Kind)
                            .Select(c => TKeys.Tr(GameData.GetClass(c).NameKey))));
        }
        else if (info.Class is { } stickClass) // wood staffs and wands
            builder.Append("\n[" + TKeys.Tr("UPGRADE_USABLE") + "] " +
                TKeys.Tr(GameData.GetClass(stickClass).NameKey));
        // The attack line appears only when the upgraded maximum is above zero, so items without
        // attack show nothing.
        var (aMin, aMax) = info.AttackRangeAt(plus);
        var (bMin, bMax) = info.AttackRangeAt(next);
        if (bMax > 0)
            builder.Append($"\n{TKeys.Tr("STAT_ATTACK")}: {Change(Range(aMin, aMax), Range(bMin, bMax))}");
        var (cMin, cMax) = info.MagicRangeAt(plus);
        var (dMin, dMax) = info.MagicRangeAt(next);
        if (dMax > 0)
            builder.Append($"\n{TKeys.Tr("STAT_MAGIC_ATTACK")}: {Change(Range(cMin, cMax), Range(dMin, dMax))}");
        // Defense is shown if either the base defense or the defense at `next` is positive.
        if (info.Defense > 0 || info.DefenseAt(next) > 0)
            builder.Append($"\n{TKeys.Tr("STAT_DEFENSE")}: {Change($"+{info.DefenseAt(plus)}", $"+{info.DefenseAt(next)}")}");
        // A level line only appears once the next requirement exceeds 1, so ordinary low-level
        // gear stays uncluttered.
        if (info.MinLevelAt(next) > 1)
            builder.Append($"\n{TKeys.Tr("HUD_LEVEL")}: {Change(info.MinLevelAt(plus).ToString(), info.MinLevelAt(next).ToString())}");
        // Keep item-specific economy bonuses visible, because several gear pieces
        // (such as rings) are popular exactly for those bonuses.
        foreach (var id in info.BaseBonuses(plus).Select(b => b.Bonus)
                 .Concat(info.BaseBonuses(next).Select(b => b.Bonus)).Distinct())
        {
            // A definition with a null `Id`, such as the default `FirstOrDefault` returns when no
            // entry matches, is skipped rather than printed.
            var definition = ItemBonusDatabase.All.FirstOrDefault(d => d.Id == id);
            if (definition.Id is null)
                continue;
            var suffix = definition.IsPercent ? "%" : string.Empty;
            builder.Append($"\n{TKeys.Tr(definition.NameKey)}: {Change(Signed(info.BaseBonus(plus, id), suffix), Signed(info.BaseBonus(next, id), suffix))}");
        }
        return builder.ToString();
    }
    /// <summary>
    /// A collapsed range prints as a flat bonus: (5,5) gives "+5", while (3,7) gives "3-7".
    /// </summary>
    private static string Range(int min, int max) => max <= min ? $"+{max}" : $"{min}-{max}";
    /// <summary>
    /// Non-negative values get a plus sign and at most one decimal: 2.54 with "%" gives "+2.5%", 3
    /// gives "+3" and -1 gives "-1".
    /// </summary>
    private static string Signed(float value, string suffix) =>
        $"{(value >= 0 ? "+" : string.Empty)}{value:0.#}{suffix}";
    /// <summary>
    /// An unchanged stat prints once ("+5"); a changed one prints "+5 → +7".
    /// </summary>
    private static string Change(string before, string after) => before == after ? after : $"{before} → {after}";
}

/// <summary>
/// The blacksmith's upgrade window. Everything is rebuilt from the
/// <see cref="UpgradeTarget"/> each visit, so a player levelling up or buying
/// better materials always sees the truth.
/// </summary>
public partial class UpgradeWindow : PaintedWindow
{
    // Four material frames share one evenly spaced centre row inside the
    // middle box. The left edge and these three centres keep equal clearance
    // from the three painted borders between frames.
    private static readonly float[] SlotCenterX = [404f, 669f, 937f, 1205f];
    private const float SlotCenterY = 1805f;
    private const float SmallSlot = 190f;
    private const float MainSlot = 330f;

    /// <summary>
    /// Parallel to `SlotCenterX`: the material slot and its count label at the same index share a
    /// column.
    /// </summary>
    private readonly IconSlot[] _materials = new IconSlot[4];
    private readonly Label[] _counts = new Label[4];
    private IconSlot _main = null!;
    private Label _info = null!;
    private Label _hint = null!;
    private Label _previewHead = null!, _previewBody = null!;
    private ColorRect _previewBack = null!;
    private Button _go = null!;
    /// <summary>
    /// Null means no item is selected; most of the window then shows its empty state.
    /// </summary>
    private UpgradeTarget? _target;

    /// <summary>
    /// Returns false and keeps any previous target when the slot is empty, the item id is unknown
    /// or the item cannot be upgraded.
    /// </summary>
    public bool SetTarget(UpgradeTarget target)
    {
        var read = target.Read();
        if (read == null || ItemDatabase.Get(read.Value.Item1) is not { } info ||
            !UpgradeTarget.CanUpgrade(info))
            return false;
        _target = target;
        Refresh();
        return true;
    }

    /// <summary>
    /// Only inventory drags ("inv" with an "index") are accepted. Note that `target` already holds
    /// the bag target when the final upgradability check returns false.
    /// </summary>
    public static bool TryReadDrop(Dictionary data, out UpgradeTarget target)
    {
        target = default;
        if (!data.TryGetValue("kind", out var kind))
            return false;
        if (kind.AsString() == "inv" && data.TryGetValue("index", out var index))
            target = UpgradeTarget.Bag(index.AsInt32());
        else
            return false;
        var read = target.Read();
        return read != null && ItemDatabase.Get(read.Value.Item1) is { } info &&
            UpgradeTarget.CanUpgrade(info);
    }

    /// <summary>
    /// Coordinates are in the painted window image's pixel space; `P` and `Z` place them inside
    /// `Holder`.
    /// </summary>
    public override void _Ready()
    {
        Build("res://assets/ui/smith/window.png", new Vector2(30, 55), new Vector2(1480, 2690),
            0.24f, Control.LayoutPreset.CenterLeft);
        Title(TKeys.Tr("NPC_BLACKSMITH"), 546f, 85f, 440f, 64f, size: 12, shadow: true);
        CloseButton(1400f, 108f);

        _main = MakeSlot(601f, 794f, MainSlot, round: true);
        // Hover acceptance uses the same check as the drop itself, so anything the slot accepts is
        // guaranteed to be settable.
        _main.DropFilter = data => TryReadDrop(data, out _);
        _main.DropHandler = data => { if (TryReadDrop(data, out var target)) SetTarget(target); };
        for (int index = 0; index < _materials.Length; index++)
        {
            // Frames are centred on their column: 404 − 190/2 gives a left edge of 309.
            _materials[index] = MakeSlot(SlotCenterX[index] - SmallSlot / 2, 1710f, SmallSlot);
            _counts[index] = Text(Holder, string.Empty, SlotCenterX[index] - SmallSlot / 2, 1830f,
                SmallSlot, 70, 9, Cream, HorizontalAlignment.Center);
        }
        _previewBack = new ColorRect { Color = new Color(0, 0, 0, .55f), Position = P(170, 1190), Size = Z(1190, 490), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        Holder.AddChild(_previewBack);
        _previewHead = Text(Holder, string.Empty, SmallSlot, 1200, 1150, 80, 10, Gold, HorizontalAlignment.Center);
        _previewBody = Text(Holder, string.Empty, 200, 1285, 1130, 385, 10, new Color("9be07a"), HorizontalAlignment.Left);
        _info = Text(Holder, string.Empty, 210f, 2112f, 1190f, 94f, 10, Gold, HorizontalAlignment.Center);

        _go = Hot(Holder, 255f, 2295f, 503f, 138f, TKeys.Tr("UPGRADE_BUTTON"));
        _go.Pressed += OnUpgrade;
        Hot(Holder, 839f, 2295f, 515f, 138f, TKeys.Tr("BUTTON_CANCEL")).Pressed += Hide;
        _hint = Text(Holder, string.Empty, 110f, 2505f, 1320f, 145f, 10, Cream, HorizontalAlignment.Center);

        // Material and gold counts change when items move, so the window redraws on every change.
        // `_ExitTree` removes these handlers again.
        GameSession.Equipment.Changed += Refresh;
        GameSession.Inventory.Changed += Refresh;
        VisibilityChanged += OnVisibility;
        Refresh();
    }

    public override void _ExitTree()
    {
        GameSession.Equipment.Changed -= Refresh;
        GameSession.Inventory.Changed -= Refresh;
    }

    /// <summary>
    /// Hiding drops the selection, so reopening the window starts from the drop hint.
    /// </summary>
    private void OnVisibility()
    {
        if (!Visible)
            _target = null;
        Refresh();
    }

    private IconSlot MakeSlot(float x, float y, float size, bool round = false)
    {
        // The icon inset is 24% of the frame: 0.24 × 330 ≈ 79 for the main slot.
        IconSlot slot = new(size * 0.24f) { Position = P(x, y), Size = Z(size, size) };
        slot.UsePlainStyle(round); // items keep their own colours; the cell itself is drawn by the window
        Holder.AddChild(slot);
        return slot;
    }

    /// <summary>
    /// Only Success and Failed produce floating text; any other result shows nothing, and no text
    /// appears without a current player.
    /// </summary>
    private void OnUpgrade()
    {
        if (_target is not { } target)
            return;
        UpgradeResult result = ItemActions.Upgrade(target);
        if (Player.Current is { } player)
        {
            if (result == UpgradeResult.Success)
                CombatFx.FloatingText(player, TKeys.Tr("UPGRADE_SUCCESS"), new Color("ffe066"));
            else if (result == UpgradeResult.Failed)
                CombatFx.FloatingText(player, TKeys.Tr("UPGRADE_FAILED"), new Color("ff6a5a"));
        }
    }

    private void Refresh()
    {
        // Events can arrive before `_Ready` has built the controls or after the node leaves the
        // tree; both cases are ignored.
        if (_main == null || !IsInsideTree())
            return;
        // The item may have been moved, sold or consumed since it was dropped, which leaves the
        // target pointing at an empty slot.
        if (_target is { } target && target.Read() == null)
            _target = null;

        string gold = TKeys.Tr("ITEM_GOLD") + ": " + GameSession.Inventory.Gold;
        if (_target is not { } item || item.Read() is not { } read ||
            ItemDatabase.Get(read.Item1) is not { } info)
        {
            _main.SetEmpty(GD.Load<Texture2D>("res://assets/icons/item_sword.svg"), TKeys.Tr("UPGRADE_DROP_HINT"));
            for (int index = 0; index < _materials.Length; index++)
                ShowMaterial(index, null, 0);
            _info.Text = gold;
            _info.AddThemeColorOverride("font_color", Gold);
            _hint.Text = TKeys.Tr("UPGRADE_DROP_HINT");
            ShowPreview(null, 0, 0);
            _go.Disabled = true;
            return;
        }

        var (_, plus) = read;
        // Equipped items are looked up by equipment slot and bag items by inventory index; their
        // rolled bonuses feed the tooltip.
        ItemStack? itemStack = item.Equipped ? null : GameSession.Inventory[item.Index];
        var itemBonuses = item.Equipped
            ? GameSession.Equipment.GetItem(item.Slot)?.Bonuses
            : itemStack?.Bonuses;
        _main.SetContent(ItemIcon.Load(info), UiStyle.ItemTint(info), 1, TipText.Item(info, 1, plus, itemBonuses), plus);
        _hint.Text = plus > 0 ? $"{TKeys.Tr(info.NameKey)} +{plus}" : TKeys.Tr(info.NameKey);

        int next = plus + 1;
        // +9 is the cap: at plus 9, next is 10, and the window shows the max message with no
        // materials or preview.
        if (next > 9)
        {   // don't imply a new requirement was reached
            for (int index = 0; index < _materials.Length; index++)
                ShowMaterial(index, null, 0);
            _info.Text = TKeys.Tr("UPGRADE_MAX");
            _info.AddThemeColorOverride("font_color", Gold);
            ShowPreview(null, 0, 0);
            _go.Disabled = true;
            return;
        }

        // Each required material fills a slot in order. `affordable` stays true only if every one
        // of them is covered.
        var needed = info.MaterialsFor(next);
        bool affordable = true;
        for (int index = 0; index < _materials.Length; index++)
        {
            if (index < needed.Count)
                affordable &= ShowMaterial(index, needed[index].Name, needed[index].Amount);
            else
                ShowMaterial(index, null, 0);
        }
        ShowPreview(info, plus, next);
        int fee = info.UpgradeCost(next);
        // With 500 gold and a fee of 600, the cost text turns red and the button stays disabled
        // even if all materials are present.
        bool payable = GameSession.Inventory.Gold >= fee;
        _info.Text = $"{TKeys.Tr("UPGRADE_COST")} {fee}  ({gold})";
        _info.AddThemeColorOverride("font_color", affordable && payable ? Gold : new Color("ff7a68"));
        _go.Disabled = !affordable || !payable;
    }

    private void ShowPreview(ItemInfo? item, int plus, int next)
    {
        // Passing null hides the dark backing and clears both preview labels.
        bool visible = item is not null;
        _previewBack.Visible = visible;
        _previewHead.Text = visible ? TKeys.Tr("UPGRADE_PREVIEW") : string.Empty;
        _previewBody.Text = visible ? UpgradePreview.Text(item, plus, next) : string.Empty;
    }

    /// <summary>Returns false when the player lacks the material; its icon is then dimmed.</summary>
    private bool ShowMaterial(int index, string? itemId, int needed)
    {
        IconSlot slot = _materials[index];
        // A null or unknown id blanks the slot and returns true, so unused slots never block
        // affordability.
        var infoResult = itemId == null ? default : ItemDatabase.Get(itemId);
        if (infoResult is not { } info)
        {
            slot.SetEmpty(null, string.Empty);
            _counts[index].Text = string.Empty;
            return true;
        }
        int have = GameSession.Inventory.CountOf(itemId);
        bool enough = have >= needed;
        // A short material is darkened by 55% and its count turns red.
        slot.SetContent(ItemIcon.Load(info), enough ? UiStyle.ItemTint(info) : UiStyle.ItemTint(info).Darkened(.55f), 1, TKeys.Tr(info.NameKey));
        _counts[index].Text = $"{have} / {needed}";
        _counts[index].AddThemeColorOverride("font_color", enough ? new Color("9be07a") : new Color("ff7a68"));
        return enough;
    }
}
