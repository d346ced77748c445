using System.Text.Json;

namespace Obverio.Shared;

// Mount hub: the player's mounts, the one they'll mount up on and whether they're on it right now.
public sealed class MountCallMsg : ClientMsg
{
    public MountCallMsg() { }
}
public sealed class MountStateMsg : ServerMsg
{
    public Dictionary<string, double> Mounts { get; set; } = new();
    /// <summary>
    /// The mount used on the next mount-up, independent of Riding.
    /// </summary>
    public string Selected { get; set; } = "";
    /// <summary>
    /// Empty string rather than null marks being on foot, so clients compare with "".
    /// </summary>
    public string Riding { get; set; } = "";    // "" while on foot
    public MountStateMsg() { }
}

// Apply a usable on an equipped piece of gear. Tool = inventory index, Target = worn slot.
public sealed class ApplyItemMsg : ClientMsg
{
    public int Tool { get; set; }
    public int Target { get; set; }
    public ApplyItemMsg() { }
}
// Wrench feedback: how many charges the chest has now, whether uses are still pending,
// and the gold after a refund (-1: none).
public sealed class WrenchChestMsg : ServerMsg
{
    public int Amount { get; set; }          // chest's charges after this Wrench
    public bool Pending { get; set; }
    /// <summary>
    /// Defaults to -1 so a message built without setting it reads as "no refund" rather than a
    /// balance of zero gold.
    /// </summary>
    public long Balance { get; set; } = -1;  // gold after the refund; -1 = none
    public WrenchChestMsg() { }
}

public sealed class PrestigeShowMsg : ClientMsg
{
    public string RankId { get; set; } = "";
    public PrestigeShowMsg() { }
}
public sealed class PrestigeGrantedMsg : ServerMsg
{
    public string RankId { get; set; } = "";
    public PrestigeGrantedMsg() { }
}

// PvP duel: a voluntary 1v1.
public abstract class DuelMsg : ClientMsg
{
    protected DuelMsg() { }
}
public sealed class DuelRequestMsg : DuelMsg
{
    public string Name { get; set; } = "";
    public DuelRequestMsg() { }
}
public sealed class DuelAnswerMsg : DuelMsg
{
    public bool Accept { get; set; }
    public DuelAnswerMsg() { }
}
public sealed class DuelCancelMsg : DuelMsg
{
    public DuelCancelMsg() { }
}

// Duel invitation to the challenged player; runs out on its own.
public sealed class DuelInviteMsg : ServerMsg
{
    public int FromId { get; set; }
    public string From { get; set; } = "";
    public float Seconds { get; set; }
    public DuelInviteMsg() { }
}
public sealed class DuelInviteEndMsg : ServerMsg
{
    public DuelInviteEndMsg() { }
}
// Where the duel stands (Phase) and the partner.
public sealed class DuelStateMsg : ServerMsg
{
    public int PartnerId { get; set; }
    public string Partner { get; set; } = "";
    public string Phase { get; set; } = "";
    public float Seconds { get; set; }
    public DuelStateMsg() { }
}
// End of the duel, yours alone; Code "": fight decided, otherwise one of Msg.DuelEnd*.
public sealed class DuelEndMsg : ServerMsg
{
    public bool Won { get; set; }
    /// <summary>
    /// Empty means the fight was decided; any other value is one of the Msg.DuelEnd constants.
    /// </summary>
    public string Code { get; set; } = "";
    public string Partner { get; set; } = "";
    public DuelEndMsg() { }
}
// One-offs of the duel: Code is a constant from Msg, Name the invited player.
public sealed class PvpNoticeMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public PvpNoticeMsg() { }
}

// /rebirth
public sealed class RebirthDoMsg : ClientMsg
{
    public RebirthDoMsg() { }
}
// One skill point put into the attribute.
public sealed class StatSpendMsg : ClientMsg
{
    public StatAttribute Attribute { get; set; }
    public StatSpendMsg() { }
}
// The class choice, with the reward. The class itself arrives with the sheet (SheetMsg).
public sealed class ClassChosenMsg : ServerMsg
{
    public string BranchId { get; set; } = "";
    public int SkillPoints { get; set; }
    public ClassChosenMsg() { }
}

public sealed class WelcomeMsg : ServerMsg
{
    public int PlayerId { get; set; }
    /// <summary>
    /// Assigned only by the sender; deserialised messages get it from JSON, so it is non-null only
    /// when the payload includes it.
    /// </summary>
    public SaveData Sheet { get; set; } = null!;
    public float X { get; set; }
    public float Z { get; set; }

    // 0 = still in the hub.
    public int MapLevel { get; set; }

    public long ServerTime { get; set; }

    // Kingdom of the arrival, -1 = unknown.
    public int MapKingdom { get; set; } = -1;
    public WelcomeMsg() { }
}
public sealed class SheetMsg : ServerMsg
{
    public SaveData Sheet { get; set; } = null!;
    public SheetMsg() { }
}
public sealed class MonsterState
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
    public int Hp { get; set; }
    /// <summary>
    /// A plain int so the client needs no server type; values must stay in step with the server's
    /// mode numbering.
    /// </summary>
    public int Mode { get; set; }        // MonsterBrain.Mode of the server, for the client animation
    public bool Moving { get; set; }
    public bool Running { get; set; }
}

// Snapshot of the world for one player.
public sealed class SnapMsg : ServerMsg
{
    public long Tick { get; set; }
    public List<PlayerState> Players { get; set; } = new();
    public List<MonsterState> Monsters { get; set; } = new();
    public List<LootState> Loot { get; set; } = new();
    public List<VeinState> Veins { get; set; } = new();
    public List<CometState> Comets { get; set; } = new();
    public List<PioneerState> Pioneers { get; set; } = new();
}

// Hits — sent only to involved parties (attacker, target, party)
public sealed class HitMsg : ServerMsg
{
    public int Target { get; set; }
    public int Attacker { get; set; }
    public int Damage { get; set; }
    public bool Crit { get; set; }
    public bool Killed { get; set; }
    public bool Status { get; set; }
}

// Telegraph of a monster skill.
public sealed class MonsterSkillMsg : ServerMsg
{
    public int Id { get; set; }
    public string Skill { get; set; } = "";
    public float Seconds { get; set; }        // time until it lands
    public float Range { get; set; }
}
public sealed class HurtMsg : ServerMsg  // damage taken
{
    public int Damage { get; set; }
    public int From { get; set; }
    public bool Dodged { get; set; }
}

// A chat line; Link is an item shown in chat.
public sealed class ChatMsg : ServerMsg
{
    public string From { get; set; } = "";
    public int FromId { get; set; }
    public ChatChannel Channel { get; set; }
    public string Text { get; set; } = "";
    public ItemLink? Link { get; set; }
}

// Correction after server rejects
public sealed class CorrectMsg : ServerMsg
{
    public float X { get; set; }
    public float Z { get; set; }
}

public sealed class ErrorMsg : ServerMsg
{
    /// <summary>
    /// Clients switch on these constants, so changing a constant's text breaks older clients.
    /// </summary>
    public string Code { get; set; } = "";  // const in Msg, e.g. Msg.NotNow
}
public sealed class PongMsg : ServerMsg
{
    [JsonPropertyName("ts")] public long T { get; set; }  // "t" is the discriminator
    public long ServerTime { get; set; }   // server clock (UTC) for day/night telling
}

// ── Party ──
public sealed class PartyInviteRecvMsg : ServerMsg
{
    public int FromId { get; set; }
    public string From { get; set; } = "";
    public float Seconds { get; set; }   // time left to answer
}
public sealed class PartyInviteEndMsg : ServerMsg { }   // invitation no longer valid
public sealed class PartyStateMsg : ServerMsg
{
    /// <summary>
    /// A zero leader means no party, so the Members list is not meaningful then.
    /// </summary>
    public int LeaderId { get; set; }   // 0 = party dissolved / none
    public int LeaderRank { get; set; } // for the coloured name
    public List<PartyMemberState> Members { get; set; } = new();
}
// One-offs of the party: Code const in Msg, Name whoever caused it (may be "").
public sealed class PartyNoticeMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}
public sealed class PartyPingRecvMsg : ServerMsg
{
    public string From { get; set; } = "";
    public float X { get; set; }
    public float Z { get; set; }
}  // shared position

// ── Whisper / DM ──
// Sent to both sides of a whisper.
public sealed class WhisperMsg : ServerMsg
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
}
public sealed class DmMsg : ServerMsg
{
    public string From { get; set; } = "";
    public string Text { get; set; } = "";
    public KingdomId Kingdom { get; set; }
    public bool HasKingdom { get; set; }
}
// The sender's own line back; Delivered false = no such player online (or oneself).
public sealed class DmSentMsg : ServerMsg
{
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
    public bool Delivered { get; set; }
}

// ── Upgrading ──
public sealed class UpgradeResultMsg : ServerMsg
{
    public string Result { get; set; } = "";
    public int Plus { get; set; }
    public string ItemId { get; set; } = "";
}

// ── Level travel ──
public sealed class TravelMsg : ServerMsg
{
    /// <summary>
    /// Level 0 is the hub, so wilderness levels start at 1.
    /// </summary>
    public int Level { get; set; }   // 0 = hub
    public float X { get; set; }
    public float Z { get; set; }
    public int Channel { get; set; }
}

// ── Leave ──
// The client does not say where it wants to go: the server always knows that.
public sealed class LeaveRequestMsg : ClientMsg
{
    public string Kind { get; set; } = "";
    public LeaveRequestMsg() { }
}
public sealed class LeaveCancelMsg : ClientMsg
{
    public LeaveCancelMsg() { }
}
// ── Channel switch ──
public sealed class ChannelSwitchMsg : ClientMsg
{
    public int Channel { get; set; }
    public ChannelSwitchMsg() { }
}
// Only for the one who starts: countdown display.
public sealed class LeaveCountMsg : ServerMsg
{
    public string Kind { get; set; } = "";
    public int Seconds { get; set; }
    public bool Cancelled { get; set; }
}
// Sent only to the person.
public sealed class LeaveDoneMsg : ServerMsg
{
    public string Kind { get; set; } = "";
}

// ── Skill trees ──
public sealed class SkillLearnMsg : ClientMsg
{
    public string Skill { get; set; } = "";
    public SkillLearnMsg() { }
}
// Reading a learning manual: same as SkillLearnMsg, a manual is "learn it from an item".
public sealed class SkillItemMsg : ClientMsg
{
    public int Index { get; set; }
    public string Skill { get; set; } = "";
    public SkillItemMsg() { }
}
// Paid branch reset at a skill tree NPC.
public sealed class SkillTeacherResetMsg : ClientMsg
{
    public SkillTeacherResetMsg() { }
}
public sealed class SkillResultMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public string Skill { get; set; } = "";
    public int Left { get; set; }        // remaining points (this branch)
    public long WaitSeconds { get; set; }
    public int Points { get; set; }
    public int Rank { get; set; }
}

// ── Storage chest ──
// Every storage message carries its chest (Shop).
public abstract class StorageMsg : ClientMsg
{
    public bool Shop { get; set; }
    protected StorageMsg() { }
}
public sealed class StorageOpenMsg : StorageMsg
{
    public StorageOpenMsg() { }
}
public sealed class StorageCloseMsg : StorageMsg
{
    public StorageCloseMsg() { }
}
public sealed class StorageCreateMsg : StorageMsg
{
    public string Pin { get; set; } = "";
    public StorageCreateMsg() { }
}
public sealed class StorageUnlockMsg : StorageMsg
{
    public string Pin { get; set; } = "";
    public StorageUnlockMsg() { }
}
public sealed class StorageDepositMsg : StorageMsg
{
    public int From { get; set; }
    /// <summary>
    /// -1 leaves the target slot unset; the server picks the position.
    /// </summary>
    public int To { get; set; } = -1;
    public StorageDepositMsg() { }
}
public sealed class StorageWithdrawMsg : StorageMsg
{
    public int From { get; set; }
    public int To { get; set; } = -1;
    public StorageWithdrawMsg() { }
}
public sealed class StorageMoveMsg : StorageMsg
{
    public int From { get; set; }
    public int To { get; set; }
    public StorageMoveMsg() { }
}
public sealed class StorageExpandMsg : StorageMsg
{
    public StorageExpandMsg() { }
}
public sealed class StorageStateMsg : ServerMsg
{
    public bool Shop { get; set; }
    public StorageView View { get; set; } = new();
}
// ── Teleporter ──
public sealed class TeleporterTravelMsg : ClientMsg
{
    public int Level { get; set; }
    public TeleporterTravelMsg() { }
}

// ── Trading ──
public abstract class TradeMsg : ClientMsg
{
    protected TradeMsg() { }
}
public sealed class TradeRequestMsg : TradeMsg
{
    public string Name { get; set; } = "";
    public TradeRequestMsg() { }
}
public sealed class TradeAnswerMsg : TradeMsg
{
    public bool Accept { get; set; }
    public TradeAnswerMsg() { }
}
public sealed class TradeItemMsg : TradeMsg
{
    public int Index { get; set; }
    /// <summary>
    /// Defaults to true, so a message without the flag adds the item; false is needed to take it
    /// back.
    /// </summary>
    public bool Add { get; set; } = true;
    public TradeItemMsg() { }
}
public sealed class TradeGoldMsg : TradeMsg
{
    public long Gold { get; set; }
    public TradeGoldMsg() { }
}
public sealed class TradeReadyMsg : TradeMsg
{
    /// <summary>
    /// Defaults to true, so a message without the flag marks ready; false withdraws it.
    /// </summary>
    public bool Ready { get; set; } = true;
    public TradeReadyMsg() { }
}
public sealed class TradeCancelMsg : TradeMsg
{
    public TradeCancelMsg() { }
}
public sealed class TradeInviteMsg : ServerMsg
{
    public int FromId { get; set; }
    public float Seconds { get; set; }
    public string From { get; set; } = "";
    public TradeInviteMsg() { }
}
public sealed class TradeInviteEndMsg : ServerMsg
{
    public TradeInviteEndMsg() { }
}
// Full offer + gold, both sides; the client's state is replaced as a whole (no deltas).
public sealed class TradeSideView
{
    /// <summary>
    /// Sent in full each time: the client replaces its whole view, so dropping an item from this
    /// list removes it on the client.
    /// </summary>
    public List<StackSave> Items { get; set; } = new();
    public long Gold { get; set; }
    public bool Ready { get; set; }
}
public sealed class TradeStateMsg : ServerMsg
{
    public bool Open { get; set; }
    public string Partner { get; set; } = "";
    public TradeSideView Mine { get; set; } = new();
    public TradeSideView Theirs { get; set; } = new();
    public TradeStateMsg() { }
}
public sealed class TradeNoticeMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public TradeNoticeMsg() { }
}

// ── Transformation ──
// "" = back in human form.
public sealed class TransformStateMsg : ServerMsg
{
    /// <summary>
    /// Empty string means human form again, so Seconds carries no meaning then.
    /// </summary>
    public string Monster { get; set; } = "";
    public double Seconds { get; set; }
}
public sealed class TransformReadMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public int Left { get; set; }
    public long WaitSeconds { get; set; }
    public int Rank { get; set; }
}
public sealed class TransformEndMsg : ClientMsg
{
    public TransformEndMsg() { }
}

// ── NPC ──
public sealed class NpcDto
{
    public string? Id { get; set; }
    public string? Kind { get; set; }
    public string? NameKey { get; set; }
    public string? Model { get; set; }
    public bool Released { get; set; }
}
public sealed class NpcsFile
{
    public List<NpcDto> Npcs { get; set; } = new();
}

// The NPC catalogue: npcs.json.
public static class NpcDatabase
{
    public const string ErrorMissing = "npc_missing";

    private static List<NpcDto>? _all;
    /// <summary>
    /// Loaded lazily on first use and cached until Reload. A file whose Npcs is null becomes an
    /// empty list, which IsReleased reads as "everyone released".
    /// </summary>
    private static List<NpcDto> All => _all ??= DataFiles.Read<NpcsFile>("npcs.json").Npcs ?? new();
    public static void Reload() => _all = null;   // /reload

    // Missing in the data: the NPC does not exist.
    public static NpcDto? For(NpcKind kind) =>
        All.FirstOrDefault(n => DataFiles.ParseEnum(n.Kind, (NpcKind)(-1)) == kind);

    // Without any NPC data everyone counts as released.
    public static bool IsReleased(NpcKind kind) => All.Count == 0 || For(kind)?.Released == true;

    // The NPC kind that keeps the given shop.
    public static NpcKind ShopKeeper(string shop) => shop switch
    {
        "angler" => NpcKind.Angler,
        "smith" => NpcKind.Blacksmith,
        _ => NpcKind.Merchant
    };
}

// The NPC placement (npc_spots.json): one entry per place of the room and kind.
// Kind names that match no NPC kind are ignored silently.
public sealed class NpcSpotDto
{
    public KingdomId Kingdom { get; set; }
    public int Level { get; set; }   // 0 = the kingdom's hub, otherwise a wilderness level of it
    public string? Kind { get; set; }   // JSON text ("Towncrier"); "" / unknown = ignore entry
    public float X { get; set; }
    public float Z { get; set; }
}
public sealed class NpcSpotsFile
{
    public List<NpcSpotDto> Spots { get; set; } = new();
}
public static class NpcSpots
{
    public const string FileName = "npc_spots.json";
    public const float TalkRange = 6f;
    public const float Slack = 2f;

    // null = file missing: no distance check.
    private static List<NpcSpotDto>? _all;
    private static bool _loaded;
    private static List<NpcSpotDto>? All
    {
        get
        {
            // The flag, not a null _all, marks that loading happened, because null is also the
            // cached result for a missing or unparsable file. Without it the file would be read
            // and the warning logged on every access.
            if (!_loaded)
            {
                // Set before reading so a failing parse is not retried on each call; only Reload
                // clears it.
                _loaded = true;
                var text = DataStore.Source.ReadText(FileName);
                _all = text is null ? null : Parse(text);
                if (_all is null)
                    GameLog.Warning("npc_spots.json fehlt: Dorfbewohner werden ohne Abstand geprüft");
            }
            return _all;
        }
    }
    public static bool HasData => All is not null;

    /// <summary>
    /// Both fields are reset so the next access reads and parses the file anew.
    /// </summary>
    public static void Reload() { _loaded = false; _all = null; }

    // Hooking in data for unit tests: null = file missing.
    public static void UseForTests(IEnumerable<NpcSpotDto>? spots)
    {
        // Passing null leaves _loaded false, so the next access loads the real file again. To
        // force "file missing" without reading from disk, use DisableForTests instead.
        _loaded = spots is not null;
        _all = spots?.ToList();
    }
    /// <summary>
    /// Marks the data as loaded with nothing in it, which is the same state a missing file leaves,
    /// so Near always returns true.
    /// </summary>
    public static void DisableForTests() { _loaded = true; _all = null; }

    // null = invalid; valid but without a `spots` key = no placement.
    public static List<NpcSpotDto>? Parse(string text)
    {
        // A valid document lacking the spots key yields an empty list, meaning no placement
        // anywhere, so Near then returns false for everyone. Only malformed JSON yields null,
        // which disables the check entirely.
        try { return DataFiles.Deserialize<NpcSpotsFile>(text)?.Spots ?? new(); }
        catch (JsonException ex) { GameLog.Error("npc_spots.json ist kaputt: " + ex.Message); return null; }
    }

    // The spots of a world and NPC kind: same level and same room kingdom.
    public static IEnumerable<NpcSpotDto> For(KingdomId kingdom, int level, NpcKind kind)
    {
        // Both sides are reduced to their room kingdom, so spots declared under a different
        // kingdom still match when they share the same room at this level. The level itself must
        // match exactly.
        var room = MapLevels.RoomKingdom(kingdom, level);
        var name = kind.ToString();
        // A missing file is treated as no spots here, so For never throws on null. Kind is
        // compared ignoring case, and a null or unknown kind never equals an enum name, so such
        // entries drop out.
        return (All ?? new()).Where(spot => spot.Level == level
            && MapLevels.RoomKingdom(spot.Kingdom, spot.Level) == room
            && string.Equals(spot.Kind, name, StringComparison.OrdinalIgnoreCase));
    }

    // true: an NPC of that kingdom/level/kind stands within the slackened talking range of X/Z
    // (without spot data: always true).
    public static bool Near(KingdomId kingdom, int level, NpcKind kind, float x, float z)
    {
        // A missing or broken spots file means no distance check at all, so every position passes.
        // An empty but valid list is different: For yields nothing and the loop falls through to
        // false.
        if (All is null) return true;
        foreach (var spot in For(kingdom, level, kind))
        {
            var dx = spot.X - x;
            var dz = spot.Z - z;
            // Squared distance is compared with the squared reach, so no square root is taken.
            // Reach is TalkRange + Slack = 6 + 2 = 8, compared against 64: a player at dx 5, dz 6
            // has 25 + 36 = 61 and counts as near, at dx 6, dz 6 has 72 and does not. The boundary
            // itself counts as near.
            if (dx * dx + dz * dz <= (TalkRange + Slack) * (TalkRange + Slack)) return true;
        }
        return false;
    }
}
