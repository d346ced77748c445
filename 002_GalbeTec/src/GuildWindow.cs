using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// The guild page with its tabs: info, skills or war. A player in no guild sees
/// how a guild is founded instead.
/// </summary>
public partial class GuildWindow : GameWindow
{
	private const float MinWidth = 500f;
	private const float RowHeight = 40f;
	private VBoxContainer _content = null!;

	private string? _selected;
	private bool _founding;
	private bool _showRanks;

	// Mana is bought in fixed steps instead of a typable amount - no way to
	// type nonsense.
	private const long ManaStepSmall = 100;
	private const long ManaStepBig = 500;

	// Which tab the guild window shows.
	private bool _skillsTab;
	private bool _warTab;

	// The challenge form's entries survive a rebuild.
	private WarKind _warKind;
	private string _warGuildName = "";
	private string _warMinutes = "";
	private string _warLimit = "0";

	public override void _Ready()
	{
		Place(LayoutPreset.Center, false);
		CustomMinimumSize = new Vector2(MinWidth, 0);

		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 6);
		AddChild(root);

		root.AddChild(BuildHeader("GUILD_TITLE"));

		_content = new VBoxContainer();
		_content.AddThemeConstantOverride("separation", 6);
		root.AddChild(_content);

		GameSession.Guild.Changed += Rebuild;
		GuildSuccessorPick.Changed += OnPickChanged;
		WarClient.Changed += OnWarChanged;
		// Reopening fetches the state - the server pushes a guild only when it
		// changes.
		VisibilityChanged += () =>
		{
			// Opening asks the server again each time; nothing is refreshed while the window stays
			// open.
			if (Visible)
			{
				GameSession.GuildService.Refresh();
			}
			else
			{
				// Closing the window must not leave us waiting for a target.
				GuildSuccessorPick.Cancel();

				// A half-typed guild name must not come back for the next
				// character.
				if (_founding)
				{
					_founding = false;
					Rebuild();
				}
			}
		};
		Rebuild();
	}

	/// <summary>Public entry point: opens on the founding form instead of the
	/// current tab.</summary>
	public void OpenFounding()
	{
		_founding = true;
		Rebuild();
		Show();
	}

	// Debug: show the ranks panel or start the successor pick for a screenshot.
	public void DebugOpen(bool ranks, string? select, bool pick)
	{
		_showRanks = ranks;
		_selected = select;
		Show();
		if (pick)
		{
			// The debug pick starts with slot 0, whatever that slot holds.
			GuildSuccessorPick.Begin(0);
		}
		Rebuild();
	}

	public override void _ExitTree()
	{
		GameSession.Guild.Changed -= Rebuild;
		GuildSuccessorPick.Changed -= OnPickChanged;
		WarClient.Changed -= OnWarChanged;
	}

	/// <summary>Called when a pick starts or ends - from a member row, or from
	/// where the scroll was chosen. Opens the window if a pick just began while
	/// it was hidden: the successor way needs nothing open beforehand.</summary>
	private void OnPickChanged()
	{
		// A pick begun elsewhere opens the window itself; ending a pick only rebuilds.
		if (GuildSuccessorPick.Pending)
		{
			Show();
		}
		Rebuild();
	}

	private void Rebuild()
	{
		// QueueFree only frees at the end of the frame, so the old rows linger briefly while the
		// new ones are appended after them; every rebuild starts from an empty list all the same.
		foreach (Node child in _content.GetChildren())
		{
			child.QueueFree();
		}

		// Membership wins over the founding flag: once the server reports a guild, the founding
		// form is never shown, even if _founding is still set.
		GuildData guild = GameSession.Guild;
		if (guild.InGuild)
		{
			BuildGuild(guild);
		}
		else if (_founding)
		{
			BuildCreate();
		}
		else
		{
			BuildFoundHint();
		}
	}

	private Label Wrapped(string text, HorizontalAlignment alignment = HorizontalAlignment.Left)
	{
		return new Label
		{
			Text = text,
			HorizontalAlignment = alignment,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(MinWidth - 40, 0),
		};
	}

	private void BuildFoundHint()
	{
		_content.AddChild(new Label { Text = TKeys.Tr("CHAR_NO_GUILD"), HorizontalAlignment = HorizontalAlignment.Center });
		_content.AddChild(Wrapped(TKeys.Tr("GUILD_FOUND_AT_GUARD"), HorizontalAlignment.Center));
		_content.AddChild(Wrapped(FoundInfo(), HorizontalAlignment.Center));
	}

	private static string FoundInfo()
	{
		return string.Format(TKeys.Tr("GUILD_FOUND_INFO"), GuildConfig.FoundMinLevel, GuildConfig.FoundCost.ToString("N0"));
	}

	private void BuildCreate()
	{
		var name = new LineEdit
		{
			PlaceholderText = TKeys.Tr("GUILD_NAME_HINT"),
			MaxLength = GuildConfig.MaxNameLength,
			CustomMinimumSize = new Vector2(0, RowHeight),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		NameInput.Attach(name, false);
		var nameRow = new HBoxContainer();
		nameRow.AddThemeConstantOverride("separation", 6);
		nameRow.AddChild(name);
		// The raw text is sent; checking the name is left to the server.
		nameRow.AddChild(MakeButton("GUILD_CREATE", () => GameSession.GuildService.Create(name.Text)));
		_content.AddChild(nameRow);
		_content.AddChild(Wrapped(FoundInfo(), HorizontalAlignment.Center));
		_content.AddChild(new Label
		{
			Text = TKeys.Tr("CHAR_NO_GUILD"),
			HorizontalAlignment = HorizontalAlignment.Center,
		});
	}

	private void BuildGuild(GuildData guild)
	{
		var header = new Label { Text = guild.Name, HorizontalAlignment = HorizontalAlignment.Center };
		header.AddThemeFontSizeOverride("font_size", 20);
		header.AddThemeColorOverride("font_color", new Color("f2e2c0"));
		_content.AddChild(header);

		BuildTabs();
		if (_skillsTab)
		{
			BuildSkills(guild);
			return;
		}
		if (_warTab)
		{
			BuildWar(guild);
			return;
		}

		// Board: the guild notice - a read-only note for those who may not write
		// it, so what the leader set is still visible.
		BuildBoard(guild);

		// Invite by name: the server looks the player up, a resolved partner is
		// sent in. Someone offline just never receives the invite.
		if (guild.Can(GuildPermission.Invite))
		{
			var name = new LineEdit
			{
				PlaceholderText = TKeys.Tr("GUILD_PLAYER_HINT"),
				CustomMinimumSize = new Vector2(0, RowHeight),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 6);
			row.AddChild(name);
			// The name is trimmed, so stray spaces do not make the lookup miss.
			row.AddChild(MakeButton("GUILD_INVITE", () => GameSession.GuildService.Invite(name.Text.Trim())));
			_content.AddChild(row);
		}

		// The hint names the minimum level a successor needs.
		if (GuildSuccessorPick.Pending)
		{
			// The way of the successor: nothing lies open but the pick itself,
			// and the list shows only whom it may end up on.
			var hint = Wrapped(string.Format(TKeys.Tr("GUILD_SUCCESSOR_PICK"), GuildConfig.SuccessorMinLevel));
			hint.AddThemeColorOverride("font_color", new Color("ffd24a"));
			_content.AddChild(hint);
		}

		// The header shows the member count against the guild's limit, such as 12/30.
		_content.AddChild(new Label { Text = $"{TKeys.Tr("GUILD_MEMBERS")} ({guild.Members.Count}/{guild.MaxMembers})" });

		foreach (GuildMember m in guild.Members)
		{
			_content.AddChild(BuildMemberRow(guild, m));
			// While a successor pick runs, no manage row opens, so a click on a member can only
			// mean the pick.
			if (m.Id == _selected && !GuildSuccessorPick.Pending)
			{
				Control? manage = BuildManage(guild, m);
				if (manage != null)
				{
					_content.AddChild(manage);
				}
			}
		}

		if (guild.IsLeader)
		{
			_content.AddChild(BuildRanks(guild));
		}

		// Leaving is at the bottom: the path where a pick is needed first is
		// the leader's way to leave.
		_content.AddChild(new HSeparator());
		var leaveRow = new HBoxContainer();
		leaveRow.AddThemeConstantOverride("separation", 6);
		if (GuildSuccessorPick.Pending)
		{
			leaveRow.AddChild(MakeButton("GUILD_DECLINE", GuildSuccessorPick.Cancel));
		}
		else
		{
			if (guild.IsLeader)
			{
				leaveRow.AddChild(MakeButton("GUILD_SUCCESSOR", StartPick));
			}
			leaveRow.AddChild(MakeButton("GUILD_LEAVE", () => GameSession.GuildService.Leave()));
		}
		_content.AddChild(leaveRow);
	}

	// Pick the scroll from the inventory: the client names the slot, the server
	// checks that it is really this seal. Without one in the bags there is
	// nothing to do.
	private static void StartPick()
	{
		// A negative slot means the item is not in the bags.
		int slot = GameSession.Inventory.Find(GuildConfig.SuccessorItem);
		if (slot < 0)
		{
			GameSession.Chat.AddSystem(TKeys.Tr("GUILD_ERR_NO_ITEM"));
			return;
		}
		GuildSuccessorPick.Begin(slot);
	}

	/// <summary>The guild notice. Readable by everyone, writable only by those
	/// with the right - the server enforces the same rule.</summary>
	private void BuildBoard(GuildData guild)
	{
		_content.AddChild(new Label { Text = TKeys.Tr("GUILD_BOARD") });

		if (guild.Notice.Length > 0)
		{
			Label notice = Wrapped(guild.Notice);
			notice.AddThemeColorOverride("font_color", new Color("ffd24a"));
			_content.AddChild(notice);
			if (guild.NoticeBy.Length > 0)
			{
				var by = new Label { Text = "- " + guild.NoticeBy, HorizontalAlignment = HorizontalAlignment.Right };
				by.AddThemeFontSizeOverride("font_size", 12);
				_content.AddChild(by);
			}
		}

		// The leader or the notice's author may delete it.
		bool author = guild.IsLeader
			|| string.Equals(guild.NoticeBy, guild.SelfName, StringComparison.OrdinalIgnoreCase);

		if (guild.Can(GuildPermission.Notice))
		{
			var edit = new LineEdit
			{
				PlaceholderText = TKeys.Tr("GUILD_NOTICE"),
				MaxLength = GuildConfig.MaxNoticeLength,
				CustomMinimumSize = new Vector2(0, RowHeight),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
			};
			var row = new HBoxContainer();
			row.AddThemeConstantOverride("separation", 6);
			row.AddChild(edit);
			row.AddChild(MakeButton("GUILD_SAVE", () => GameSession.GuildService.SetNotice(edit.Text)));
			// The delete button appears only when there is a notice to delete.
			if (guild.Notice.Length > 0 && author)
			{
				row.AddChild(MakeButton("GUILD_NOTICE_DELETE", () => GameSession.GuildService.SetNotice("")));
			}
			_content.AddChild(row);
		}
		else if (guild.Notice.Length > 0 && author)
		{
			_content.AddChild(MakeButton("GUILD_NOTICE_DELETE", () => GameSession.GuildService.SetNotice("")));
		}
	}

	/// <summary>A member line: name, rank badge, level, online dot. Selecting it
	/// opens the actions allowed to the one who clicked.</summary>
	private Control BuildMemberRow(GuildData guild, GuildMember member)
	{
		var row = new Button
		{
			ToggleMode = true,
			ButtonPressed = member.Id == _selected,
			Alignment = HorizontalAlignment.Left,
			FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(0, RowHeight),
			ClipText = true,
			Text = $"{(member.Online ? "●" : "○")}  {member.Name}   {GuildUi.RankOf(guild, member)}   {TKeys.Tr("HUD_LEVEL")} {member.Level}",
		};
		UiStyle.Slot(row);
		// The id and name are copied out for the click handler, which reads them long after this
		// row was built.
		string id = member.Id;
		string name = member.Name;
		row.Pressed += () =>
		{
			if (GuildSuccessorPick.Pending)
			{
				// The pick itself: neither oneself nor the leader can be chosen.
				if (!member.IsSelf && !member.IsLeader)
				{
					GuildSuccessorPick.Choose(name);
				}
				return;
			}

			// A second click on the selected member deselects it, so one click both opens and
			// closes the manage row.
			_selected = _selected == id ? null : id;
			Rebuild();
		};
		return row;
	}

	/// <summary>A plain text button of the guild window's own size. The arg is
	/// passed to the format string when the text has one.</summary>
	private static Button MakeButton(string textKey, Action onPressed, string? arg = null)
	{
		var button = new Button
		{
			Text = arg == null ? TKeys.Tr(textKey) : string.Format(TKeys.Tr(textKey), arg),
			FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(0, RowHeight),
		};
		UiStyle.Slot(button);
		button.Pressed += onPressed;
		return button;
	}

	/// <summary>The rank picker and the kick button for the selected member -
	/// only what this one's rights and the member's rank allow.</summary>
	private Control? BuildManage(GuildData guild, GuildMember member)
	{
		if (member.IsSelf)
		{
			return null;
		}

		bool canKick = guild.CanKick(member);
		// Only the leader ranks members, and never another leader; oneself is already excluded
		// above.
		bool canRank = guild.IsLeader && !member.IsLeader;
		if (!canKick && !canRank)
		{
			return null;
		}

		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 6);

		if (canRank)
		{
			var picker = new OptionButton
			{
				FocusMode = Control.FocusModeEnum.None,
				CustomMinimumSize = new Vector2(0, RowHeight),
				SizeFlagsHorizontal = SizeFlags.ExpandFill,
				TooltipText = TKeys.Tr("GUILD_ASSIGN_RANK"),
			};
			// Ranks are always 0 to 14, shown to the player as 1 to 15; the picker and the ranks
			// panel use the same count.
			for (int rank = 0; rank < GuildRules.RankCount; rank++)
			{
				// The server's rank list may be shorter than 15; a missing entry gets an empty
				// name, and RankName supplies the label.
				picker.AddItem($"{rank + 1}  {GuildUi.RankName(rank, guild.Ranks.Count > rank ? guild.Ranks[rank].Name : "")}", rank);
			}
			// The clamp keeps an out-of-range rank from selecting an item that does not exist;
			// rank 20 would show as 15.
			picker.Selected = Mathf.Clamp(member.Rank, 0, 14);
			string name = member.Name;
			// The item id is the rank index, so the selected index is sent unchanged as the new
			// rank.
			picker.ItemSelected += index => GameSession.GuildService.SetMemberRank(name, (int)index);
			row.AddChild(picker);
		}

		if (canKick)
		{
			string name = member.Name;
			row.AddChild(MakeButton("GUILD_KICK", () =>
			{
				_selected = null;
				GameSession.GuildService.Kick(name);
			}));
		}
		return row;
	}

	private Control BuildRanks(GuildData guild)
	{
		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 4);

		// The rows of checkboxes are too much for the page by default.
		var toggle = new Button
		{
			Text = (_showRanks ? "▼" : "▶") + "  " + TKeys.Tr("GUILD_RANKS"),
			Alignment = HorizontalAlignment.Left,
			FocusMode = Control.FocusModeEnum.None,
			CustomMinimumSize = new Vector2(0, RowHeight),
		};
		UiStyle.Slot(toggle);
		toggle.Pressed += () =>
		{
			_showRanks = !_showRanks;
			Rebuild();
		};
		box.AddChild(toggle);

		if (!_showRanks)
		{
			return box;
		}

		var scroll = new ScrollContainer
		{
			CustomMinimumSize = new Vector2(0, 300),
			HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
		};
		var list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		list.AddThemeConstantOverride("separation", 4);
		scroll.AddChild(list);

		for (int rank = 0; rank < GuildRules.RankCount; rank++)
		{
			list.AddChild(BuildRankRow(guild, rank));
		}
		box.AddChild(scroll);
		return box;
	}

	/// <summary>One rank's editor: its name and its rights. Every change is
	/// sent to the server right away, without confirmation.</summary>
	private static Control BuildRankRow(GuildData guild, int rank)
	{
		// A rank the server has not sent is edited as one with no name and no rights.
		GuildRankInfo info = guild.Ranks.Count > rank ? guild.Ranks[rank] : new GuildRankInfo("", 0);

		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 2);

		var edit = new LineEdit
		{
			Text = info.Name,
			PlaceholderText = GuildUi.RankName(rank, ""),
			MaxLength = GuildConfig.MaxRankNameLength,
			CustomMinimumSize = new Vector2(0, RowHeight),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			TooltipText = TKeys.Tr("GUILD_RANK_NAME_HINT"),
		};
		NameInput.Attach(edit, true);
		// committed holds the last name sent, so pressing Enter and then losing focus sends the
		// name only once.
		string committed = info.Name;
		void commit()
		{
			string value = edit.Text.Trim();
			if (value != committed)
			{
				// A rejected name is not stored in committed, so the same text is checked again on
				// the next submit or focus loss, and the field keeps what was typed.
				if (NameRules.CleanRankName(value, GuildConfig.MaxRankNameLength) == null)
				{
					GameSession.Chat.AddSystem(string.Format(TKeys.Tr("NAME_ERR_RANK"), 1, GuildConfig.MaxRankNameLength));
					return;
				}
				committed = value;
				GameSession.GuildService.SetRankName(rank, value);
			}
		}
		edit.TextSubmitted += _ => commit();
		edit.FocusExited += commit;
		var top = new HBoxContainer();
		top.AddThemeConstantOverride("separation", 6);
		top.AddChild(new Label { Text = $"{rank + 1}", CustomMinimumSize = new Vector2(26, 0) });
		top.AddChild(edit);
		box.AddChild(top);

		// The rights: every one is a checkbox with its own state.
		var flags = new HFlowContainer();
		flags.AddThemeConstantOverride("h_separation", 4);
		// current collects every toggle in this row since the last rebuild, because each send
		// carries the whole set of rights, not a single bit.
		GuildPermission current = info.Permissions;
		foreach (GuildPermission bit in GuildUi.AllPermissions)
		{
			var check = new CheckBox
			{
				Text = TKeys.Tr(GuildUi.PermissionKey(bit)),
				ButtonPressed = (info.Permissions & bit) != 0,
				FocusMode = Control.FocusModeEnum.None,
				CustomMinimumSize = new Vector2(0, RowHeight),
			};
			check.Toggled += on =>
			{
				// Setting or clearing just this bit leaves the others as they were: with bits 1
				// and 4 on, turning 4 off sends 1.
				current = on ? current | bit : current & ~bit;

				// Saving goes straight away with the whole set of rights.
				GameSession.GuildService.SetRankPermissions(rank, current);
			};
			flags.AddChild(check);
		}
		box.AddChild(flags);

		// A thin line between ranks keeps the rows from running together.
		box.AddChild(new HSeparator());
		return box;
	}

	// Debug screenshot entry point: open the window on the guild-skills tab
	// without a click.
	public void DebugSkills()
	{
		_skillsTab = true;
		Show();
		Rebuild();
	}

	private void BuildTabs()
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 6);
		row.AddChild(TabButton("GUILD_TAB_INFO", !_skillsTab && !_warTab, () => SwitchTab(false)));
		row.AddChild(TabButton("GUILD_TAB_SKILLS", _skillsTab, () => SwitchTab(true)));
		row.AddChild(TabButton("WAR_TAB", _warTab, () => SwitchTab(false, true)));
		_content.AddChild(row);
	}

	private void SwitchTab(bool skills, bool war = false)
	{
		// Clicking the tab already shown does nothing, so the war overview is not fetched again.
		if (_skillsTab != skills || _warTab != war)
		{
			_skillsTab = skills;
			_warTab = war;
			if (war)
			{
				// The tab's content comes from the overview, fetched on opening.
				WarClient.Open();
			}
			Rebuild();
		}
	}

	private static Button TabButton(string textKey, bool selected, Action onPressed)
	{
		var button = MakeButton(textKey, onPressed);
		button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		button.ToggleMode = true;
		button.ButtonPressed = selected;
		return button;
	}

	/// <summary>The guild's skill tab: level, mana, and the skills. Outside a
	/// war the effects do not apply, so the panel says so.</summary>
	private void BuildSkills(GuildData guild)
	{
		GuildSkillState skills = guild.Skills;
		int cap = GuildSkillConfig.MaxLevel;
		bool canPoint = guild.Can(GuildPermission.Skills);
		// Filling mana needs both rights, the skill right and the mana right.
		bool canManageMana = canPoint && guild.Can(GuildPermission.Bank);

		_content.AddChild(new Label
		{
			Text = string.Format(TKeys.Tr("GUILD_SKILL_LEVEL"), skills.Level, cap),
			HorizontalAlignment = HorizontalAlignment.Center,
		});

		var free = new Label
		{
			Text = string.Format(TKeys.Tr("GUILD_SKILL_FREE"), skills.PointsFree),
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		free.AddThemeColorOverride("font_color", skills.PointsFree > 0 ? new Color("ffd24a") : new Color("c8c8c8"));
		_content.AddChild(free);

		if (guild.IsLeader)
		{
			// Only the leader can raise the guild level; at the cap a label replaces the button.
			_content.AddChild(skills.Level < cap
				? LevelUpButton(skills.Level + 1)
				: new Label { Text = TKeys.Tr("GUILD_SKILL_LEVEL_MAX"), HorizontalAlignment = HorizontalAlignment.Center });
		}
		var warHint = Wrapped(TKeys.Tr("GUILD_SKILL_WAR_ONLY"), HorizontalAlignment.Center);
		warHint.AddThemeColorOverride("font_color", new Color("ffd24a"));
		_content.AddChild(warHint);
		_content.AddChild(new HSeparator());

		BuildMana(skills, canManageMana);
		_content.AddChild(new HSeparator());

		foreach (GuildSkillDef def in GuildSkillConfig.Skills)
		{
			_content.AddChild(BuildSkillRow(skills, def, canPoint));
		}
	}

	private static Button LevelUpButton(int nextLevel)
	{
		// The cost shown is the price of the next level, not of the current one.
		long cost = GuildSkillConfig.LevelCost(nextLevel);
		return MakeButton("GUILD_SKILL_LEVEL_UP", () => GameSession.GuildService.LevelUp(), cost.ToString("N0"));
	}

	/// <summary>The mana bar with its fill buttons. Mana feeds every guild cost,
	/// so it is a visible number a member can see going down.</summary>
	private void BuildMana(GuildSkillState skills, bool canFill)
	{
		_content.AddChild(new Label
		{
			Text = string.Format(TKeys.Tr("GUILD_SKILL_MANA"), skills.Mana.ToString("N0"), skills.ManaMax.ToString("N0")),
		});
		var bar = new ProgressBar
		{
			MaxValue = skills.ManaMax,
			Value = skills.Mana,
			ShowPercentage = false,
			CustomMinimumSize = new Vector2(0, 14),
		};
		_content.AddChild(bar);

		var rate = Wrapped(string.Format(TKeys.Tr("GUILD_SKILL_MANA_INFO"), GuildSkillConfig.GoldPerMana.ToString("N0")));
		rate.AddThemeFontSizeOverride("font_size", 12);
		_content.AddChild(rate);

		if (!canFill)
		{
			return;
		}

		// room is taken when the panel is built, so "fill full" sends the gap as of the last
		// rebuild: with 300 of 1,000 mana it sends 700, and with a full bar it sends 0.
		long room = skills.ManaMax - skills.Mana;
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 6);
		foreach (long amount in new[] { ManaStepSmall, ManaStepBig })
		{
			// Each button keeps its own amount, 100 or 500.
			long cost = amount;
			var button = MakeButton("GUILD_SKILL_FILL", () => GameSession.GuildService.FillMana(cost), cost.ToString("N0"));
			button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			row.AddChild(button);
		}
		var full = MakeButton("GUILD_SKILL_FILL_FULL", () => GameSession.GuildService.FillMana(room));
		full.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		row.AddChild(full);
		_content.AddChild(row);
	}

	/// <summary>One skill row: name, effect, cost, points, and +/Use.</summary>
	private static Control BuildSkillRow(GuildSkillState skills, GuildSkillDef def, bool canPoint)
	{
		int points = skills.PointsOf(def.Id);
		int max = GuildSkillConfig.MaxPointsPerSkill;
		var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, RowHeight) };
		row.AddThemeConstantOverride("separation", 6);

		var text = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
		var name = new Label { Text = TKeys.Tr(def.NameKey) };
		name.AddThemeColorOverride("font_color", points > 0 ? new Color("f2e2c0") : new Color("a0a0a0"));
		text.AddChild(name);
		// The bonus is shown with at most one decimal: 2.5 stays "2.5", 3.0 reads "3".
		var effect = new Label { Text = string.Format(TKeys.Tr(def.EffectKey), GuildSkillRules.BonusPercent(def, points).ToString("0.#")) };
		effect.AddThemeFontSizeOverride("font_size", 12);
		text.AddChild(effect);
		// The wait is spelled out: a skill labelled only "on cooldown" would
		// seem to do nothing and read as broken.
		var cost = new Label { Text = string.Format(TKeys.Tr("GUILD_SKILL_COST"), def.ManaCost, def.CooldownSeconds) };
		cost.AddThemeFontSizeOverride("font_size", 12);
		cost.AddThemeColorOverride("font_color", new Color("b8b8b8"));
		text.AddChild(cost);
		row.AddChild(text);

		var pts = new Label
		{
			Text = GuildSkillRules.IsMaster(points) ? TKeys.Tr("GUILD_SKILL_MASTER") : string.Format(TKeys.Tr("GUILD_SKILL_POINTS"), points, max),
			VerticalAlignment = VerticalAlignment.Center,
		};
		pts.AddThemeColorOverride("font_color", GuildSkillRules.IsMaster(points) ? new Color("ffd24a") : new Color("ffffff"));
		row.AddChild(pts);

		// The plus appears only with the right, a free point and room below the per-skill maximum.
		if (canPoint && skills.PointsFree > 0 && points < max)
		{
			var plus = new Button { Text = "+", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(RowHeight, RowHeight) };
			UiStyle.Slot(plus);
			string id = def.Id;
			plus.Pressed += () => GameSession.GuildService.AddSkillPoint(id);
			row.AddChild(plus);
		}
		if (points > 0)
		{
			var use = MakeButton("GUILD_SKILL_USE", () => GameSession.GuildService.UseSkill(def.Id));
			// Wears off away from a fight - the button stays (so the reason is
			// legible) but reads as inactive.
			use.Modulate = WarClient.Fighting || GuildWarState.Active ? Colors.White : new Color(1f, 1f, 1f, 0.55f);
			row.AddChild(use);
		}
		return row;
	}

	// Debug: open on the War tab without a click.
	public void DebugWar()
	{
		_skillsTab = false;
		_warTab = true;
		Show();
		Rebuild();
	}

	/// <summary>
	/// War updates rebuild only while the war tab is on screen; other tabs do not change with them.
	/// </summary>
	private void OnWarChanged()
	{
		if (_warTab && Visible)
		{
			Rebuild();
		}
	}

	/// <summary>The war tab: rank points, the state of the war if it is one, and
	/// - for the leader - the form that opens a new one.</summary>
	private void BuildWar(GuildData guild)
	{
		var rank = new Label
		{
			Text = string.Format(TKeys.Tr("WAR_RANK"), guild.Skills.RankPoints.ToString("N0")),
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		rank.AddThemeColorOverride("font_color", new Color("ffd24a"));
		_content.AddChild(rank);

		BuildWarState(guild);
		_content.AddChild(new HSeparator());

		// The challenge form appears only to the leader, and only when there is no outgoing
		// invitation and no running war.
		if (guild.IsLeader && WarClient.Overview?.Outgoing == null && WarClient.State == null)
		{
			BuildWarForm();
			_content.AddChild(new HSeparator());
		}

		BuildWarFighters();
		BuildWarHistory();
	}

	private void BuildWarState(GuildData guild)
	{
		WarOverviewMsg? overview = WarClient.Overview;
		WarStateMsg? s = WarClient.State;

		if (s == null)
		{
			// No war: an invitation may still be waiting.
			_content.AddChild(Wrapped(overview?.Outgoing != null
				? string.Format(TKeys.Tr("WAR_PENDING_OUT"), overview.OutgoingTo)
				: TKeys.Tr("WAR_NONE"), HorizontalAlignment.Center));

			WarInviteMsg? outgoing = overview?.Outgoing;
			if (outgoing != null && guild.IsLeader)
			{
				_content.AddChild(MakeButton("WAR_CANCEL", () => WarClient.Cancel(outgoing.Id)));
			}
			return;
		}

		string phase = s.Phase switch
		{
			"announce" => TKeys.Tr("WAR_PHASE_ANNOUNCE"),
			"join" => TKeys.Tr("WAR_PHASE_JOIN"),
			_ => TKeys.Tr("WAR_PHASE_RUNNING"),
		};

		// Our guild takes the left place, whatever our side is on the server.
		_content.AddChild(Wrapped($"{WarClient.KindName(s.Kind)}: {guild.Name} {s.ScoreOwn} : {s.ScoreOpp} {s.Opponent}", HorizontalAlignment.Center));
		// Rounding up keeps the clock from showing zero while time remains: 0.2 seconds left reads
		// as one second.
		_content.AddChild(Wrapped($"{phase}   {WarClient.ClockText((int)Math.Ceiling(WarClient.StateLeft))}   ({s.OwnCount} : {s.OppCount})", HorizontalAlignment.Center));

		// A participant sees no button; joining and cancelling are offered only to those not yet
		// fighting.
		if (s.Participating)
		{
			var fighting = new Label
			{
				Text = TKeys.Tr("WAR_FIGHTING"),
				HorizontalAlignment = HorizontalAlignment.Center,
			};
			fighting.AddThemeColorOverride("font_color", WarHud.Own);
			_content.AddChild(fighting);
		}
		else if ((s.Phase == "join" || s.Phase == "running") && guild.Can(GuildPermission.Fighter))
		{
			_content.AddChild(MakeButton("WAR_JOIN_BTN", () => WarClient.JoinWar(s.Id, true)));
		}
		else if (s.Phase == "announce" && guild.IsLeader)
		{
			_content.AddChild(MakeButton("WAR_CANCEL", () => WarClient.Cancel(s.Id)));
		}
	}

	private void BuildWarForm()
	{
		_content.AddChild(new Label { Text = TKeys.Tr("WAR_CHALLENGE"), HorizontalAlignment = HorizontalAlignment.Center });

		var guildEdit = new LineEdit
		{
			Text = _warGuildName,
			PlaceholderText = TKeys.Tr("WAR_GUILD_HINT"),
			CustomMinimumSize = new Vector2(0, RowHeight),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		guildEdit.TextChanged += text => _warGuildName = text;
		_content.AddChild(guildEdit);

		var kinds = new OptionButton
		{
			CustomMinimumSize = new Vector2(0, RowHeight),
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
			FocusMode = Control.FocusModeEnum.None,
		};
		// Until the overview arrives, a single Clash entry with fixed bounds stands in, so the
		// form is never empty.
		List<WarKindView> views = WarClient.Overview?.Kinds ?? new List<WarKindView>
		{
			new WarKindView { Kind = WarKind.Field, Enabled = true, DefaultMinutes = 30, MinMinutes = 5, MaxMinutes = 120, MaxPointLimit = 100000 },
		};
		foreach (WarKindView view in views)
		{
			// The item id of -1 leaves the id to Godot; the kind is read from the metadata
			// instead.
			kinds.AddItem(view.Enabled ? WarClient.KindName(view.Kind) : WarClient.KindName(view.Kind) + " (" + TKeys.Tr("WAR_SOON") + ")", -1);
			// Disabled kinds stay listed with a note but cannot be chosen.
			kinds.SetItemDisabled(kinds.ItemCount - 1, !view.Enabled);
			kinds.SetItemMetadata(kinds.ItemCount - 1, (int)view.Kind);
			if (view.Kind == _warKind)
			{
				kinds.Select(kinds.ItemCount - 1);
			}
		}
		kinds.ItemSelected += index =>
		{
			// Changing the kind clears the minutes, so the next build fills in that kind's
			// default.
			_warKind = (WarKind)(int)kinds.GetItemMetadata((int)index);
			// Another kind has other duration bounds; the old number is not
			// carried over.
			_warMinutes = "";
			Rebuild();
		};
		_content.AddChild(kinds);

		// If the stored kind is not in the list, the first kind's defaults are used.
		WarKindView selectedView = views.Find(view => view.Kind == _warKind) ?? views[0];
		if (_warMinutes.Length == 0)
		{
			_warMinutes = selectedView.DefaultMinutes.ToString();
		}

		var minutes = LabeledEdit("WAR_MINUTES", _warMinutes, text => _warMinutes = text);
		var limit = LabeledEdit("WAR_POINT_LIMIT", _warLimit, text => _warLimit = text);
		_content.AddChild(minutes);
		_content.AddChild(limit);

		_content.AddChild(MakeButton("WAR_SEND", () =>
		{
			// Text that does not parse sends 0; the server judges the values.
			int.TryParse(_warMinutes, out int m);
			int.TryParse(_warLimit, out int limitValue);
			WarClient.Challenge(_warGuildName, _warKind, m, limitValue);
		}));
	}

	private static Control LabeledEdit(string labelKey, string value, Action<string> changed)
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 6);
		row.AddChild(new Label { Text = TKeys.Tr(labelKey), SizeFlagsHorizontal = SizeFlags.ExpandFill, AutowrapMode = TextServer.AutowrapMode.WordSmart });
		var edit = new LineEdit
		{
			Text = value,
			CustomMinimumSize = new Vector2(90, RowHeight),
		};
		edit.TextChanged += text => changed(text);
		row.AddChild(edit);
		return row;
	}

	private void BuildWarFighters()
	{
		List<WarFighterView>? fighters = WarClient.Overview?.Fighters;
		if (fighters == null)
		{
			return;
		}

		_content.AddChild(new Label { Text = string.Format(TKeys.Tr("WAR_FIGHTERS"), fighters.Count) });
		foreach (WarFighterView f in fighters)
		{
			var line = new Label
			{
				Text = $"{f.Name}  ({f.Level})" + (f.Participating ? "  - " + TKeys.Tr("WAR_FIGHTING") : ""),
			};
			line.AddThemeColorOverride("font_color", f.Participating ? WarHud.Own : f.Online ? new Color("f2e2c0") : new Color("8a8a8a"));
			_content.AddChild(line);
		}
	}

	private void BuildWarHistory()
	{
		List<WarHistoryView>? history = WarClient.Overview?.History;
		if (history == null || history.Count == 0)
		{
			return;
		}
		_content.AddChild(new HSeparator());
		_content.AddChild(new Label { Text = TKeys.Tr("WAR_HISTORY") });
		foreach (WarHistoryView h in history)
		{
			// Zero and gains get an explicit plus sign: 0 reads "+0", 12 reads "+12", -5 reads
			// "-5".
			string delta = h.RankDelta >= 0 ? "+" + h.RankDelta : h.RankDelta.ToString();
			var line = new Label { Text = $"{h.Opponent}  {h.ScoreOwn} : {h.ScoreOpp}  ({delta})" };
			// Any result other than "won" or "lost" is drawn in the neutral colour.
			line.AddThemeColorOverride("font_color", h.Result == "won" ? WarHud.Own : h.Result == "lost" ? WarHud.Foe : new Color("f2e2c0"));
			_content.AddChild(line);
		}
	}
}
