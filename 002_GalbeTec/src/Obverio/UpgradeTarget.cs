using Godot;

namespace Obverio
{
	/// <summary>A Forge upgradeable item: one equipped slot or one bag slot. The handle is
	/// pure identity — reads and writes item state live, so it never goes stale.</summary>
	public readonly record struct UpgradeTarget(bool Equipped, ItemSlot Slot, int Index)
	{
		/// <summary>
		/// Worn items use index -1; bag items use the default slot, which Read ignores.
		/// </summary>
		public static UpgradeTarget Worn(ItemSlot slot) => new(true, slot, -1);
		public static UpgradeTarget Bag(int index) => new(false, default, index);

		public static bool CanUpgrade(ItemInfo info) => ForgeRules.CanUpgrade(info);

		/// <summary>Item id and current plus, or null for an empty worn slot or bag slot.</summary>
		public (string Id, int Plus)? Read()
		{
			if (Equipped)
			{
				var worn = GameSession.Equipment.GetItem(Slot);
				return worn == null ? null : (worn.Id, worn.Plus);
			}
			// Bag indices outside 0 to 179 read as empty instead of indexing the inventory.
			if (Index < 0 || Index >= 180) return null;
			var stack = GameSession.Inventory[Index];
			return stack == null ? null : (stack.ItemId, stack.Plus);
		}

		/// <summary>Write one level back wherever the item currently lives.</summary>
		public void SetPlus(int plus)
		{
			// No range check here, unlike Read, so callers must pass a bag index that Read
			// accepted.
			if (Equipped) GameSession.Equipment.SetPlus(Slot, plus);
			else GameSession.Inventory.SetPlus(Index, plus);
		}
	}
}
