using System;
using Godot;

/// <summary>
/// One mining attempt. Offline it is timed and resolved here; online the
/// start, the cancel and the pickaxe upgrade are sent to the node. Results
/// turn into chat lines, sound and floating text.
/// </summary>
public static class MiningActions
{
    /// <summary>The offline attempt under way, if any.</summary>
    private static OfflineSession _offline;
    private static double _clock;

    public static event Action<MineStartOkMsg> Started;
    public static event Action<string> StartRefused;
    public static event Action<MineResultMsg> Resulted;

    /// <summary>Advances the offline attempt and resolves it at its end.</summary>
    public static void Advance(double seconds, Vector3 position)
    {
        // The clock runs even with no attempt or while online, so an offline start always stamps a
        // time that keeps counting from here.
        _clock += seconds;
        if (_offline == null || Online.Active)
        {
            return;
        }
        // Walking away cancels the attempt.
        if (position.DistanceTo(_offline.Position) > 1f)
        {
            Cancel();
            Resulted?.Invoke(new MineResultMsg { Result = "cancelled" });
            return;
        }
        // Until the attempt length has passed since the start, nothing is rolled; the player only
        // sees the animation.
        if (_clock - _offline.Start < Mining.AttemptSeconds)
        {
            return;
        }
        // The session is cleared before resolving, so a further call in the same frame cannot
        // resolve the same attempt twice.
        OfflineSession session = _offline;
        _offline = null;
        MiningField field = OreVeinLayer.Current?.Field;
        MiningVein vein = field?.Find(session.VeinId);
        // The vein may have been emptied or removed during the attempt; this ends it as "gone"
        // rather than rolling against nothing.
        if (vein == null)
        {
            Resulted?.Invoke(new MineResultMsg { Result = "gone" });
            return;
        }
        MineAttempt attempt = MiningRules.Resolve(
            GameSession.Mining, GameSession.Equipment, GameSession.Inventory,
            Mining.Vein(vein.Kind), GameBootstrap.Random);
        // A pickaxe removed mid-attempt ends it as cancelled, not as a miss, and produces no chat
        // line from OnResult.
        if (attempt.Outcome == MineOutcome.NoPickaxe)
        {
            MiningUi.Report("mine_no_pickaxe");
            Resulted?.Invoke(new MineResultMsg { Result = "cancelled" });
            return;
        }
        // On success the portion is taken from the vein too, so another hit
        // never counts twice.
        int left = vein.Left;
        if (attempt.Outcome == MineOutcome.Ore)
        {
            // Clamped so a negative return from Take is never reported as the vein's remainder.
            left = Math.Max(0, field.Take(vein.Id));
        }
        OnResult(new MineResultMsg
        {
            Result = attempt.Outcome == MineOutcome.Ore ? "ore"
                : attempt.Outcome == MineOutcome.Full ? "full" : "miss",
            Ore = attempt.Ore,
            Amount = attempt.Amount,
            Point = attempt.Point,
            Left = left,
        });
    }

    /// <summary>Starts mining the vein the crosshair is on. The animation
    /// begins now; the rolls are made when the seconds are up.</summary>
    public static void Start(int veinId, Vector3 position)
    {
        // Online the node decides every refusal and sends its answer back; none of the offline
        // checks run here.
        if (Online.Active)
        {
            Online.Send(new MineStartMsg { VeinId = veinId });
            return;
        }
        string reason = OfflineRefusal(veinId, position);
        if (reason != null)
        {
            MiningUi.Report(reason);
            StartRefused?.Invoke(reason);
            return;
        }
        // The start time and the standing spot are kept so Advance can time the attempt and cancel
        // it when the player moves.
        _offline = new OfflineSession { VeinId = veinId, Start = _clock, Position = position };
        Started?.Invoke(new MineStartOkMsg { VeinId = veinId, Seconds = Mining.AttemptSeconds });
    }

    /// <summary>
    /// Returns null when the attempt may begin, otherwise the refusal code. The checks run in a
    /// fixed order, so only the first failing reason is reported.
    /// </summary>
    private static string OfflineRefusal(int veinId, Vector3 position)
    {
        if (GameSession.Transform.Active)
        {
            return "mine_transformed";
        }
        Player player = Player.Current;
        if (player != null && player.Riding)
        {
            return "mine_riding";
        }
        MineBegin begin = MiningRules.Begin(GameSession.Stats.Level, GameSession.Equipment);
        if (begin != MineBegin.Ok)
        {
            return MiningRules.Code(begin);
        }
        MiningVein vein = OreVeinLayer.Current?.Field?.Find(veinId);
        if (vein == null)
        {
            return "mine_gone";
        }
        // Distance is measured on the ground plane only, so height differences never block an
        // attempt.
        Vector2 gap = new Vector2(vein.X - position.X, vein.Z - position.Z);
        // A 0.7 margin is added on top of the reach; with a reach of 2 a vein up to 2.7 units away
        // is accepted.
        if (gap.Length() > Mining.Reach + 0.7f)
        {
            return "mine_far";
        }
        // A running attempt refuses the new one instead of replacing it.
        return _offline == null ? null : "mine_busy";
    }

    /// <summary>Stops mining — walking, a hit taken, another start.</summary>
    public static void Cancel()
    {
        // The local session is always dropped, even online, so a stale offline attempt can never
        // resolve later.
        _offline = null;
        if (Online.Active)
        {
            Online.Send(new MineCancelMsg());
        }
    }

    /// <summary>Tries to upgrade the held pickaxe to its next level.</summary>
    public static void UpgradePickaxe()
    {
        if (Online.Active)
        {
            Online.Send(new PickUpgradeMsg());
            return;
        }
        PickUpgradeResult result = PickaxeMastery.Upgrade(
            GameSession.Equipment, GameBootstrap.Random, out int level);
        // Any other result is a refusal and produces only a message, with no sound or floating
        // text.
        if (result is not (PickUpgradeResult.Success or PickUpgradeResult.Failed))
        {
            MiningUi.Report(PickaxeMastery.Code(result));
            return;
        }
        OnPickUpgrade(new PickUpgradeResultMsg
        {
            Result = result == PickUpgradeResult.Success ? "success" : "failed",
            Level = level,
        });
    }

    /// <summary>Starts acknowledged by the node.</summary>
    public static void OnStartOk(MineStartOkMsg message) => Started?.Invoke(message);

    /// <summary>Every refusal the node can send; returns whether it belonged
    /// to a mine message at all.</summary>
    public static bool OnError(string code)
    {
        if (!MiningUi.IsOwnCode(code))
        {
            return false;
        }
        MiningUi.Report(code);
        // Only codes starting with "mine_" signal a refused start; other mining codes are shown
        // but leave listeners alone.
        if (code.StartsWith("mine_", StringComparison.Ordinal))
        {
            StartRefused?.Invoke(code);
        }
        return true;
    }

    /// <summary>The result of a finished attempt.</summary>
    public static void OnResult(MineResultMsg message)
    {
        // "cancelled" and unknown results write no chat line but still reach the Resulted
        // listeners.
        switch (message.Result)
        {
            case "ore":
                GameSession.Chat.AddSystem(TKeys.Tr("MINE_GOT") + ": "
                    + MiningUi.Name(message.Ore)
                    + (message.Amount > 1 ? $" x{message.Amount}" : string.Empty));
                Sfx.Play("pickup", 1f, 0.06f);
                break;
            case "miss":
                GameSession.Chat.AddSystem(TKeys.Tr("MINE_MISS"));
                break;
            case "full":
                GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL"));
                break;
            case "gone":
                GameSession.Chat.AddSystem(TKeys.Tr("MINE_GONE"));
                break;
        }
        if (message.Point)
        {
            EquippedItem pick = PickaxeMastery.Worn(GameSession.Equipment);
            // The full-pickaxe line appears only on the hit whose point brings the points to the
            // maximum for the current level.
            if (pick != null && PickaxeMastery.IsFull(pick.Charge)
                && PickaxeMastery.Points(pick.Charge) == PickaxeMastery.MaxPoints(PickaxeMastery.Level(pick.Charge)))
            {
                GameSession.Chat.AddSystem(TKeys.Tr("MINE_PICK_FULL"));
            }
        }
        Resulted?.Invoke(message);
    }

    /// <summary>The outcome of a pickaxe upgrade: sound, chat line and
    /// floating text over the player.</summary>
    public static void OnPickUpgrade(PickUpgradeResultMsg message)
    {
        bool success = message.Result == "success";
        Sfx.Play(success ? "upgrade_ok" : "upgrade_fail", 1f, 0f);
        GameSession.Chat.AddSystem(success
            ? $"{TKeys.Tr("PICK_UPGRADE_OK")} +{message.Level}"
            : TKeys.Tr("PICK_UPGRADE_FAIL"));
        Player player = Player.Current;
        if (player != null)
        {
            CombatFx.FloatingText(player,
                success ? $"{TKeys.Tr("PICK_LEVEL")} +{message.Level}" : TKeys.Tr("UPGRADE_FAILED"),
                success ? new Color("ffe066") : new Color("ff6a5a"), 2.4f, 0.01f);
        }
    }

    private sealed class OfflineSession
    {
        public int VeinId;
        public double Start;
        public Vector3 Position;
    }
}
