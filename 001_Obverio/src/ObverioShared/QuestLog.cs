namespace ObverioShared;

/// <summary>An accepted quest with its progress.</summary>
public sealed class Quest
{
    public Quest(QuestInfo info) => Info = info;

    public QuestInfo Info { get; }
    public string Id => Info.Id;
    public string TitleKey => Info.TitleKey;
    public int Progress { get; set; }
    public int Goal => Info.Goal;
    /// <summary>
    /// A goal of zero or less counts as complete as soon as the quest is accepted.
    /// </summary>
    public bool IsComplete => Progress >= Info.Goal;
}

/// <summary>Player log of accepted and completed quests.</summary>
public sealed class QuestLog
{
    /// <summary>Fires whenever the set or progress changes.</summary>
    public event Action? Changed;

    private readonly List<Quest> _items = [];
    /// <summary>
    /// Complete moves an id out of _items into _done, keeping both sets apart.
    /// </summary>
    private readonly HashSet<string> _done = [];

    public IReadOnlyList<Quest> Items => _items;
    public IReadOnlyCollection<string> DoneIds => _done;
    public bool IsDone(string id) => _done.Contains(id);

    public Quest? Find(string id) => _items.FirstOrDefault(quest => quest.Id == id);

    /// <summary>Where this quest stands for the given level; chain start needs the previous quest done.</summary>
    public QuestStatus StatusOf(QuestInfo info, int playerLevel)
    {
        // Order matters: a finished quest reports Done even if an active copy was restored.
        if (IsDone(info.Id)) return QuestStatus.Done;
        Quest? active = Find(info.Id);
        if (active != null) return active.IsComplete ? QuestStatus.Ready : QuestStatus.Active;
        // A null RequiresId means there is no prerequisite.
        return ExpTable.MeetsMinLevel(playerLevel, info.MinLevel) && (info.RequiresId == null || IsDone(info.RequiresId))
            ? QuestStatus.Available : QuestStatus.Locked;
    }

    /// <summary>Takes the quest; false if it is not available to the player.</summary>
    public bool Accept(QuestInfo info, int playerLevel)
    {
        // An active or finished quest is never Available, so accepting it twice fails.
        if (StatusOf(info, playerLevel) != QuestStatus.Available) return false;
        _items.Add(new Quest(info));
        Changed?.Invoke();
        return true;
    }

    /// <summary>Moves a complete quest to the finished set. False if not complete.</summary>
    public bool Complete(string id)
    {
        Quest? quest = Find(id);
        // Unknown or unfinished quests stay in the log and Changed does not fire.
        if (quest == null || !quest.IsComplete) return false;
        _items.Remove(quest);
        _done.Add(id);
        Changed?.Invoke();
        return true;
    }

    /// <summary>Monster kill advances kill quests targeting that monster.</summary>
    public void OnKill(string monsterNameKey) => Advance(
        quest => quest.Info.Type == QuestType.Kill && quest.Info.Target == monsterNameKey,
        quest => quest.Progress + 1);

    /// <summary>Talking to an NPC advances delivery quests addressed to that exact NPC.</summary>
    public void OnTalk(NpcKind kind) => Advance(
        quest => quest.Info.Type == QuestType.Deliver && quest.Info.Target == kind.ToString(),
        quest => quest.Goal);

    /// <summary>Arriving at a waypoint advances the explore quest guiding to it.</summary>
    public void OnReached(string questId) => Advance(
        quest => quest.Info.Type == QuestType.Explore && quest.Id == questId,
        quest => quest.Goal);

    /// <summary>Collect quests follow the live inventory count.</summary>
    public void SyncCollect(Inventory inventory)
    {
        bool changed = false;
        foreach (Quest quest in _items)
        {
            if (quest.Info.Type != QuestType.Collect) continue;
            // Unlike Advance, this also covers complete quests. Dropping collected items lowers
            // progress, so a quest can fall back from complete.
            int count = Math.Clamp(inventory.CountOf(quest.Info.Target), 0, quest.Goal);
            if (count == quest.Progress) continue;
            quest.Progress = count;
            changed = true;
        }

        if (changed) Changed?.Invoke();
    }

    public void Clear()
    {
        _items.Clear();
        _done.Clear();
        Changed?.Invoke();
    }

    /// <summary>Restores accepted progress after load.</summary>
    public void Restore(QuestInfo info, int progress)
    {
        // Replaces any existing entry for the quest and does not check the finished set.
        _items.RemoveAll(quest => quest.Id == info.Id);
        _items.Add(new Quest(info) { Progress = Math.Clamp(progress, 0, info.Goal) });
        Changed?.Invoke();
    }

    /// <summary>Restores the finished set after load; silently skips ids not in this build.</summary>
    public void RestoreDone(IEnumerable<string> ids)
    {
        foreach (string id in ids)
        {
            if (QuestDatabase.Get(id) != null)
                _done.Add(id);
        }

        // Fires even when no id was added.
        Changed?.Invoke();
    }

    private void Advance(Func<Quest, bool> applies, Func<Quest, int> next)
    {
        bool changed = false;
        foreach (Quest quest in _items)
        {
            // Complete quests are skipped. Progress is capped at the goal, so a kill quest at 4/5
            // goes to 5, then stops.
            if (quest.IsComplete || !applies(quest)) continue;
            int value = Math.Min(quest.Goal, next(quest));
            if (value == quest.Progress) continue;
            quest.Progress = value;
            changed = true;
        }

        if (changed) Changed?.Invoke();
    }
}
