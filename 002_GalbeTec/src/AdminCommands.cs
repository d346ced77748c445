/// <summary>
/// Runs admin chat commands: non-admins and empty arguments get a translated notice, the item
/// command gives an item to the session inventory, and any other command spawns a monster five
/// units in front of the current player. Every outcome, including failure, is reported as a system
/// chat line.
/// </summary>
public static class AdminCommands
{
	public static void Run(string command, string argument)
	{
		if (!GameSession.IsAdmin) { GameSession.Chat.AddSystem(TKeys.Tr("ADMIN_ONLY")); return; }
		var parts = argument.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
		if (parts.Length == 0) { GameSession.Chat.AddSystem(TKeys.Tr("CMD_USAGE")); return; }
		if (command == "item") GiveItem(parts); else SpawnMonster(parts[0]);
	}

	static void GiveItem(string[] parts)
	{
		if (!AdminItemCommand.TryParse(parts, out var item, out int amount, out int bonus))
		{ GameSession.Chat.AddSystem(TKeys.Tr("CMD_NOT_FOUND") + " " + parts[0]); return; }
		int notReceived = AdminItemCommand.Give(GameSession.Inventory, item, amount, bonus);
		string name = bonus > 0 ? $"{TKeys.Tr(item.NameKey)} +{bonus}" : TKeys.Tr(item.NameKey);
		// The count shown is what actually arrived. Giving 10 when 3 did not fit prints x7,
		// followed by the full-inventory notice.
		GameSession.Chat.AddSystem($"{TKeys.Tr("CMD_ITEM_GIVEN")} {name} x{amount - notReceived}");
		if (notReceived > 0) GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL"));
	}
	static void SpawnMonster(string what)
	{
		var monster = int.TryParse(what, out int no) ? MonsterData.ByNo(no) : MonsterData.Get(what);
		var player = Player.Current;
		var terrain = player?.GetTree().Root.FindChild("Terrain3D", true, false) as GalbeTec.Terrain3D;
		if (monster == null || string.IsNullOrEmpty(monster.ModelPath) || player == null || terrain == null)
		{ GameSession.Chat.AddSystem(TKeys.Tr("CMD_NOT_FOUND") + " " + what); return; }
		// In Godot, forward is -Z. Zeroing Y keeps the spawn point level with the player even when
		// the player looks up or down.
		var forward = -player.GlobalBasis.Z; forward.Y = 0;
		var position = player.GlobalPosition + forward.Normalized() * 5f;
		var spawned = new Monster { Name = "Admin_" + monster.Id };
		player.GetParent().AddChild(spawned);
		spawned.Setup(terrain, monster, 5f, position, Godot.Time.GetTicksUsec());
		GameSession.Chat.AddSystem(TKeys.Tr("CMD_MONSTER_SPAWNED") + " " + TKeys.Tr(monster.NameKey));
	}
}
