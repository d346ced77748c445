/*
 * Turns guild server codes and guild data into translated display text for several screens.
 * ErrorText maps error codes that start with "guild_" to messages, filling configured limits into
 * format strings. It returns null for any other code, and for the guard error it picks the found
 * or disband wording from InGuild. Event posts a chat line for known event codes, and its wording
 * changes when the named character is the player. RankName, RankOf and Summary build rank labels
 * with numbered fallbacks. AllPermissions fixes the order of the permissions, and PermissionKey
 * maps every unlisted permission value to the bank key.
 */
using System;

/// <summary>
/// Die von mehreren Oberflächen geteilte Anzeigearbeit: Fehler- und Ereignistexte, Ränge,
/// Rechte. Steht unter Shared/, weil sie über Bildschirm- und Godot-Grenzen hinweg gebraucht wird.
/// </summary>
public static class GuildUi
{
	/// <summary>Gildenbefehle haben eigene Fehlercodes mit dem Präfix "guild_".</summary>
	public static bool IsOwnCode(string code) => code.StartsWith("guild_");

	/// <summary>Übersetzte Meldung zu einem Fehlercode; null für einen fremden Code.</summary>
	public static string ErrorText(string code) => code switch
	{
		"guild_already" => TKeys.Tr("GUILD_ALREADY"),
		"guild_not_in" => TKeys.Tr("GUILD_NOT_IN"),
		"guild_name_bad" => string.Format(TKeys.Tr("NAME_ERR_GUILD"),
			GuildConfig.MinNameLength, GuildConfig.MaxNameLength),
		"guild_name_taken" => TKeys.Tr("GUILD_ERR_NAME_TAKEN"),
		"guild_locked" => TKeys.Tr("GUILD_ERR_LOCKED"),
		"guild_level" => string.Format(TKeys.Tr("GUILD_ERR_LEVEL"), GuildConfig.FoundMinLevel),
		"guild_no_gold" => string.Format(TKeys.Tr("GUILD_ERR_GOLD"),
			GuildConfig.FoundCost.ToString("N0")),
		"guild_not_at_guard" => TKeys.Tr(GameSession.Guild.InGuild
			? "GUILD_DISBAND_AT_GUARD" : "GUILD_FOUND_AT_GUARD"),
		"guild_no_right" => TKeys.Tr("GUILD_NO_RIGHT"),
		"guild_not_leader" => TKeys.Tr("GUILD_ERR_NOT_LEADER"),
		"guild_full" => TKeys.Tr("GUILD_FULL"),
		"guild_busy" => TKeys.Tr("GUILD_ERR_BUSY"),
		"guild_not_found" => TKeys.Tr("PARTY_NOT_FOUND"),
		"guild_kingdom" => TKeys.Tr("GUILD_ERR_KINGDOM"),
		"guild_invalid" => TKeys.Tr("GUILD_ERR_INVALID"),
		"guild_leader_leave" => TKeys.Tr("GUILD_ERR_LEADER_LEAVE"),
		"guild_successor_level" => string.Format(TKeys.Tr("GUILD_ERR_SUCC_LEVEL"),
			GuildConfig.SuccessorMinLevel),
		"guild_no_item" => TKeys.Tr("GUILD_ERR_NO_ITEM"),
		"guild_no_invite" => TKeys.Tr("GUILD_NO_INVITE"),
		"guild_skill_max_level" => TKeys.Tr("GUILD_SKILL_ERR_MAX_LEVEL"),
		"guild_skill_no_gold" => TKeys.Tr("GUILD_SKILL_ERR_NO_GOLD"),
		"guild_skill_no_points" => TKeys.Tr("GUILD_SKILL_ERR_NO_POINTS"),
		"guild_skill_max_points" => TKeys.Tr("GUILD_SKILL_ERR_MAX_POINTS"),
		"guild_skill_unknown" => TKeys.Tr("GUILD_SKILL_ERR_UNKNOWN"),
		"guild_skill_mana_full" => TKeys.Tr("GUILD_SKILL_ERR_MANA_FULL"),
		"guild_skill_bad_amount" => TKeys.Tr("GUILD_SKILL_ERR_AMOUNT"),
		"guild_skill_no_mana" => TKeys.Tr("GUILD_SKILL_ERR_NO_MANA"),
		"guild_skill_cooldown" => TKeys.Tr("GUILD_SKILL_ERR_COOLDOWN"),
		"guild_skill_no_war" => TKeys.Tr("GUILD_SKILL_ERR_NO_WAR"),
		"guild_skill_not_learned" => TKeys.Tr("GUILD_SKILL_ERR_NOT_LEARNED"),
		_ => null,
	};

	/// <summary>Macht ein Gildenereignis im Chat sichtbar — Gründung, Beitritt, Austritt, Leiterwechsel, Auflösung.</summary>
	public static void Event(string code, string name)
	{
		// Ignores case, so an event that names the player with different capitalisation still gets
		// the first-person texts for "left" and "kicked".
		bool self = string.Equals(name, GameSession.CharacterName, StringComparison.OrdinalIgnoreCase);
		// Most texts put the name before the translated phrase. "invited" puts it after, and
		// "created" and "disbanded" do not use it at all. Any other code gives null.
		string text = code switch
		{
			"created" => TKeys.Tr("GUILD_CREATED"),
			"left" => self ? TKeys.Tr("GUILD_LEFT") : name + " " + TKeys.Tr("GUILD_MEMBER_LEFT"),
			"kicked" => self ? TKeys.Tr("GUILD_KICKED_SELF") : name + " " + TKeys.Tr("GUILD_KICKED"),
			"joined" => name + " " + TKeys.Tr("GUILD_JOINED"),
			"declined" => name + " " + TKeys.Tr("GUILD_EV_DECLINED"),
			"expired" => name + " " + TKeys.Tr("GUILD_EV_EXPIRED"),
			"invited" => TKeys.Tr("GUILD_EV_INVITED") + " " + name,
			"disbanded" => TKeys.Tr("GUILD_DISBANDED"),
			"leader" => name + " " + TKeys.Tr("GUILD_NEW_LEADER"),
			_ => null,
		};
		// A null text comes from an unknown event code, which is dropped without adding a chat
		// line.
		if (text != null) GameSession.Chat.AddSystem(text);
	}

	/// <summary>Anzeigename eines Rangs: sein eigener Name oder ein nummerierter Standardname.</summary>
	public static string RankName(int rank, string name) =>
		!string.IsNullOrEmpty(name) ? name : $"{TKeys.Tr("GUILD_RANK_N")} {rank + 1}";

	/// <summary>Führungsrang eines Mitglieds.</summary>
	public static string RankOf(GuildData guild, GuildMember member) =>
		member.IsLeader ? TKeys.Tr("GUILD_RANK_LEADER")
			: RankName(member.Rank,
				guild.Ranks.Count > member.Rank ? guild.Ranks[member.Rank].Name : "");

	/// <summary>Kurzform für das Charakterfenster: Gildenname und Rang.</summary>
	public static string Summary(GuildData guild)
	{
		// Returns before Self or Name is read when the player is not in a guild.
		if (!guild.InGuild) return TKeys.Tr("CHAR_NO_GUILD");
		var self = guild.Self;
		// With no own member entry, only the guild name is shown; otherwise the rank is appended.
		// For example, a non-leader at rank index 2 whose rank slot is missing or unnamed gets the
		// numbered default label with 3, because RankName adds one to the zero-based index.
		return self is null ? guild.Name : guild.Name + " (" + RankOf(guild, self) + ")";
	}

	/// <summary>Reihenfolge der Rechte in der Oberfläche.</summary>
	public static readonly GuildPermission[] AllPermissions =
	{
		GuildPermission.Invite, GuildPermission.Kick, GuildPermission.Notice,
		GuildPermission.Skills, GuildPermission.Fighter, GuildPermission.Bank,
	};

	/// <summary>Übersetzungsschlüssel eines einzelnen Rechts.</summary>
	public static string PermissionKey(GuildPermission permission) => permission switch
	{
		GuildPermission.Invite => "GUILD_INVITE",
		GuildPermission.Kick => "GUILD_KICK",
		GuildPermission.Notice => "GUILD_RIGHT_WRITE",
		GuildPermission.Skills => "GUILD_RIGHT_SKILLS",
		GuildPermission.Fighter => "GUILD_RIGHT_FIGHTER",
		_ => "GUILD_RIGHT_BANK",
	};
}
