/*
 * Defines every message that crosses the wire in either direction and the helpers that turn them
 * into JSON and back. Each client-to-server message derives from ClientMsg and each
 * server-to-client message from ServerMsg. Each derived type is registered on its root with a "t"
 * tag, so one Deserialize call on the root picks the concrete class from that tag. Net keeps the
 * limits shared by both ends and sends all conversion through DataFiles. Parsing returns null
 * instead of throwing on bad input, so every caller has to check for null before dispatching.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

// The wire format between client and server:
//   * JSON text messages;
//   * client->server: you say what you intend ("move", "attack", "skill", "use"),
//     the server checks everything and answers with facts;
//   * server->client: happenings and state patches ("snap", "hit", "hurt"...).
//
// Every polymorphic JSON root uses the "t" discriminator.
namespace Obverio;

// ============================================================ CLIENT -> SERVER

[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(HelloMsg), "hello")]
[JsonDerivedType(typeof(MoveMsg), "move")]
[JsonDerivedType(typeof(AttackMsg), "attack")]
[JsonDerivedType(typeof(SkillMsg), "skill")]
[JsonDerivedType(typeof(UseItemMsg), "use")]
[JsonDerivedType(typeof(UnequipMsg), "unequip")]
[JsonDerivedType(typeof(MoveItemMsg), "move_item")]
[JsonDerivedType(typeof(PickupMsg), "pickup")]
[JsonDerivedType(typeof(DropItemMsg), "drop_item")]
[JsonDerivedType(typeof(ChatSendMsg), "chat")]
[JsonDerivedType(typeof(ReviveMsg), "revive")]
[JsonDerivedType(typeof(RescueMsg), "rescue")]
[JsonDerivedType(typeof(PingMsg), "ping")]
[JsonDerivedType(typeof(PartyInviteMsg), "party_invite")]
[JsonDerivedType(typeof(PartyAnswerMsg), "party_answer")]
[JsonDerivedType(typeof(PartyLeaveMsg), "party_leave")]
[JsonDerivedType(typeof(PartyKickMsg), "party_kick")]
[JsonDerivedType(typeof(PartyPingMsg), "party_ping")]
[JsonDerivedType(typeof(BlockListMsg), "block_list")]
[JsonDerivedType(typeof(DmSendMsg), "dm_send")]
[JsonDerivedType(typeof(DmQueryMsg), "dm_query")]
[JsonDerivedType(typeof(ShopBuyMsg), "shop_buy")]
[JsonDerivedType(typeof(ShopSellMsg), "shop_sell")]
[JsonDerivedType(typeof(UpgradeMsg), "upgrade")]
[JsonDerivedType(typeof(PortalMsg), "portal")]
[JsonDerivedType(typeof(TeleporterTravelMsg), "teleporter_travel")]
[JsonDerivedType(typeof(QuestAcceptMsg), "quest_accept")]
[JsonDerivedType(typeof(QuestTurnInMsg), "quest_turnin")]
[JsonDerivedType(typeof(QuestTalkMsg), "quest_talk")]
[JsonDerivedType(typeof(QuestReachedMsg), "quest_reached")]
[JsonDerivedType(typeof(ClassChooseMsg), "class_choose")]
[JsonDerivedType(typeof(StorageOpenMsg), "storage_open")]
[JsonDerivedType(typeof(StorageCloseMsg), "storage_close")]
[JsonDerivedType(typeof(StorageCreateMsg), "storage_create")]
[JsonDerivedType(typeof(StorageUnlockMsg), "storage_unlock")]
[JsonDerivedType(typeof(StorageDepositMsg), "storage_deposit")]
[JsonDerivedType(typeof(StorageWithdrawMsg), "storage_withdraw")]
[JsonDerivedType(typeof(StorageMoveMsg), "storage_move")]
[JsonDerivedType(typeof(StorageExpandMsg), "storage_expand")]
[JsonDerivedType(typeof(MountSelectMsg), "mount_select")]
[JsonDerivedType(typeof(MountRideMsg), "mount_ride")]
[JsonDerivedType(typeof(MountCageMsg), "mount_cage")]
[JsonDerivedType(typeof(MountCallMsg), "mount_call")]
[JsonDerivedType(typeof(TransformEndMsg), "transform_end")]
[JsonDerivedType(typeof(ItemShopOpenMsg), "itemshop_open")]
[JsonDerivedType(typeof(ItemShopBuyMsg), "itemshop_buy")]
[JsonDerivedType(typeof(ItemShopClaimMsg), "itemshop_claim")]
[JsonDerivedType(typeof(ApplyItemMsg), "apply_item")]
[JsonDerivedType(typeof(KingdomChangeMsg), "kingdom_change")]
[JsonDerivedType(typeof(RenameMsg), "rename_character")]
[JsonDerivedType(typeof(ShowItemMsg), "show_item")]
[JsonDerivedType(typeof(SkillLearnMsg), "skill_learn")]
[JsonDerivedType(typeof(SkillItemMsg), "skill_item")]
[JsonDerivedType(typeof(SkillTeacherResetMsg), "skill_teacher_reset")]
[JsonDerivedType(typeof(FishCastMsg), "fish_cast")]
[JsonDerivedType(typeof(FishReelMsg), "fish_reel")]
[JsonDerivedType(typeof(FishHoldMsg), "fish_hold")]
[JsonDerivedType(typeof(FishCancelMsg), "fish_cancel")]
[JsonDerivedType(typeof(FishKillMsg), "fish_kill")]
[JsonDerivedType(typeof(FishGrillMsg), "fish_grill")]
[JsonDerivedType(typeof(CampfirePlaceMsg), "campfire_place")]
[JsonDerivedType(typeof(RodUpgradeMsg), "rod_upgrade")]
[JsonDerivedType(typeof(MineStartMsg), "mine_start")]
[JsonDerivedType(typeof(MineCancelMsg), "mine_cancel")]
[JsonDerivedType(typeof(PickUpgradeMsg), "pick_upgrade")]
[JsonDerivedType(typeof(LeadRoleMsg), "lead_role")]
[JsonDerivedType(typeof(TradeRequestMsg), "trade_request")]
[JsonDerivedType(typeof(TradeAnswerMsg), "trade_answer")]
[JsonDerivedType(typeof(TradeItemMsg), "trade_item")]
[JsonDerivedType(typeof(TradeGoldMsg), "trade_gold")]
[JsonDerivedType(typeof(TradeReadyMsg), "trade_ready")]
[JsonDerivedType(typeof(TradeCancelMsg), "trade_cancel")]
[JsonDerivedType(typeof(GuildOpenMsg), "guild_open")]
[JsonDerivedType(typeof(GuildCreateMsg), "guild_create")]
[JsonDerivedType(typeof(GuildInviteMsg), "guild_invite")]
[JsonDerivedType(typeof(GuildAnswerMsg), "guild_answer")]
[JsonDerivedType(typeof(GuildLeaveMsg), "guild_leave")]
[JsonDerivedType(typeof(GuildKickMsg), "guild_kick")]
[JsonDerivedType(typeof(GuildRankNameMsg), "guild_rank_name")]
[JsonDerivedType(typeof(GuildRankPermMsg), "guild_rank_perm")]
[JsonDerivedType(typeof(GuildMemberRankMsg), "guild_member_rank")]
[JsonDerivedType(typeof(GuildNoticeMsg), "guild_notice")]
[JsonDerivedType(typeof(GuildDisbandMsg), "guild_disband")]
[JsonDerivedType(typeof(GuildSuccessorMsg), "guild_successor")]
[JsonDerivedType(typeof(GuildSuccessorAnswerMsg), "guild_successor_answer")]
[JsonDerivedType(typeof(GuildBankOpenMsg), "guild_bank_open")]
[JsonDerivedType(typeof(GuildBankCloseMsg), "guild_bank_close")]
[JsonDerivedType(typeof(GuildBankDepositMsg), "guild_bank_deposit")]
[JsonDerivedType(typeof(GuildBankWithdrawMsg), "guild_bank_withdraw")]
[JsonDerivedType(typeof(GuildBankMoveMsg), "guild_bank_move")]
[JsonDerivedType(typeof(GuildBankGoldInMsg), "guild_bank_gold_in")]
[JsonDerivedType(typeof(GuildBankGoldOutMsg), "guild_bank_gold_out")]
[JsonDerivedType(typeof(GuildLevelUpMsg), "guild_level_up")]
[JsonDerivedType(typeof(GuildSkillPointMsg), "guild_skill_point")]
[JsonDerivedType(typeof(GuildManaFillMsg), "guild_mana_fill")]
[JsonDerivedType(typeof(GuildSkillUseMsg), "guild_skill_use")]
[JsonDerivedType(typeof(LeaveRequestMsg), "leave_request")]
[JsonDerivedType(typeof(LeaveCancelMsg), "leave_cancel")]
[JsonDerivedType(typeof(ChannelSwitchMsg), "channel_switch")]
[JsonDerivedType(typeof(DoctorOpenMsg), "doctor_open")]
[JsonDerivedType(typeof(DoctorGiveMsg), "doctor_give")]
[JsonDerivedType(typeof(DoctorResetMsg), "doctor_reset")]
[JsonDerivedType(typeof(RebirthDoMsg), "rebirth_do")]
[JsonDerivedType(typeof(StatSpendMsg), "stat_spend")]
[JsonDerivedType(typeof(PrestigeShowMsg), "prestige_show")]
[JsonDerivedType(typeof(BestiaryTeleportMsg), "bestiary_teleport")]
[JsonDerivedType(typeof(PrestigeClaimMsg), "prestige_claim")]
[JsonDerivedType(typeof(DuelRequestMsg), "duel_request")]
[JsonDerivedType(typeof(DuelAnswerMsg), "duel_answer")]
[JsonDerivedType(typeof(DuelCancelMsg), "duel_cancel")]
[JsonDerivedType(typeof(WarOpenMsg), "war_open")]
[JsonDerivedType(typeof(WarChallengeMsg), "war_challenge")]
[JsonDerivedType(typeof(WarAnswerMsg), "war_answer")]
[JsonDerivedType(typeof(WarJoinMsg), "war_join")]
[JsonDerivedType(typeof(WarCancelMsg), "war_cancel")]
[JsonDerivedType(typeof(MailOpenMsg), "mail_open")]
[JsonDerivedType(typeof(MailSendMsg), "mail_send")]
[JsonDerivedType(typeof(MailReadMsg), "mail_read")]
[JsonDerivedType(typeof(MailTakeMsg), "mail_take")]
[JsonDerivedType(typeof(MailDeleteMsg), "mail_delete")]
[JsonDerivedType(typeof(FriendOpenMsg), "friend_open")]
[JsonDerivedType(typeof(FriendAddMsg), "friend_add")]
[JsonDerivedType(typeof(FriendAnswerMsg), "friend_answer")]
[JsonDerivedType(typeof(FriendRemoveMsg), "friend_remove")]
public abstract class ClientMsg { }

/// <summary>
/// Registered on ClientMsg as "bestiary_teleport". Monster starts as "", so a message that leaves
/// the field out still carries a non-null string.
/// </summary>
public sealed class BestiaryTeleportMsg : ClientMsg { public string Monster { get; set; } = ""; }
/// <summary>
/// Registered as "prestige_claim". Task defaults to "" in the same way when the field is absent.
/// </summary>
public sealed class PrestigeClaimMsg : ClientMsg { public string Task { get; set; } = ""; }
/// <summary>
/// Derives from ServerMsg, so it travels server to client even though it sits among the client
/// messages. It is registered on ServerMsg as "lang_read", and a server parser resolves that tag to
/// this class.
/// </summary>
public sealed class LangReadMsg : ServerMsg { public string Code { get; set; } = ""; public string Language { get; set; } = ""; public int Rank { get; set; } public int Left { get; set; } public long WaitSeconds { get; set; } }

// Fresh connection. A separate connection per character slot: Slot 0..5 + Create.
public sealed class HelloMsg : ClientMsg
{
    /// <summary>
    /// Defaults to the Net.Version constant of the build that creates the message, so a client that
    /// never sets it still sends its own protocol number.
    /// </summary>
    public int Version { get; set; } = Net.Version;
    public string Token { get; set; } = "";
    /// <summary>
    /// Slots are counted from zero, so with Net.MaxCharacters at 6 the usable slots are 0 through
    /// 5.
    /// </summary>
    public int Slot { get; set; } = 0;                 // which character slot
    /// <summary>
    /// Has no initializer, so it stays null when the field is missing from the JSON.
    /// </summary>
    public CreateRequest Create { get; set; }          // fill in to create a character in that slot
    /// <summary>
    /// Counted from one, unlike Slot: with Net.Channels at 6 the range is 1 through 6. The default
    /// of 1 asks for the first channel.
    /// </summary>
    public int Channel { get; set; } = 1;              // which channel (1..Channels) the client wants; server may send you elsewhere if full
}
/// <summary>
/// Not a ClientMsg and has no tag of its own; it travels only as the Create property inside a hello
/// message.
/// </summary>
public sealed class CreateRequest
{
    /// <summary>
    /// NameRules.ValidCharacterName accepts 3 to 20 characters from A-Z, a-z, 0-9 and underscore.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Class and Kingdom have no initializers, so a request that leaves them out gets each type's
    /// default value.
    /// </summary>
    public ClassId Class { get; set; }
    public KingdomId Kingdom { get; set; }
}

/// <summary>
/// X and Z are the same ground-plane axes that MovePath and WalkGrid take as x and z, and Yaw
/// carries the facing separately from the position.
/// </summary>
public sealed class MoveMsg : ClientMsg { public int Seq { get; set; } public float X { get; set; } public float Z { get; set; } public float Yaw { get; set; } }
/// <summary>
/// Carries only the target number, no position or facing.
/// </summary>
public sealed class AttackMsg : ClientMsg { public int Target { get; set; } }
/// <summary>
/// Id defaults to "" when absent. A skill message carries both a target number and a facing yaw, so
/// it can hold either or both.
/// </summary>
public sealed class SkillMsg : ClientMsg { public string Id { get; set; } = ""; public int Target { get; set; } public float Yaw { get; set; } }
/// <summary>
/// Index is an int, so any value up to int's range arrives as sent.
/// </summary>
public sealed class UseItemMsg : ClientMsg { public int Index { get; set; } }
public sealed class UnequipMsg : ClientMsg { public string Slot { get; set; } = ""; }
/// <summary>
/// From and To both default to 0 when a field is missing, which makes a message without them a move
/// from index 0 to index 0.
/// </summary>
public sealed class MoveItemMsg : ClientMsg { public int From { get; set; } public int To { get; set; } }
/// <summary>
/// Id defaults to 0 when absent.
/// </summary>
public sealed class PickupMsg : ClientMsg { public int Id { get; set; } }
public sealed class ChatSendMsg : ClientMsg
{
    /// <summary>
    /// With WhenWritingDefault, serializing leaves Channel out whenever it equals its type's
    /// default. Reading a message without the field gives that same default back, so the default
    /// channel survives a round trip by being absent.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ChatChannel Channel { get; set; }
    /// <summary>
    /// Defaults to "" so an absent text is empty rather than null.
    /// </summary>
    public string Text { get; set; } = "";
}
/// <summary>
/// A missing Here reads as false.
/// </summary>
public sealed class ReviveMsg : ClientMsg { public bool Here { get; set; } }
/// <summary>
/// Has no properties: the "rescue" tag alone is the whole request.
/// </summary>
public sealed class RescueMsg : ClientMsg { }
/// <summary>
/// T is echoed back in the pong, so the sender can measure round-trip time.
/// </summary>
// T goes on the wire as "ts": "t" is the discriminator.
public sealed class PingMsg : ClientMsg { [JsonPropertyName("ts")] public long T { get; set; } }
/// <summary>
/// NameRules.IsAsciiWord accepts a non-empty run of A-Z, a-z, 0-9 and underscore, with no spaces.
/// </summary>
public sealed class PartyInviteMsg : ClientMsg { public string Name { get; set; } = ""; }
/// <summary>
/// A missing Accept reads as false, so an answer without the field counts as a refusal.
/// </summary>
public sealed class PartyAnswerMsg : ClientMsg { public bool Accept { get; set; } }
/// <summary>
/// Like RescueMsg, only the "party_leave" tag is sent.
/// </summary>
public sealed class PartyLeaveMsg : ClientMsg { }

// ============================================================ SERVER -> CLIENT

[JsonPolymorphic(TypeDiscriminatorPropertyName = "t")]
[JsonDerivedType(typeof(WelcomeMsg), "welcome")]
[JsonDerivedType(typeof(SheetMsg), "sheet")]
[JsonDerivedType(typeof(PrestigeGrantedMsg), "prestige_granted")]
[JsonDerivedType(typeof(SnapMsg), "snap")]
[JsonDerivedType(typeof(HitMsg), "hit")]
[JsonDerivedType(typeof(HurtMsg), "hurt")]
[JsonDerivedType(typeof(MonsterSkillMsg), "mskill")]
[JsonDerivedType(typeof(ChatMsg), "chat")]
[JsonDerivedType(typeof(CorrectMsg), "correct")]
[JsonDerivedType(typeof(ErrorMsg), "error")]
[JsonDerivedType(typeof(PongMsg), "pong")]
[JsonDerivedType(typeof(PartyInviteRecvMsg), "party_invited")]
[JsonDerivedType(typeof(PartyInviteEndMsg), "party_invite_end")]
[JsonDerivedType(typeof(PartyStateMsg), "party_state")]
[JsonDerivedType(typeof(PartyNoticeMsg), "party_notice")]
[JsonDerivedType(typeof(PartyPingRecvMsg), "party_pinged")]
[JsonDerivedType(typeof(WhisperMsg), "whisper")]
[JsonDerivedType(typeof(DmMsg), "dm")]
[JsonDerivedType(typeof(DmSentMsg), "dm_sent")]
[JsonDerivedType(typeof(DmStatusMsg), "dm_status")]
[JsonDerivedType(typeof(UpgradeResultMsg), "upgrade_result")]
[JsonDerivedType(typeof(TravelMsg), "travel")]
[JsonDerivedType(typeof(ClassChosenMsg), "class_chosen")]
[JsonDerivedType(typeof(StorageStateMsg), "storage_state")]
[JsonDerivedType(typeof(MountStateMsg), "mount_state")]
[JsonDerivedType(typeof(ItemShopStateMsg), "itemshop_state")]
[JsonDerivedType(typeof(ItemShopResultMsg), "itemshop_result")]
[JsonDerivedType(typeof(WrenchChestMsg), "wrench_chest")]
[JsonDerivedType(typeof(SkillResultMsg), "skill_result")]
[JsonDerivedType(typeof(FishCastOkMsg), "fish_cast_ok")]
[JsonDerivedType(typeof(FishResultMsg), "fish_result")]
[JsonDerivedType(typeof(FishStateMsg), "fish_state")]
[JsonDerivedType(typeof(RodUpgradeResultMsg), "rod_upgrade_result")]
[JsonDerivedType(typeof(CampfireStateMsg), "campfire_state")]
[JsonDerivedType(typeof(MineStartOkMsg), "mine_start_ok")]
[JsonDerivedType(typeof(MineResultMsg), "mine_result")]
[JsonDerivedType(typeof(PickUpgradeResultMsg), "pick_upgrade_result")]
[JsonDerivedType(typeof(MineReadMsg), "mine_read")]
[JsonDerivedType(typeof(LeadBonusMsg), "lead_bonus")]
[JsonDerivedType(typeof(LeadReadMsg), "lead_read")]
[JsonDerivedType(typeof(TransformStateMsg), "transform_state")]
[JsonDerivedType(typeof(TransformReadMsg), "transform_read")]
[JsonDerivedType(typeof(BuffStateMsg), "buff_state")]
[JsonDerivedType(typeof(StatusStateMsg), "status_state")]
[JsonDerivedType(typeof(LangReadMsg), "lang_read")]
// Trading between two players.
[JsonDerivedType(typeof(TradeInviteMsg), "trade_invited")]
[JsonDerivedType(typeof(TradeInviteEndMsg), "trade_invite_end")]
[JsonDerivedType(typeof(TradeStateMsg), "trade_state")]
[JsonDerivedType(typeof(TradeNoticeMsg), "trade_notice")]
// Leaving: a countdown, then the character is out of the world.
[JsonDerivedType(typeof(LeaveCountMsg), "leave_count")]
[JsonDerivedType(typeof(LeaveDoneMsg), "leave_done")]
[JsonDerivedType(typeof(GuildStateMsg), "guild_state")]
[JsonDerivedType(typeof(GuildInviteRecvMsg), "guild_invited")]
[JsonDerivedType(typeof(GuildInviteEndMsg), "guild_invite_end")]
[JsonDerivedType(typeof(GuildSuccessorRecvMsg), "guild_successor_offer")]
[JsonDerivedType(typeof(GuildSuccessorEndMsg), "guild_successor_end")]
[JsonDerivedType(typeof(GuildNoticeEventMsg), "guild_event")]
[JsonDerivedType(typeof(GuildBankStateMsg), "guild_bank_state")]
[JsonDerivedType(typeof(DoctorStateMsg), "doctor_state")]
[JsonDerivedType(typeof(DoctorResultMsg), "doctor_result")]
[JsonDerivedType(typeof(DuelInviteMsg), "duel_invited")]
[JsonDerivedType(typeof(DuelInviteEndMsg), "duel_invite_end")]
[JsonDerivedType(typeof(DuelStateMsg), "duel_state")]
[JsonDerivedType(typeof(DuelEndMsg), "duel_end")]
[JsonDerivedType(typeof(PvpNoticeMsg), "pvp_notice")]
[JsonDerivedType(typeof(WarInviteMsg), "war_invited")]
[JsonDerivedType(typeof(WarInviteEndMsg), "war_invite_end")]
[JsonDerivedType(typeof(WarAnnounceMsg), "war_announce")]
[JsonDerivedType(typeof(WarJoinCallMsg), "war_join_call")]
[JsonDerivedType(typeof(WarStateMsg), "war_state")]
[JsonDerivedType(typeof(WarEndMsg), "war_end")]
[JsonDerivedType(typeof(WarLeftMsg), "war_left")]
[JsonDerivedType(typeof(WarBuffMsg), "war_buff")]
[JsonDerivedType(typeof(WarOverviewMsg), "war_overview")]
[JsonDerivedType(typeof(WarObjectivesMsg), "war_objectives")]
[JsonDerivedType(typeof(WarNoticeMsg), "war_notice")]
[JsonDerivedType(typeof(MailListMsg), "mail_list")]
[JsonDerivedType(typeof(MailBodyMsg), "mail_body")]
[JsonDerivedType(typeof(MailResultMsg), "mail_result")]
[JsonDerivedType(typeof(MailNoticeMsg), "mail_notice")]
[JsonDerivedType(typeof(FriendListMsg), "friend_list")]
[JsonDerivedType(typeof(FriendRequestRecvMsg), "friend_request")]
[JsonDerivedType(typeof(FriendRequestEndMsg), "friend_request_end")]
[JsonDerivedType(typeof(FriendNoticeMsg), "friend_notice")]
public abstract class ServerMsg { }

/// <summary>
/// Shared by both ends. Because these are const fields, their values are compiled into every
/// caller, so both sides need rebuilding after a change.
/// </summary>
public static class Net
{
    /// <summary>
    /// HelloMsg.Version takes this as its default.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// Applies around the player in every direction, so the covered area is 280 units across.
    /// </summary>
    public const float ViewRadius = 140f;      // what a player receives
    /// <summary>
    /// Limits the count of monsters sent to one player, separately from the distance limit in
    /// ViewRadius.
    /// </summary>
    public const int MaxVisibleMonsters = 72;  // cap on monsters sent to one player
    /// <summary>
    /// Matches the zero-based HelloMsg.Slot, so the highest slot index is 5.
    /// </summary>
    public const int MaxCharacters = 6;        // characters per account, one connection per slot
    /// <summary>
    /// Matches the one-based HelloMsg.Channel, so the channels run from 1 to 6.
    /// </summary>
    public const int Channels = 6;             // shards of the same world, chosen at login
    /// <summary>
    /// With 6 channels of 120 players, one world holds 720 players across all its channels.
    /// </summary>
    public const int ChannelCapacity = 120;    // players per channel before login picks another one

    /// <summary>
    /// There is one overload per root, so both directions use the same compact serializer while the
    /// message keeps its ClientMsg or ServerMsg type at the call.
    /// </summary>
    public static string ToJson(ServerMsg message) => DataFiles.SerializeCompact(message);
    public static string ToJson(ClientMsg message) => DataFiles.SerializeCompact(message);
    /// <summary>
    /// Returns null when reading fails with a JsonException or NotSupportedException, such as
    /// malformed text or a root that can't be mapped to a registered message class. Any other
    /// exception type passes through to the caller.
    /// </summary>
    public static ClientMsg ParseClient(string json)
    {
        // The when filter picks exceptions before anything is caught, so other exception types
        // propagate without ever entering this handler.
        try { return DataFiles.Deserialize<ClientMsg>(json); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return null; }
    }
    /// <summary>
    /// Works like ParseClient but resolves tags against the ServerMsg list, so a client-bound tag
    /// such as "lang_read" parses here and not in ParseClient.
    /// </summary>
    public static ServerMsg ParseServer(string json)
    {
        // A tag registered only on ClientMsg fails here, and the caller gets null.
        try { return DataFiles.Deserialize<ServerMsg>(json); }
        catch (Exception e) when (e is JsonException or NotSupportedException) { return null; }
    }
}
