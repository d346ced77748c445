/*
 * Connects the item rules to the running game. UseOffline picks a rule call based on the item's
 * use, then reports the outcome through PremiumUi or as a chat line. It returns false only for
 * uses it does not handle. Apply and Show first check that they have what they need, then either
 * send a message when Online.Active or run the rules locally. PremiumDemo works only when an
 * environment variable is set to "1": one second later it fills the inventory and runs these
 * paths, then prints a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

/// <summary>
/// Ausführung benutzbarer Gegenstände und Werkzeugziele. Die Inventarregeln bleiben
/// rein; hier liegen Session, UI, Eingabe, Chat und Textquellen der Minispiele.
/// </summary>
public static class PremiumActions
{
    /// <summary>
    /// The index is the inventory slot of the item being used; every case inside the switch returns
    /// true, even when the rule fails.
    /// </summary>
    public static bool UseOffline(int index, ItemInfo info)
    {
        switch (info.Use)
        {
            case ItemUse.ToggleBoost:
                PremiumUi.Report(BoostRules.Code(
                    BoostRules.Toggle(GameSession.Boosts, GameSession.Inventory, index)));
                return true;
            case ItemUse.Chest:
                ChestOpenResult closed = ChestRules.OpenPlain(GameSession.Inventory, index,
                    GameBootstrap.Random, out string drop, out int amount);
                // On success the drop id and amount are packed into one report string; otherwise
                // the chest rule's code is reported.
                PremiumUi.Report(closed == ChestOpenResult.Ok
                    ? $"chest_opened:{drop}:{amount}" : ChestRules.Code(closed));
                return true;
            case ItemUse.ForgeScroll:
            case ItemUse.ForgeStone:
            case ItemUse.Gem:
            case ItemUse.GemArmor:
            case ItemUse.Refiner:
            case ItemUse.GemOre:
            case ItemUse.ChestKey:
                // Diese Ziel-Items arbeiten per Ziehen; die Regeln bleiben rein (online
                // autoritativ), nur der Klick auf das Quell-Item öffnet den Ziehmodus.
                PremiumUi.Report(info.Use == ItemUse.ChestKey
                    ? "chest_key_drag" : "tool_drag");
                return true;
            case ItemUse.FirstAid:
                PremiumUi.Report("first_aid_how");
                return true;
            case ItemUse.RebirthRespec:
                // On failure, the rule's code is upper-cased to form the translation key shown in
                // chat.
                RebirthResult reborn = RebirthRules.Respec(GameSession.Stats,
                    GameSession.Inventory, index);
                GameSession.Chat.AddSystem(TKeys.Tr(reborn == RebirthResult.Ok
                    ? "REBIRTH_RESPEC_OK" : RebirthRules.Code(reborn).ToUpperInvariant()));
                return true;
            case ItemUse.ExpJar:
                ExpJarResult drained = ExpJarRules.Use(GameSession.Inventory, GameSession.Stats,
                    index, out long exp);
                if (drained == ExpJarResult.Drained)
                {
                    // The drained experience is formatted with the current culture's thousands
                    // separators, for example 37000 as "37,000" in English.
                    GameSession.Chat.AddSystem($"{TKeys.Tr("JAR_DRAINED")}: {exp:N0} EXP");
                }
                else
                {
                    PremiumUi.Report(ExpJarRules.Code(drained));
                }
                return true;
            case ItemUse.WrenchChest:
                // A fresh credit list and a reference built from a new GUID in "N" form are
                // created on each use; a result other than Ok produces no message.
                List<WrenchCredit> credits = new List<WrenchCredit>();
                if (WrenchChestRules.Open(GameSession.Inventory, index, credits,
                        WrenchChestRules.RefFor(0, Guid.NewGuid().ToString("N")),
                        out WrenchCredit credit) == ChestResult.Ok)
                {
                    GameSession.Chat.AddSystem($"{TKeys.Tr("CHEST_OFFLINE")} (+{credit.Amount})");
                }
                return true;
            case ItemUse.AddBonus:
            case ItemUse.RerollBonuses:
                PremiumUi.Report("enchant_drag");
                return true;
            case ItemUse.Inspect:
                PremiumUi.Report("link_how");
                return true;
        }

        // Boost and LanguageRing items both start through BoostRules.Use; any other use returns
        // false so the caller can handle it.
        if (info.Use != ItemUse.Boost && info.Use != ItemUse.LanguageRing)
        {
            return false;
        }
        BoostResult boost = BoostRules.Use(GameSession.Boosts, GameSession.Inventory, index);
        if (boost == BoostResult.Ok)
        {
            Sfx.Play("potion", 1.0f, 0.06f);
            GameSession.Chat.AddSystem(TKeys.Tr(info.NameKey) + ": " + TKeys.Tr("BOOST_STARTED"));
        }
        else
        {
            PremiumUi.Report(BoostRules.Code(boost));
        }
        return true;
    }

    /// <summary>
    /// Returns false without reporting anything when the tool slot does not hold a tool or the
    /// target slot has no owner.
    /// </summary>
    public static bool Apply(int tool, int target)
    {
        if (!ItemToolRules.IsTool(ItemDatabase.Get(GameSession.Inventory[tool]?.ItemId))
            || GameSession.Inventory.OwnerOf(target) < 0)
        {
            return false; // keine Modal-Überraschung bei ungültigem Drop
        }
        if (Online.Active)
        {
            // Online, only the request is sent; nothing changes locally and the call counts as
            // handled.
            Online.Send(new ApplyItemMsg { Tool = tool, Target = target });
            return true;
        }
        ToolOutcome outcome = ItemToolRules.Apply(
            GameSession.Inventory, tool, target, GameBootstrap.Random);
        // A non-empty Result marks an upgrade attempt: only "success" counts as success, and this
        // path returns before the sound check further down.
        if (outcome.Result.Length > 0)
        {
            bool success = outcome.Result == "success";
            ItemInfo info = ItemDatabase.Get(outcome.ItemId);
            // Falls back to the raw item id when the database does not know the item.
            string shown = info != null ? TKeys.Tr(info.NameKey) : outcome.ItemId;
            Sfx.Play(success ? "upgrade_ok" : "upgrade_fail", 1.0f, 0.0f);
            GameSession.Chat.AddSystem(success
                ? $"{TKeys.Tr("UPGRADE_SUCCESS")}: {shown} +{outcome.Plus}"
                : $"{TKeys.Tr("UPGRADE_FAILED")}: {shown}");
            return true;
        }
        else
        {
            // A "chest_opened" code is expanded with the item id and count; any other code is
            // reported as it is.
            PremiumUi.Report(outcome.Code == "chest_opened"
                ? $"chest_opened:{outcome.ItemId}:{outcome.Count}" : outcome.Code);
        }
        // Plays the success sound whenever the inventory changed, even though a code was reported.
        if (outcome.Changed) Sfx.Play("upgrade_ok", 1.0f, 0.0f);
        return true;
    }

    public static bool Show(bool equipped, ItemSlot slot, int index)
    {
        // An item can be shared only when a lens item is present in the inventory.
        if (ItemLinkRules.FindLens(GameSession.Inventory) < 0)
        {
            return false; // ohne Werkzeug kein Versand; Markierung bleibt
        }
        if (Online.Active)
        {
            // Online, the slot goes out as its enum name and the message is sent to the chat box's
            // link channel.
            Online.Send(new ShowItemMsg {
                Equipped = equipped, Slot = slot.ToString(), Index = index,
                Channel = ChatBox.LinkChannel
            });
            return true;
        }
        // Without a character name, a translated placeholder name is used as the sender.
        string who = string.IsNullOrEmpty(GameSession.CharacterName)
            ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName;
        LinkResult link = ItemLinkRules.Make(GameSession.Inventory, GameSession.Equipment,
            equipped, slot, index, who, out ItemLink item);
        if (link == LinkResult.Ok)
        {
            GameSession.Chat.Add(new ChatMessage(
                ChatKind.Normal, who, "", item, ChatChannel.Normal));
        }
        else
        {
            PremiumUi.Report(ItemLinkRules.Code(link));
        }
        return true;
    }
}

/// <summary>
/// Headless-Beweis der Premium-Säulen: startet jede Regel tatsächlich, schreibt
/// das Ergebnis in Spielzustand, Chat und Window-History. absolut nur unter
/// OBVERIO_PREMIUM=1, damit ein normaler Start nie Gegenstände ins Spielerinventar legt.
/// </summary>
public static class PremiumDemo
{
    public static void RunIfRequested(Node3D hero)
    {
        // Only the exact value "1" enables the demo; any other value, or none, leaves the game
        // unchanged.
        if (DebugEnv.Get("OBVERIO_PREMIUM") != "1")
        {
            return;
        }
        // A one-second timer delays the demo so it runs after the call returns.
        hero.GetTree().CreateTimer(1.0).Timeout += delegate
        {
            Inventory inventory = GameSession.Inventory;
            inventory.UnlockedPages = 4;
            // The glaive gets fixed bonuses so the later upgrade and link have a known item to
            // work on.
            inventory.AddExact("glaive_plain", 3, new[] {
                new ItemBonus("crit_chance", 2), new ItemBonus("max_hp", 1) });
            foreach (string id in new[] { "potion_exp_1h", "potion_drop_12h", "gold_pickup_24h",
                "potion_attack_1h", "potion_defense_12h", "potion_int_24h",
                "magic_cube", "magic_crystal", "exp_jar_100k", "exp_jar_10m",
                "wrench_chest_100", "lens_insight" })
            {
                inventory.Add(id, 2);
            }
            foreach (string id in new[] { "potion_exp_1h", "potion_drop_12h", "gold_pickup_24h",
                "potion_attack_1h" })
            {
                // Each potion uses the first slot found for its id, which starts four boosts.
                ItemActions.UseSlot(inventory.Find(id));
            }
            int jar = inventory.Find("exp_jar_100k");
            ItemActions.UseSlot(jar);
            // After the jar is used, its charge is set to 37000 and the slot is written back
            // through Set.
            inventory[jar].Charge = 37000;
            inventory.Set(jar, inventory[jar]);
            // Applies the crystal to the glaive through the same path as a drag-and-drop.
            PremiumActions.Apply(inventory.Find("magic_crystal"), inventory.Find("glaive_plain"));
            // With equipped false, the index refers to the inventory and the default slot value is
            // passed along.
            PremiumActions.Show(false, default, inventory.Find("glaive_plain"));
            ChatBox.Instance?.Prefill(string.Empty);
            // Opens the most recent chat message that carries an item link, if there is one and a
            // chat box exists.
            ChatMessage shared = GameSession.Chat.Messages.LastOrDefault(m => m.Link != null);
            if (shared != null && ChatBox.Instance != null)
            {
                ItemInspectWindow.Open(ChatBox.Instance, shared.Link);
            }
            // Prints the boosts, attack, jar charge and state, and the remaining times of the
            // bonus bar, so the result can be checked without the UI.
            GD.Print($"[PREMIUM] Boosts {string.Join(" ", GameSession.Boosts.Items.Select(b => $"{b.Kind}:{b.Percent}%/{b.Seconds:0}s"))}, " +
                $"Angriff {GameSession.Stats.Attack}, Glas {inventory[jar].Charge} an={inventory[jar].Active}, " +
                $"Leiste {string.Join(" ", GameSession.Bonuses.Items.Select(b => $"{b.Id}:{b.Remaining:0}"))}");
        };
    }
}
