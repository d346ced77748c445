namespace Obverio.Shared;


/// The prestige system: a task tree in `prestige.json`, counters
/// fed from the zone systems, and a shared ladder: a character clears it once
/// and every hero with that character shows it (tasks stay
/// class-gated for the same tree).
public static class PrestigeRules
{
    /// Counter cap, so a tampered save cannot overflow later additions (same
    /// clamp as the bestiary counters).
    public const long MaxCounter = 1_000_000_000_000_000L;

    public const string CodeClaimOk = "ptask_claim_ok";

    // Data lives in prestige.json (DataFiles), read on first use.
    static PrestigeFile? _data;
    /// <summary>
    /// The ??= is not locked, so two threads reading for the first time may each read the file, and
    /// the last write wins.
    /// </summary>
    static PrestigeFile Data => _data ??= DataFiles.Read<PrestigeFile>("prestige.json");

    /// Drop the cached file so the next Data access rereads it (the server
    /// host's "reload data" button).
    public static void Reload()
    {
        _data = null;
    }

    /// Swap in a parsed file (the server's breach-file writer):
    /// the next GetDataResponse ships exactly what was written - the same
    /// idea as BestiaryZones.Override.
    public static void Override(PrestigeFile file)
    {
        _data = file;
    }

    /// The wire Enabled flag (prestige.json settings block):
    /// false = the prestige menu is disabled system-wide.
    public static bool Enabled => Data.Settings?.Enabled ?? true;

    public static IReadOnlyList<PrestigeTaskDto> Tasks => Data.Tasks;

    public static IReadOnlyList<TierDto> Tiers =>
        Data.Tiers.Count > 0 ? Data.Tiers.OrderBy(t => t.Order).ToList() : BestiaryRules.Tiers;

    public static PrestigeTaskDto? Get(string? id)
    {
        // Takes the first task with that exact id. Later duplicates are never reachable.
        return id == null ? null : Data.Tasks.FirstOrDefault(t => t.Id == id);
    }

    /// The counter key a metric/target pair feeds: "kills:Goldslime",
    /// "damage:Staff", "points", "event:Comet", ... (empty target = the bare
    /// metric, e.g. the arena point total).
    public static string CounterKey(string metric, string target)
    {
        // With an empty target, the bare metric is the key. For example, ("damage", "") gives
        // "damage", which is also the total Count always feeds.
        return string.IsNullOrEmpty(target) ? metric : metric + ":" + target;
    }

    public static string KeyOf(PrestigeTaskDto task)
    {
        return CounterKey(task.Metric, task.Target);
    }

    /// The classes a task applies to.  Empty Classes means every class.  For
    /// a damage-metric task with a weapon-kind target, the result
    /// is narrowed to just the classes that wield that kind - so creating a
    /// weapon-kind damage task with no explicit classes yields the right
    /// class set instead of falling back to all of them.
    public static List<ClassId> EffectiveClasses(PrestigeTaskDto task)
    {
        var listed = task.Classes
            .Select(c => Enum.TryParse<ClassId>(c, true, out var classId) ? (ClassId?)classId : null)
            .Where(c => c.HasValue)
            .Select(c => c!.Value)
            .ToList();
        // Empty Classes, or classes that all fail to parse, widen the task to every class.
        var classes = listed.Count > 0 ? listed : Enum.GetValues<ClassId>().ToList();

        if (task.Metric == "damage" &&
            Enum.TryParse<WeaponKind>(task.Target, true, out var kind) &&
            kind != WeaponKind.None)
        {
            // The narrowing runs even on an explicit list, so a listed class that cannot wield the
            // kind is removed.
            classes = classes.Where(c => ClassWeapons.For(c).Contains(kind)).ToList();
        }

        return classes.Distinct().ToList();
    }

    public static bool ClassAllowed(PrestigeTaskDto task, ClassId classId)
    {
        return EffectiveClasses(task).Contains(classId);
    }

    /// Feed a bookkeeping amount (auto-attack damage, a clear score, ...):
    /// the plain metric counter plus the metric+":"+target one (the monster
    /// count pattern: each task's bar reads its own counter only).
    public static void Count(CharacterSheet sheet, string metric, string target, long amount)
    {
        if (!Enabled || amount <= 0)
        {
            return;
        }

        // The bare metric total always grows, even when a target counter is fed too.
        sheet.Prestige.Add(metric, amount);
        if (!string.IsNullOrEmpty(target))
        {
            sheet.Prestige.Add(CounterKey(metric, target), amount);
        }
    }

    /// A monster kill (auto-attack or skill deed - both count).
    public static void CountKill(CharacterSheet sheet, string monsterId)
    {
        Count(sheet, "kills", monsterId, 1);
    }

    /// Auto-attack damage banked for one weapon kind.
    public static void CountDamage(CharacterSheet sheet, WeaponKind kind, long amount)
    {
        Count(sheet, "damage", kind == WeaponKind.None ? "" : kind.ToString(), amount);
    }

    /// One finished event cycle (eventId = the event's PrestigeEvent name).
    public static void CountEvent(CharacterSheet sheet, string eventId)
    {
        Count(sheet, "event", eventId, 1);
    }

    public static long Progress(CharacterSheet sheet, PrestigeTaskDto task)
    {
        // Progress is capped at Amount for display. Counting itself continues past it.
        return Math.Min(task.Amount, sheet.Prestige.Counter(KeyOf(task)));
    }

    public static bool Done(CharacterSheet sheet, PrestigeTaskDto task)
    {
        return sheet.Prestige.Counter(KeyOf(task)) >= Math.Max(1, task.Amount);
    }

    /// Claim a done, not-yet-claimed task: gold into the wallet, reward items
    /// into the bag (all-or-nothing - BagFull claims nothing), claimed set
    /// updated; the caller sends the UnlockTitleRequest.
    public static PrestigeResult Claim(CharacterSheet sheet, string taskId)
    {
        if (!Enabled)
        {
            return PrestigeResult.Off;
        }

        var task = Get(taskId);
        if (task == null)
        {
            return PrestigeResult.Unknown;
        }

        if (!task.Enabled)
        {
            return PrestigeResult.Disabled;
        }

        if (!ClassAllowed(task, sheet.Class))
        {
            return PrestigeResult.WrongClass;
        }

        if (sheet.Prestige.IsClaimed(task.Id))
        {
            return PrestigeResult.AlreadyClaimed;
        }

        if (!Done(sheet, task))
        {
            return PrestigeResult.NotDone;
        }

        // Rewards with a Count of 0 or less, or with no item in the database, are dropped silently
        // rather than failing the claim.
        var rewards = task.RewardItems
            .Where(i => i.Count > 0 && ItemDatabase.Get(i.Item) != null)
            .ToList();
        // The fit test runs before anything is marked claimed, so a full bag leaves the task open
        // to claim again later.
        if (!FitsAll(sheet.Inventory, rewards))
        {
            return PrestigeResult.BagFull;
        }

        // The claim is marked before anything is paid. If this returns false, nothing is paid.
        if (!sheet.Prestige.Claim(task.Id))
        {
            return PrestigeResult.AlreadyClaimed;
        }

        if (task.RewardGold > 0)
        {
            sheet.Inventory.AddGold(task.RewardGold);
        }

        foreach (var item in rewards)
        {
            sheet.Inventory.Add(item.Item, item.Count);
        }

        return PrestigeResult.Ok;
    }

    static bool FitsAll(Inventory inventory, List<PrestigeItemDto> items)
    {
        if (items.Count == 0)
        {
            return true;
        }

        // The check runs on a copy so the real bag is untouched. Items are added in order, so
        // earlier rewards use up space for later ones.
        var copy = new Inventory { UnlockedPages = inventory.UnlockedPages };
        // Only slots 0 to 179 are copied. Any slots beyond that do not count toward the fit.
        for (var i = 0; i < Inventory.Size; i++)
        {
            if (inventory[i] is { } stack)
            {
                copy.Set(i, stack.Copy(stack.Count));
            }
        }

        return items.All(item => copy.Add(item.Item, item.Count) == 0);
    }

    /// Status code for the result (empty for Ok and anything unlisted).
    public static string Code(PrestigeResult result)
    {
        return result switch
        {
            PrestigeResult.Off => "ptask_off",
            PrestigeResult.Unknown => "ptask_unknown",
            PrestigeResult.Disabled => "ptask_unknown",
            PrestigeResult.WrongClass => "ptask_class",
            PrestigeResult.NotDone => "ptask_not_done",
            PrestigeResult.AlreadyClaimed => "ptask_claimed",
            PrestigeResult.BagFull => "ptask_bag_full",
            _ => string.Empty,
        };
    }

    /// The fixed menu values (shared with the panel and OBVERIO Admin).  The
    /// editable string + enum form puts no limit on which pairs are legal;
    /// this catalogue is the working enum, extendable.
    public static readonly string[] Kinds = ["character", "event", "monster"];
    public static readonly string[] Metrics = ["damage", "kills", "event"];
    public static readonly string[] Events = ["comet", "duel_win", "war_kill"];
}
