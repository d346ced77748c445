/*
 * Runs the NPC conversation window, with three fixed buttons whose labels and actions are
 * rewritten for each page. Open stores the NPC, sets the name and portrait, and renders the NPC
 * page. That page builds an ordered list of (label, action) entries from the NPC kind, guild
 * state, worn rod and quest statuses, then gives the first two entries to buttons 0 and 1; button
 * 2 always hides the window. Quest and disband pages reuse the same buttons and return through
 * ShowNpcPage. Service entries hide the window before raising their event, and quest changes
 * re-render the NPC page while it is showing.
 */
using System;
using System.Collections.Generic;
using Godot;

[global::Godot.ScriptPathAttribute("res://scripts/UI/DialogWindow.cs")]
public partial class DialogWindow : PaintedWindow
{
    public event Action<Npc> TradeRequested;
    public event Action ClassChoiceRequested;
    public event Action StorageRequested;
    public event Action GuildFoundRequested;
    public event Action GuildBankRequested;
    public event Action PostRequested;
    public event Action DoctorRequested;
    public event Action TeleporterRequested;
    public event Action<Npc> PickaxeShopRequested;

    /// <summary>
    /// Unscaled Y positions passed to Hot; index i of ButtonY, _buttons and _actions all describe
    /// the same slot.
    /// </summary>
    private static readonly float[] ButtonY = { 1250f, 1408f, 1541f };
    private readonly Button[] _buttons = new Button[3];
    /// <summary>
    /// Pressed handlers read this array at press time, so a page changes a button's behavior by
    /// replacing the entry without reconnecting signals; a null entry makes the press do nothing.
    /// </summary>
    private readonly Action[] _actions = new Action[3];
    private Label _title;
    private Label _name;
    private Label _topic;
    private Label _text;
    private Label _footer;
    private TextureRect _portrait;
    private Npc _npc;
    /// <summary>
    /// Only the "npc" page is refreshed by OnQuestsChanged, so an open quest or disband page is not
    /// overwritten.
    /// </summary>
    private string _page = "npc"; // npc | quest | disband

    public Npc Current => _npc;

    public override void _Ready()
    {
        Build("res://assets/ui/dialog/window.png", new Vector2(27f, 48f), new Vector2(1063f, 1907f), 0.33f, LayoutPreset.Center);
        // The Elder name is only a placeholder until Open sets the real NPC name.
        _title = Title(TKeys.Tr(NpcNameKey(NpcKind.Elder)));
        CloseButton();
        _portrait = new TextureRect { Position = P(160f, 190f), Size = Z(150f, 150f), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Modulate = PaintedWindow.Cream, MouseFilter = Control.MouseFilterEnum.Ignore };
        Holder.AddChild(_portrait);
        _name = Text(Holder, string.Empty, 370f, 180f, 650f, 72f, 15, PaintedWindow.Cream);
        _topic = Text(Holder, string.Empty, 370f, 283f, 650f, 72f, 13, PaintedWindow.Gold);
        _text = Text(Holder, string.Empty, 190f, 450f, 790f, 700f, 12, PaintedWindow.Cream);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.ClipText = false;
        _text.VerticalAlignment = VerticalAlignment.Top;
        _footer = Text(Holder, string.Empty, 170f, 1675f, 850f, 110f, 11, new Color("ffd24a"), HorizontalAlignment.Center);
        _footer.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _footer.ClipText = false;
        for (int i = 0; i < _buttons.Length; i++)
        {
            // The for variable is shared across iterations, so without this copy every handler
            // would see 3 after the loop and index past the end of _actions.
            int index = i;
            _buttons[i] = Hot(Holder, 190f, ButtonY[i], 790f, 92f, string.Empty, 13);
            _buttons[i].Pressed += () => _actions[index]?.Invoke();
        }
        // The quest service is static, so the handler is removed in _ExitTree to stop calls
        // reaching a freed node.
        GameSession.Quests.Changed += OnQuestsChanged;
    }

    public override void _ExitTree() => GameSession.Quests.Changed -= OnQuestsChanged;

    /// Whether an NPC has any quest to show at the current level.
    public static bool HasQuests(Npc npc)
    {
        // Returns on the first quest that is Available, Active or Ready; Locked and Done quests,
        // or an empty list, give false.
        foreach (QuestInfo info in QuestDatabase.For(npc.Kind))
        {
            QuestStatus status = GameSession.Quests.StatusOf(info, GameSession.Stats.Level);
            if (status is QuestStatus.Available or QuestStatus.Active or QuestStatus.Ready)
            {
                return true;
            }
        }
        return false;
    }

    public void Open(Npc npc)
    {
        _npc = npc;
        string npcName = TKeys.Tr(NpcNameKey(npc.Kind));
        _title.Text = npcName;
        _name.Text = npcName;
        // Merchant gets the bag icon, Blacksmith the sword, and every other kind the person icon.
        _portrait.Texture = GD.Load<Texture2D>(npc.Kind switch
        {
            NpcKind.Merchant => "res://assets/icons/bag.svg",
            NpcKind.Blacksmith => "res://assets/icons/item_sword.svg",
            _ => "res://assets/icons/person.svg"
        });
        // The page is filled before Show so the window never appears with the previous NPC's
        // buttons.
        ShowNpcPage();
        Show();
    }

    private void OnQuestsChanged()
    {
        // A refresh needs an NPC, a visible window and the NPC page; the other pages keep their
        // content.
        if (Visible && _npc != null && _page == "npc")
        {
            ShowNpcPage();
        }
    }

    private void SetButton(int index, string text, Action action)
    {
        // A null label hides the slot, but the action is still stored, so callers pass null for
        // both.
        _buttons[index].Visible = text != null;
        _buttons[index].Text = text ?? string.Empty;
        _actions[index] = action;
    }

    private void ShowNpcPage()
    {
        _page = "npc";
        _topic.Text = string.Empty;
        _text.Text = TKeys.Tr(GreetingKey(_npc.Kind));
        _footer.Text = string.Empty;
        // Entry order matters, because only the first two entries get buttons.
        List<(string, Action)> entries = new List<(string, Action)>();
        int level = GameSession.Stats.Level;
        if (_npc.Kind == NpcKind.Teacher)
        {
            // The class-choice entry replaces the greeting when a class can be chosen; when the
            // level is too low only the footer explains the minimum level.
            if (ClassChoiceUi.CanChoose)
            {
                _text.Text = TKeys.Tr("CLASS_GREET_CHOOSE");
                entries.Add((TKeys.Tr("CLASS_CHOOSE_ENTRY"), () => { Hide(); ClassChoiceRequested?.Invoke(); }));
            }
            else if (ClassChoiceUi.TooLow)
            {
                _footer.Text = string.Format(TKeys.Tr("CLASS_GREET_LOW"), ClassBranches.MinLevel);
            }
            if (level <= SkillLevels.TeacherResetMaxLevel)
            {
                string resetText = TKeys.Tr("SKILL_LV_TEACHER_ENTRY");
                int resetGold = SkillLevels.TeacherResetGold(level);
                // The reset cost is formatted with group separators, so 12500 shows as 12,500 in
                // cultures that use commas.
                entries.Add((string.Format(resetText, resetGold.ToString("N0")), () => { SkillLevelActions.TeacherReset(); Hide(); }));
            }
        }
        if (_npc.Kind == NpcKind.Storekeeper)
        {
            entries.Add((TKeys.Tr("STORAGE_ENTRY"), () => { Hide(); StorageRequested?.Invoke(); }));
            entries.Add((TKeys.Tr("MAIL_ENTRY"), () => { Hide(); PostRequested?.Invoke(); }));
        }
        if (_npc.Kind == NpcKind.Doctor)
        {
            entries.Add((TKeys.Tr("DOCTOR_ENTRY"), () => { Hide(); DoctorRequested?.Invoke(); }));
        }
        if (_npc.Kind == NpcKind.Teleporter)
        {
            entries.Add((TKeys.Tr("TELEPORTER_ENTRY"), () => { Hide(); TeleporterRequested?.Invoke(); }));
        }
        // The Guild-Guard handles guild lifecycle: non-members may found one, the master may disband.
        if (_npc.Kind == NpcKind.GuildGuard && !GameSession.Guild.InGuild)
        {
            entries.Add((TKeys.Tr("GUILD_CREATE"), () => { Hide(); GuildFoundRequested?.Invoke(); }));
        }
        else if (_npc.Kind == NpcKind.GuildGuard && GameSession.Guild.IsLeader)
        {
            entries.Add((TKeys.Tr("GUILD_DISBAND"), ShowDisbandPage));
        }
        // This check is separate from the found/disband branch, so a leader can be offered both
        // disband and the guild bank.
        if (_npc.Kind == NpcKind.GuildGuard && GuildBankClient.CanUse)
        {
            entries.Add((TKeys.Tr("GUILD_BANK_TITLE"), () => { Hide(); GuildBankRequested?.Invoke(); }));
        }
        if (_npc.Kind == NpcKind.Angler)
        {
            EquippedItem rod = RodMastery.WornRod(GameSession.Equipment);
            if (rod != null)
            {
                int rodLevel = RodMastery.Level(rod.Id, rod.Charge);
                // The chance suffix is added only below the maximum rod level and is shown without
                // decimals, so 42.4 prints as "42%". The full label reads like "name (points/max ·
                // chance 42%)".
                string upgradeChance = rodLevel < FishingData.MaxRodLevel
                    ? $" · {TKeys.Tr("ROD_CHANCE")} {FishingData.Level(rodLevel).UpgradeChance:0}%"
                    : string.Empty;
                entries.Add(($"{TKeys.Tr("ROD_UPGRADE")} ({RodMastery.Points(rod.Charge)}/{RodMastery.MaxPoints(rodLevel)}{upgradeChance})",
                    () => { FishingActions.UpgradeRod(); Hide(); }));
            }
        }
        if (_npc.Kind == NpcKind.Blacksmith)
        {
            (string, Action)? pickaxeEntry = PickaxeDialog.Entry(_npc, Hide, npc => PickaxeShopRequested?.Invoke(npc));
            if (pickaxeEntry.HasValue)
            {
                entries.Add(pickaxeEntry.Value);
            }
        }
        // Locked and Done quests are skipped. Available quests get a "!" prefix and Ready quests a
        // "?", and an Active quest gets a progress tail such as "(3 / 10)".
        foreach (QuestInfo quest in QuestDatabase.For(_npc.Kind))
        {
            QuestStatus status = GameSession.Quests.StatusOf(quest, level);
            if (status == QuestStatus.Locked || status == QuestStatus.Done)
            {
                continue;
            }
            string mark = status switch { QuestStatus.Available => "!  ", QuestStatus.Ready => "?  ", _ => string.Empty };
            string tail = status == QuestStatus.Active ? $"   ({GameSession.Quests.Find(quest.Id).Progress} / {quest.Goal})" : string.Empty;
            QuestInfo captured = quest;
            entries.Add((mark + TKeys.Tr(quest.TitleKey) + tail, () => ShowQuestPage(captured)));
        }
        // The Blacksmith's upgrade entry is inserted at index 0 so it always takes the first
        // button. Merchant and Angler trade entries are appended after rod and quest entries.
        if (_npc.Kind == NpcKind.Merchant || _npc.Kind == NpcKind.Blacksmith || _npc.Kind == NpcKind.Angler)
        {
            string tradeKey = _npc.Kind == NpcKind.Blacksmith ? "UPGRADE_BUTTON" : "DIALOG_TRADE";
            Action trade = () => { Hide(); TradeRequested?.Invoke(_npc); };
            if (_npc.Kind == NpcKind.Blacksmith)
            {
                entries.Insert(0, (TKeys.Tr(tradeKey), trade));
            }
            else
            {
                entries.Add((TKeys.Tr(tradeKey), trade));
            }
        }
        // Entries from index 2 onward get no button, because slot 2 is kept for closing.
        for (int i = 0; i < 2; i++)
        {
            if (i < entries.Count)
            {
                SetButton(i, entries[i].Item1, entries[i].Item2);
            }
            else
            {
                SetButton(i, null, null);
            }
        }
        SetButton(2, TKeys.Tr("DIALOG_CLOSE"), Hide);
    }

    private void ShowDisbandPage()
    {
        // Disbanding needs this second confirmation. Back rebuilds the NPC page, which checks
        // leader status again.
        _page = "disband";
        _topic.Text = TKeys.Tr("GUILD_DISBAND");
        _text.Text = TKeys.Tr("GUILD_DISBAND_CONFIRM");
        _footer.Text = GameSession.Guild.Name;
        SetButton(0, TKeys.Tr("GUILD_DISBAND"), () => { GameSession.GuildService.Disband(); Hide(); });
        SetButton(1, TKeys.Tr("COMMON_BACK"), ShowNpcPage);
        SetButton(2, TKeys.Tr("DIALOG_LATER"), Hide);
    }

    private void ShowQuestPage(QuestInfo quest)
    {
        _page = "quest";
        QuestStatus status = GameSession.Quests.StatusOf(quest, GameSession.Stats.Level);
        // Ready shows the quest's completion text and Active shows the not-done text. Any other
        // status shows the offer text.
        string body = status == QuestStatus.Ready ? quest.DoneKey : status == QuestStatus.Active ? "DIALOG_NOT_DONE" : quest.OfferKey;
        _topic.Text = TKeys.Tr(quest.TitleKey);
        _text.Text = TKeys.Tr(body);
        _footer.Text = status == QuestStatus.Active
            ? $"{GameSession.Quests.Find(quest.Id).Progress} / {quest.Goal}"
            : RewardText(quest.Reward);
        if (status == QuestStatus.Available)
        {
            // If Accept or TurnIn raises Quests.Changed, the page is still "quest" and no refresh
            // happens, so ShowNpcPage afterwards rebuilds the list with the new status.
            SetButton(0, TKeys.Tr("DIALOG_ACCEPT"), () => { QuestActions.Accept(quest); ShowNpcPage(); });
            SetButton(1, TKeys.Tr("DIALOG_DECLINE"), ShowNpcPage);
        }
        else if (status == QuestStatus.Ready)
        {
            SetButton(0, TKeys.Tr("DIALOG_TURN_IN"), () => { QuestActions.TurnIn(quest); ShowNpcPage(); });
            SetButton(1, TKeys.Tr("COMMON_BACK"), ShowNpcPage);
        }
        else
        {
            // Active quests get only a back button, and slot 1 is hidden.
            SetButton(0, TKeys.Tr("COMMON_BACK"), ShowNpcPage);
            SetButton(1, null, null);
        }
        SetButton(2, TKeys.Tr("DIALOG_LATER"), Hide);
    }

    /// Reward text for a quest page.
    public static string RewardText(QuestReward reward)
    {
        // Gold is listed only when positive. Each item is resolved for the player's class, unknown
        // items are skipped, and "xN" appears only when the count is above 1. For example, 50 gold
        // and 2 potions give "Reward: 50 Gold  -  Potion x2". With no parts, only the label and
        // colon remain.
        List<string> parts = new List<string>();
        if (reward.Gold > 0)
        {
            parts.Add($"{reward.Gold} {TKeys.Tr("ITEM_GOLD")}");
        }
        foreach (ItemReward stack in reward.Items)
        {
            ItemInfo item = ItemDatabase.Get(ItemDatabase.Resolve(stack.ItemId, GameSession.Class));
            if (item != null)
            {
                string itemName = TKeys.Tr(item.NameKey);
                parts.Add(stack.Count > 1 ? $"{itemName} x{stack.Count}" : itemName);
            }
        }
        return TKeys.Tr("QUEST_REWARD") + ": " + string.Join("  -  ", parts);
    }

    /// <summary>
    /// Elder and any kind not listed fall back to the Elder key.
    /// </summary>
    public static string NpcNameKey(NpcKind kind) => kind switch
    {
        NpcKind.Merchant => "NPC_MERCHANT",
        NpcKind.Blacksmith => "NPC_BLACKSMITH",
        NpcKind.Storekeeper => "NPC_STOREKEEPER",
        NpcKind.Biologist => "NPC_BIOLOGIST",
        NpcKind.Teacher => "NPC_TEACHER",
        NpcKind.Angler => "NPC_ANGLER",
        NpcKind.Guard => "NPC_GUARD",
        NpcKind.GuildGuard => "NPC_GUILD_GUARD",
        NpcKind.Doctor => "NPC_DOCTOR",
        NpcKind.Teleporter => "NPC_TELEPORTER",
        NpcKind.Pioneer => "NPC_PIONEER",
        _ => "NPC_ELDER"
    };

    /// <summary>
    /// Uses the same fallback as NpcNameKey, so an unlisted kind gets the Elder greeting.
    /// </summary>
    private static string GreetingKey(NpcKind kind) => kind switch
    {
        NpcKind.Merchant => "DIALOG_GREET_MERCHANT",
        NpcKind.Blacksmith => "DIALOG_GREET_SMITH",
        NpcKind.Storekeeper => "DIALOG_GREET_STOREKEEPER",
        NpcKind.Biologist => "DIALOG_GREET_BIOLOGIST",
        NpcKind.Teacher => "DIALOG_GREET_TEACHER",
        NpcKind.Angler => "DIALOG_GREET_ANGLER",
        NpcKind.Guard => "DIALOG_GREET_CITY_GUARD",
        NpcKind.GuildGuard => "DIALOG_GREET_GUILD_GUARD",
        NpcKind.Doctor => "DIALOG_GREET_DOCTOR",
        NpcKind.Teleporter => "DIALOG_GREET_TELEPORTER",
        NpcKind.Pioneer => "DIALOG_GREET_PIONEER",
        _ => "DIALOG_GREET_ELDER"
    };
}
