/*
 * Routes the use of a consumable in one inventory slot on a target slot to the matching rule set:
 * enchant, socket or refine, chest key, or forge. Each rule set's result is folded into one
 * ToolOutcome. Code carries the status key that each branch derives. Changed comes from the rule's
 * result, and ItemId, Plus, Count and Result carry chest and forge details. An empty Code with
 * Changed false means no tool was found or its use is not handled.
 */
namespace Obverio.Server;

public readonly record struct ToolOutcome(string Code = "", bool Changed = false, string Result = "", string? ItemId = null, int Plus = 0, int Count = 0);

/// <summary>Verbrauchswerkzeuge als Aktions-Fassade um die bestehenden Ziel-Regeln.</summary>
public static class ItemToolRules
{
    private const int InventorySlots = 180;

    public static bool IsTool(ItemInfo? info)
        => EnchantRules.IsTool(info)
           || info?.Use is ItemUse.Refiner or ItemUse.ForgeScroll or ItemUse.ForgeStone or ItemUse.ChestKey or ItemUse.ForgeKit or ItemUse.Polish;

    public static ToolOutcome Apply(Inventory inventory, int toolIndex, int targetIndex, IRandom rng)
    {
        // The inventory is read only for an index in 0..179. A null from the lookup returns an
        // empty Code.
        ItemInfo? tool = ItemDatabase.Get(toolIndex is >= 0 and < InventorySlots ? inventory[toolIndex]?.ItemId : null);
        if (tool is null) return new ToolOutcome("");
        // Enchant tools are checked first, so a tool matching EnchantRules.IsTool never reaches
        // the later branches.
        if (EnchantRules.IsTool(tool))
        {
            EnchantResult result = EnchantRules.Apply(inventory, toolIndex, targetIndex, rng);
            return new ToolOutcome(EnchantRules.Code(result), result == EnchantResult.Ok);
        }
        if (SocketRules.IsGem(tool) || tool.Use == ItemUse.Refiner)
        {
            SocketResult result = SocketRules.IsGem(tool)
                ? SocketRules.Insert(inventory, toolIndex, targetIndex)
                : SocketRules.Refine(inventory, toolIndex, targetIndex);
            // A successful refine reports "refine_ok". Gem inserts and every failure use the key
            // from SocketRules.Code.
            return new ToolOutcome(result == SocketResult.Ok && tool.Use == ItemUse.Refiner ? "refine_ok" : SocketRules.Code(result), result == SocketResult.Ok);
        }
        if (tool.Use == ItemUse.ChestKey)
        {
            ChestOpenResult result = ChestRules.OpenWithKey(inventory, toolIndex, targetIndex, rng, out string content, out int count);
            return result == ChestOpenResult.Ok ? new ToolOutcome("chest_opened", true, ItemId: content, Count: count) : new ToolOutcome(ChestRules.Code(result), result == ChestOpenResult.Full);
        }
        if (tool.Use is ItemUse.ForgeScroll or ItemUse.ForgeStone) return Forge(inventory, toolIndex, tool, targetIndex, rng);
        return new ToolOutcome("");
    }

    /// <summary>
    /// Resolves the real target slot, runs ForgeRules.Upgrade and maps its outcome to a status key.
    /// </summary>
    private static ToolOutcome Forge(Inventory inventory, int toolIndex, ItemInfo tool, int targetIndex, IRandom rng)
    {
        // When OwnerOf reports an owning slot for the target, the upgrade is applied to that slot
        // instead.
        if (targetIndex is >= 0 and < InventorySlots)
        {
            int owner = inventory.OwnerOf(targetIndex);
            if (owner >= 0) targetIndex = owner;
        }
        // This check runs after the redirect, so the tool cannot end up as its own target.
        if (targetIndex == toolIndex) return new ToolOutcome("forge_not_gear");
        bool scroll = tool.Use == ItemUse.ForgeScroll;
        // Schriftrolle: Wert aus UseAmount, ohne Materialverbrauch; Hammer: mit Materialverbrauch.
        UpgradeOutcome result = ForgeRules.Upgrade(inventory, null, false, ItemSlot.None, targetIndex, rng, out string itemId, out int plus, scroll ? tool.UseAmount : 0, consumeMaterial: !scroll);
        switch (result)
        {
            case UpgradeOutcome.Success:
            case UpgradeOutcome.Failed:
                // The tool is used up on both success and failure, and Code stays empty there.
                // Every other outcome leaves the tool in place.
                inventory.RemoveOne(toolIndex);
                return new ToolOutcome(Changed: true, Result: result == UpgradeOutcome.Success ? "success" : "failed", ItemId: itemId, Plus: plus);
            case UpgradeOutcome.NoGold: return new ToolOutcome("no_gold");
            case UpgradeOutcome.NoMaterial: return new ToolOutcome("no_material");
            case UpgradeOutcome.MaxLevel: return new ToolOutcome("max_level");
            default: return new ToolOutcome("forge_not_gear");
        }
    }
}
