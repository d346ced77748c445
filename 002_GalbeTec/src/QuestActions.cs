using System;

/// <summary>
/// One source of truth for running a quest. Everything that happens to the player
/// comes from here: accepting, auto collection off the inventory, and the turn in reward.
/// </summary>
public static class QuestActions
{
    public static bool Accept(QuestInfo info)
    {
        // Online, the server decides acceptance, so no level check or local quest state happens
        // here and this always returns true.
        if (Online.Active)
        {
            Online.Send(new QuestAcceptMsg { Id = info.Id });
            Sfx.Play("pickup", 1f, 0.06f);
            return true;
        }
        if (!GameSession.Quests.Accept(info, GameSession.Stats.Level)) return false;

        // An item collection quest can already be satisfied by what the bag holds.
        GameSession.Quests.SyncCollect(GameSession.Inventory);
        Sfx.Play("pickup", 1f, 0.06f);
        GameSession.Chat.AddSystem(TKeys.Tr("QUEST_ACCEPTED") + ": " + TKeys.Tr(info.TitleKey));
        return true;
    }

    public static bool TurnIn(QuestInfo info)
    {
        if (Online.Active)
        {
            // The online turn-in still checks local completion, so an unfinished quest is never
            // sent to the server.
            var pending = GameSession.Quests.Find(info.Id);
            if (pending == null || !pending.IsComplete) return false;
            Online.Send(new QuestTurnInMsg { Id = info.Id });
            Sfx.Play("quest", 1f, 0f);
            return true;
        }

        var q = GameSession.Quests.Find(info.Id);
        if (q == null || !q.IsComplete) return false;

        // Only an item collection quest takes its items back from the bag.
        if (info.Type == QuestType.Collect)
            GameSession.Inventory.RemoveItems(info.Target, info.Goal);
        GameSession.Quests.Complete(info.Id);
        Sfx.Play("quest", 1f, 0f);

        GiveReward(info.Reward);
        GameSession.Chat.AddSystem(TKeys.Tr("QUEST_COMPLETED") + ": " + TKeys.Tr(info.TitleKey));
        return true;
    }

    static void GiveReward(QuestReward reward)
    {
        var player = Player.Current;

        if (reward.Gold > 0)
        {
            GameSession.Inventory.AddGold(reward.Gold);
            GameSession.Chat.AddSystem($"+{reward.Gold} {TKeys.Tr("ITEM_GOLD")}");
        }
        foreach (var part in reward.Items)
        {
            string id = ItemDatabase.Resolve(part.ItemId, GameSession.Class);
            var info = ItemDatabase.Get(id);
            if (info == null) continue;

            // The return value is the part of the count that did not fit the bag.
            int dropped = GameSession.Inventory.Add(id, part.Count);
            // The chat line reports the full count even when part of it ends up on the ground.
            GameSession.Chat.AddSystem($"{TKeys.Tr("ITEM_PICKED")}: {TKeys.Tr(info.NameKey)} x{part.Count}");

            // A piece that does not fit the bag is dropped next to the player.
            if (dropped > 0 && player != null)
            {
                GroundItem.Create(player.GetParent(),
                    player.GlobalPosition + new Godot.Vector3(1f, 0f, 0f),
                    id, dropped, null, 0, null, 45f);
            }
        }

        // Experience goes through the player when one exists, otherwise straight to the stats.
        if (player != null)
            player.GainExp(reward.Exp);
        else
            GameSession.Stats.AddExp(reward.Exp);
    }
}
