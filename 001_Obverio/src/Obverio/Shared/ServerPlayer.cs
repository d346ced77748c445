using System.Collections.Concurrent;

namespace Obverio.Shared;

// One connected player from the server's point of view: the account's live
// character, where they stand, and the messages waiting to reach them.
public sealed class ServerPlayer
{
    public int GuildItemRefund;
    public double RankTimeCarry;

    public int Id { get; init; }
    public int AccountId { get; init; }
    // The character's save slot.
    public int Slot { get; set; }

    public CharacterSheet Sheet { get; init; } = null!;
    // Seconds since the character last fought. Starts cleared: a login is not a fight.
    public float SinceCombat { get; set; } = 99f;
    internal double LastMoveTime { get; set; }
    internal float MoveBudget { get; set; } = 1f;
    // Rate bounds for blocked-move corrections and speed rejects, so standing
    // against a wall does not flood messages.
    internal double LastBlockedCorrection { get; set; } = double.NegativeInfinity;
    internal double LastRejectLog { get; set; } = double.NegativeInfinity;
    // The chat token bucket.
    internal float ChatTokens { get; set; } = 3f;
    public bool IsStaff { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public float AttackReadyIn { get; set; }
    public float DeadTime { get; set; }
    public double ToggleClock { get; set; }
    public bool Dead => Sheet.Stats.IsDead;
    /// <summary>
    /// Outbox is a ConcurrentQueue, so enqueuing while another thread drains it is allowed.
    /// </summary>
    public void Send(ServerMsg message)
    {
        // A lingering body must not collect replies.
        if (!Lingering) Outbox.Enqueue(message);
    }

    // Lingering after a cut link.
    public bool Lingering { get; set; }
    public float LingerLeft { get; set; }
    public bool LingerDue { get; set; }

    public bool TakenOver { get; set; }

    /// <summary>
    /// Valid channels are 1 to 6, as SessionRules checks.
    /// </summary>
    public int Channel { get; set; } = 1;
    public string RidingMount { get; set; } = "";
    /// <summary>
    /// The default comparer is case-sensitive.
    /// </summary>
    public HashSet<string> Blocked { get; } = new();
    internal float HpCarry { get; set; }
    internal float SpCarry { get; set; }
    public ServerPlayer? TradeSaveWith { get; set; }
    public SessionExitState Exit { get; } = new();
    internal float SheetSendIn { get; set; }
    internal bool SheetShowedDead { get; set; }
    public float Strikes { get; set; }
    public bool SheetDirty { get; set; }
    public float MountCallWait { get; set; }
    public FishingSession? Fishing { get; set; }
    internal MineSession? Mining { get; set; }
    internal float MountStateIn { get; set; }
    internal float TransformStateIn { get; set; }
    public StorageData? Storage { get; set; }
    public StorageData? ShopStorage { get; set; }
    public TravelRequest? Travel { get; set; }
    public bool TravelStarted { get; set; }
    public bool WarTransfer { get; set; }
    public (float X, float Z)? WarMoveTo { get; set; }
    public bool WarRestore { get; set; }
    public ItemShopMsg? ItemShopRequest { get; set; }
    public bool ItemShopBusy { get; set; }
    public bool ItemShopOpenBusy { get; set; }
    public long ItemShopOpenReadyAt { get; set; }
    public bool WrenchCreditDue { get; set; }
    public ServerParty? Party { get; set; }
    internal float PartyPingReadyIn { get; set; }
    public ServerTrade? Trade { get; set; }
    public ServerDuel? Duel { get; set; }
    public bool BankWatching { get; set; }
    public int BankSaveGuild { get; set; }
    public int BankSaveSeq { get; set; }
    public bool DiedByPlayer { get; set; }
    public bool DiedByRescue { get; set; }
    public double RankTradeUntil { get; set; }
    public RankLimiter RankLimit { get; } = new();
    public bool PvpFree { get; set; }
    public HashSet<long> MailSave { get; } = new();
    public bool MailSaveDue { get; set; }
    internal bool MailHidesSome { get; set; }

    public float Shield { get; set; }
    public float Stealth { get; set; }
    /// <summary>
    /// Immune while either protection is positive. BreakProtection clears both at once.
    /// </summary>
    public bool Immune => Shield > 0 || Stealth > 0;

    public void BreakProtection()
    {
        Shield = 0;
        Stealth = 0;
    }
    // Guild skill readiness and the buffs they granted.
    public Dictionary<string, long> GuildSkillReadyAt { get; } = new();
    public List<GuildSkillBuff> GuildBuffs { get; } = new();

    public PlayerEffects Effects { get; } = new();
    internal float EffectsStateIn { get; set; }
    internal float StatusCheckIn { get; set; }
    public bool Kicked { get; set; }
    public ConcurrentQueue<ServerMsg> Outbox { get; } = new();
}
