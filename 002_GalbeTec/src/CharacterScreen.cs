/*
 * Builds a character selection screen in code on top of a Godot Control and lets the player start,
 * create or delete a character from it. _Ready lays out the carousel, the four-row list, the info
 * block and the buttons on a 2000x1116 template grid, then LoadAsync fills _chars from debug
 * samples, the server or the local save. Refresh is the one place that copies _chars, _index and
 * _listStart into every widget; key input, the carousel and list clicks only change _index and
 * call it. While slots are free, a virtual create entry sits at index _chars.Count. _busy holds
 * off the button handlers during server calls, and deleting needs a second press within four
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// Charakterwahl im Stil der Login-Flaeche (GlowButton, ClassCarousel, StatusDot,
/// Grafiken aus assets/ui/login). OFFLINE zeigt nur den eigenen Charakter,
/// ONLINE bis zu 6 Slots.
/// </summary>
[global::Godot.ScriptPath("res://scripts/UI/CharacterScreen.cs")]
public partial class CharacterScreen : Control
{
	/// <summary>
	/// Entries in display order, which online is sorted by slot, so _index is a list position and
	/// not a slot number; offline the only entry uses slot 0.
	/// </summary>
	private readonly List<CharacterEntry> _chars = new();

	// Listen-Panel
	private readonly Control[] _plateGroups = new Control[ListRows];
	/// <summary>
	/// Widgets per visible list row; row r shows _chars[_listStart + r].
	/// </summary>
	private readonly TextureRect[] _plateSelected = new TextureRect[ListRows];
	private readonly TextureRect[] _platePortrait = new TextureRect[ListRows];
	private readonly Label[] _plateLevel = new Label[ListRows];
	private readonly Label[] _plateName = new Label[ListRows];
	/// <summary>
	/// One gem per kingdom; Refresh lights gem k when the current character's kingdom cast to int
	/// equals k.
	/// </summary>
	private readonly Control[] _kingdomGems = new Control[3];

	// Mitte: Klassenkarussell
	private ClassCarousel _carousel;

	// Info-Block: Portrait, Level, Gilde und Reich folgen der Auswahl.
	private int _index;
	/// <summary>
	/// Index of the first character shown in the four-row list; Refresh scrolls it so a selected
	/// character stays visible.
	/// </summary>
	private int _listStart;
	private Label _infoHeader, _infoLevel, _infoKingdom, _infoText, _infoGuild;
	private TextureRect _infoPortrait;
	private readonly Label[] _statName = new Label[StatRows];
	private readonly Label[] _statValue = new Label[StatRows];

	// Buttons + Hinweise
	private Label _notice;
	private Label _title;
	private Button _start, _delete;
	/// <summary>
	/// Engine time in seconds (ticks / 1000) until which a second delete press goes through; 0
	/// means disarmed.
	/// </summary>
	private double _deleteArmedUntil;
	/// <summary>
	/// Set while a server call runs; the Create, Start and Delete handlers return early and Refresh
	/// disables Start and Delete.
	/// </summary>
	private bool _busy;

	// Raster der 2000x1116-Vorlage.
	private const float TemplateWidth = 2000f;
	private const float TemplateHeight = 1116f;
	private const int ListRows = 4;
	private const int StatRows = 7;

	// Listen-Panel: Ursprung, Zeilen und Rahmenmassstab.
	private static readonly Vector2 PanelOrigin = new(55, 190);
	/// <summary>
	/// Row tops in frame units, turned into template pixels by FrameRect.
	/// </summary>
	private static readonly float[] PlateY = { 350, 655, 962, 1270 };
	private const float PanelWidth = 470;
	/// <summary>
	/// The list frame art is measured as 1493 units wide and drawn 470 template pixels wide, a
	/// scale of about 0.3148.
	/// </summary>
	private const float FrameUnits = 1493;
	private static readonly Color Cream = new("f2e2c0");

	// Online oder mit OBVERIO_SHOWCHARS bis zu 6 Charslots.
	private static int MaxSlots => Online.Wanted || DebugEnv.Get("OBVERIO_SHOWCHARS") == "1" ? 6 : 1;
	/// <summary>
	/// Offline with one character, 1 &lt; 1 is false, so there is no create entry; offline with
	/// none, the create entry is the only item.
	/// </summary>
	private bool HasCreateEntry => _chars.Count < MaxSlots;
	/// <summary>
	/// Online with 5 characters this is 6, and index 5 is the create entry.
	/// </summary>
	private int ItemCount => _chars.Count + (HasCreateEntry ? 1 : 0);
	/// <summary>
	/// Null when the selection is the create entry or the list is empty, which Start, Delete and
	/// Refresh all branch on.
	/// </summary>
	private CharacterEntry Current => _index >= 0 && _index < _chars.Count ? _chars[_index] : null;
	public event Action BackRequested;

	/// <summary>
	/// The full-rect Control with MouseFilter Stop and ZIndex 90 covers the screen, draws above
	/// lower-z siblings and takes the clicks.
	/// </summary>
	public override void _Ready()
	{
		SetAnchorsPreset(LayoutPreset.FullRect);
		MouseFilter = MouseFilterEnum.Stop;
		ZIndex = 90;
		// Every Build method and FrameRect place rects through _t, so it has to exist before they
		// run.
		_t = new TemplateScale(GetViewportRect().Size, new Vector2(TemplateWidth, TemplateHeight));

		BuildStage();
		BuildList();
		BuildInfo();
		BuildButtons();
		BuildCorner();
		// Not awaited; the widgets are already built because LoadAsync ends in Refresh.
		_ = LoadAsync();
	}

	/// <summary>
	/// Takes the lowest slot in 0..MaxSlots-1 that no entry uses, stores it in GameSession and
	/// hands over to the kingdom selection scene.
	/// </summary>
	private void CreatePressed(int wanted = -1)
	{
		if (_busy) return;
		// With slots {0, 1, 3} taken and MaxSlots 6 this yields 2; with every slot taken the
		// default -1 comes back.
		int free = Enumerable.Range(0, MaxSlots).FirstOrDefault(
			slot => _chars.All(entry => entry.Slot != slot), -1);
		if (free < 0)
		{
			Notice(TKeys.Tr(Online.Wanted ? "CHAR_SLOTS_FULL" : "CHAR_OFFLINE_ONE"));
			return;
		}
		GameSession.CharacterSlot = free;
		GameSession.ReturnToCharacters = true;
		GetTree().ChangeSceneToFile("res://scenes/KingdomSelect.tscn");
	}

	/// <summary>
	/// Runs from a button, the carousel centre, the accept key and the autostart timer. The create
	/// entry turns into creation, offline loads the save, and online waits for the server before
	/// the map scene is loaded.
	/// </summary>
	private async void StartPressed()
	{
		if (_busy) return;
		if (Current == null)
		{
			if (HasCreateEntry && _index == _chars.Count) CreatePressed();
			return;
		}
		GameSession.CharacterSlot = Current.Slot;
		if (!Online.Wanted)
		{
			// If the save cannot be loaded nothing happens and the screen stays.
			if (SaveGame.Load())
			{
				await LoadingOverlay.ShowAndFlush(false);
				GetTree().ChangeSceneToFile(GameSession.MapScenePath);
			}
			return;
		}
		_busy = true;
		// Refresh runs before the await so Start and Delete show as disabled; the connecting text
		// comes after it because Refresh overwrites _infoText.
		Refresh();
		_infoText.Text = TKeys.Tr("ONLINE_CONNECTING");
		LoadingOverlay.Show(false, 45);
		// A null error means the world was entered; on any other value the overlay is hidden and
		// the buttons come back.
		string error = await Online.EnterAsync();
		if (error == null)
		{
			GetTree().ChangeSceneToFile(GameSession.MapScenePath);
			return;
		}
		LoadingOverlay.Hide();
		_busy = false;
		Refresh();
		Notice(Online.ErrorText(error));
	}

	/// <summary>
	/// The first press only arms and shows a confirm notice. Pressing at 100.0 s arms until 104.0,
	/// so a press at 102.5 goes through, while a press at 105 arms again.
	/// </summary>
	private void DeletePressed()
	{
		if (_busy || Current == null) return;
		// Online, a character already waiting for deletion gets the delete request cancelled
		// instead.
		if (Online.Wanted && Pending(Current)) { CancelPendingDelete(); return; }
		if (Time.GetTicksMsec() / 1000.0 > _deleteArmedUntil)
		{
			_deleteArmedUntil = Time.GetTicksMsec() / 1000.0 + 4;
			Notice(TKeys.Tr("CHAR_DELETE_CONFIRM"));
			return;
		}
		// Disarm, so a later deletion needs its own confirming press.
		_deleteArmedUntil = 0;
		// Online wird der Charakter serverseitig nur mit Loeschcode geloescht.
		if (Online.Wanted) { OpenDeleteCodeDialog(); return; }
		// Offline there is one character, so the whole save is removed and the list reloaded.
		SaveGame.Delete();
		_ = LoadAsync();
	}

	/// <summary>
	/// Left and right also reach the create entry; marking the event handled keeps other controls
	/// from acting on the same key.
	/// </summary>
	public override void _Input(InputEvent @event)
	{
		if (@event.IsActionPressed("ui_right")) { Move(1); GetViewport().SetInputAsHandled(); }
		else if (@event.IsActionPressed("ui_left")) { Move(-1); GetViewport().SetInputAsHandled(); }
		else if (@event.IsActionPressed("ui_accept")) { StartPressed(); GetViewport().SetInputAsHandled(); }
	}

	private void Move(int offset)
	{
		// With ItemCount 3 and _index 2, +1 clamps back to 2 and returns without a redraw.
		int next = Mathf.Clamp(_index + offset, 0, Mathf.Max(0, ItemCount - 1));
		if (next == _index) return;
		_index = next;
		Refresh();
	}

	/// <summary>
	/// Rebuilds _chars from one source in priority order: debug samples, the server when online,
	/// else the local save.
	/// </summary>
	private async Task LoadAsync()
	{
		// Remembers the slot of the current selection, or the session slot on a first load, so the
		// selection stays on the same slot after reloading.
		int wanted = _chars.Count > 0 && Current != null ? Current.Slot : GameSession.CharacterSlot;
		_chars.Clear();
		if (DebugEnv.Get("OBVERIO_SHOWCHARS") == "1")
		{
			_chars.Add(new CharacterEntry(0, "Arthas", ClassId.Warrior, KingdomId.Red, 75,
				Sample(75, 40, 5, 20, 25), string.Empty, "Drachen"));
			_chars.Add(new CharacterEntry(1, "Kaelthas", ClassId.Mage, KingdomId.Blue, 42,
				Sample(42, 2, 30, 8, 12)));
			_chars.Add(new CharacterEntry(2, "Yuna", ClassId.Necromancer, KingdomId.Yellow, 42,
				Sample(42, 0, 36, 6, 10)));
			_chars.Add(new CharacterEntry(3, "Shadow", ClassId.Ninja, KingdomId.Blue, 18,
				Sample(18, 9, 2, 3, 4)));
			_chars.Add(new CharacterEntry(4, "Mira", ClassId.Ninja, KingdomId.Yellow, 9,
				Sample(9, 3, 0, 1, 2)));
		}
		else if (Online.Wanted)
		{
			// A null list means the server did not answer; the list then stays empty. Only slots 0
			// to 5 are kept, sorted by slot.
			List<CharacterEntry> entries = await ServerClient.ListCharactersAsync();
			if (entries == null) Notice(TKeys.Tr("SERVER_UNREACHABLE"));
			else _chars.AddRange(entries.Where(entry => entry.Slot is >= 0 and < 6)
				.OrderBy(entry => entry.Slot));
		}
		else
		{
			// The local save is always shown as slot 0.
			SaveData loaded = SaveGame.Read();
			if (loaded != null)
				_chars.Add(new CharacterEntry(0, loaded.CharacterName, loaded.Class, loaded.Kingdom,
					loaded.Stats.Level, loaded.Stats, loaded.ClassBranch ?? string.Empty));
		}
		// The screen can leave the tree during the await, for example after Back, so stop before
		// touching its widgets.
		if (!IsInsideTree()) return;
		// FindIndex gives -1 when the slot is gone, which falls back to the first entry.
		_index = Mathf.Max(0, _chars.FindIndex(entry => entry.Slot == wanted));
		// Debug index is not checked here; the clamp at the start of Refresh bounds it.
		if (int.TryParse(DebugEnv.Get("OBVERIO_CHARINDEX"), out int sampled)) _index = sampled;
		Refresh();

		// OBVERIO_CONTINUE startet den ausgewaehlten Charakter automatisch.
		if (DebugEnv.Get("OBVERIO_CONTINUE") == "1" && Current != null)
			GetTree().CreateTimer(0.4, true).Timeout += StartPressed;
	}

	/// <summary>
	/// Demo stats for the debug characters, with Hp fixed at 1.
	/// </summary>
	private static StatsSnapshot Sample(int level, int strength, int intelligence,
		int defense, int vitality) => new() { Level = level, Hp = 1,
			Strength = strength, Intelligence = intelligence, Defense = defense, Vitality = vitality };

	/// <summary>
	/// The first four values come straight from the snapshot; HP, SP and attack come from a
	/// CharacterStats filled by Import with the class. The array must hold exactly StatRows
	/// entries, since ShowStats reads rows 0 to 6.
	/// </summary>
	private static (string key, string value)[] StatLines(CharacterEntry entry)
	{
		var stats = new CharacterStats();
		stats.Import(entry.Class, entry.Stats);
		return new (string key, string value)[]
		{
			("STAT_STRENGTH", entry.Stats.Strength.ToString()),
			("STAT_INTELLIGENCE", entry.Stats.Intelligence.ToString()),
			("STAT_DEFENSE", entry.Stats.Defense.ToString()),
			("STAT_VITALITY", entry.Stats.Vitality.ToString()),
			("STAT_HP", stats.MaxHp.ToString()),
			("STAT_SP", stats.MaxSp.ToString()),
			("STAT_ATTACK", stats.Attack.ToString())
		};
	}

	/// <summary>
	/// Clamps _index, updates the carousel (class null for the create item, create position or -1),
	/// scrolls the list and rewrites every label and button state.
	/// </summary>
	private void Refresh()
	{
		_index = Mathf.Clamp(_index, 0, Mathf.Max(0, ItemCount - 1));
		_carousel.Refresh(_index, ItemCount,
			item => item < _chars.Count ? _chars[item].Class : null,
			HasCreateEntry ? _chars.Count : -1);
		// With 6 characters the start is at most 2. Selecting index 5 while the start is 0 sets it
		// to 5 - 4 + 1 = 2, showing entries 2 to 5; the create entry does not scroll the list.
		_listStart = Mathf.Clamp(_listStart, 0, Mathf.Max(0, _chars.Count - ListRows));
		if (_index < _chars.Count)
		{
			if (_index < _listStart) _listStart = _index;
			else if (_index >= _listStart + ListRows) _listStart = _index - ListRows + 1;
		}
		for (int row = 0; row < ListRows; row++)
		{
			int data = _listStart + row;
			bool visible = data < _chars.Count;
			_plateGroups[row].Visible = visible;
			if (!visible) continue;
			CharacterEntry entry = _chars[data];
			_plateSelected[row].Visible = data == _index;
			_platePortrait[row].Texture = Portrait(entry.Class);
			_plateLevel[row].Text = $"{TKeys.Tr("HUD_LEVEL")} {entry.Level}";
			_plateName[row].Text = entry.Name;
		}
		_title.Text = _chars.Count == 0
			? TKeys.Tr("CHAR_NONE") : TKeys.Tr("CHAR_TITLE");
		var current = Current;
		// True only when the selection is the create entry.
		bool empty = current == null && HasCreateEntry && _index == _chars.Count;
		_start.Text = empty ? TKeys.Tr("CHAR_SIGN") : TKeys.Tr("MENU_START");
		// && binds tighter than ||, so Start is disabled while busy, or when there is no character
		// and the create entry is not selected.
		_start.Disabled = _busy || current == null && !empty;
		_delete.Disabled = current == null || _busy;
		// Must come after the Start state above, because a character waiting for deletion disables
		// Start again here.
		ShowDeleteState(current);
		_infoPortrait.Visible = current != null;
		if (current == null)
		{
			_infoHeader.Text = empty ? TKeys.Tr("CHAR_CREATE") : string.Empty;
			_infoLevel.Text = string.Empty;
			_infoGuild.Text = string.Empty;
			_infoKingdom.Text = string.Empty;
			_infoText.Text = string.Empty;
			ShowStats(null);
		}
		else
		{
			ClassInfo info = GameData.GetClass(current.Class);
			KingdomInfo kingdom = GameData.GetKingdom(current.Kingdom);
			ClassBranchDto branch = ClassBranches.Get(current.ClassBranch);
			// A chosen class branch's full name takes priority over the base class name.
			_infoHeader.Text = branch != null ? ClassChoiceUi.FullName(branch) : TKeys.Tr(info.NameKey);
			_infoPortrait.Texture = Portrait(current.Class);
			_infoLevel.Text = $"{TKeys.Tr("HUD_LEVEL")}: {current.Level}";
			_infoGuild.Text = string.IsNullOrEmpty(current.GuildName) ? string.Empty
				: TKeys.Tr("GUILD_TITLE") + ": " + current.GuildName;
			_infoKingdom.Text = TKeys.Tr("CHAR_KINGDOM") + ": " + TKeys.Tr(kingdom.NameKey);
			_infoKingdom.AddThemeColorOverride("font_color", kingdom.Color.Lightened(0.25f));
			// Ohne Stats bleibt die Klassenbeschreibung sichtbar, sonst zeigt ShowStats die Werte.
			_infoText.Text = TKeys.Tr(info.DescriptionKey);
			ShowStats(current);
		}
		// Gems keep 30 % opacity unless they match the current kingdom; with no character all are
		// dimmed.
		for (int k = 0; k < _kingdomGems.Length; k++)
			_kingdomGems[k].Modulate = new Color(1, 1, 1,
				current != null && (int)current.Kingdom == k ? 1f : 0.30f);
	}

	/// <summary>Stats-Block: Werte aus den Stats des Eintrags.</summary>
	private void ShowStats(CharacterEntry entry)
	{
		// A null entry or missing stats clear all rows and show the description; otherwise the
		// rows are filled and the description is hidden.
		bool hasStats = entry?.Stats != null;
		var lines = hasStats ? StatLines(entry) : null;
		for (int row = 0; row < StatRows; row++)
		{
			_statName[row].Text = hasStats ? TKeys.Tr(lines[row].key) : string.Empty;
			_statValue[row].Text = hasStats ? lines[row].value : string.Empty;
		}
		_infoText.Visible = !hasStats;
	}

	/// <summary>
	/// Shows the text fully opaque, then a new tween waits 3 s and fades alpha to 0 over 0.6 s.
	/// </summary>
	private void Notice(string text)
	{
		_notice.Text = text;
		_notice.Modulate = Colors.White;
		var timer = CreateTween();
		timer.TweenInterval(3.0);
		timer.TweenProperty(_notice, "modulate:a", 0f, 0.6);
	}

	// ---- Loeschung ---------------------------------------------------------
	/// <summary>Ein Charakter mit gesetztem DeleteAt wartet auf die Loeschung.</summary>
	private bool Pending(CharacterEntry entry) =>
		entry?.DeleteAt != null;

	/// <summary>Restdauer bis zur Loeschung als h+min.</summary>
	private static string Remaining(DateTime dueUtc)
	{
		// A past due time shows as 0; hours are not capped at 24, so 27 hours 5 minutes gives "27
		// h 5 min".
		TimeSpan left = dueUtc - DateTime.UtcNow;
		if (left < TimeSpan.Zero) left = TimeSpan.Zero;
		return $"{(int)left.TotalHours} h {left.Minutes} min";
	}

	/// <summary>
	/// Refresh calls this every time, so the pending notice restarts its fade on each redraw of a
	/// pending character.
	/// </summary>
	private void ShowDeleteState(CharacterEntry current)
	{
		if (Pending(current))
		{
			_delete.Text = string.Format(TKeys.Tr("CHAR_DELETE_CANCEL"), Remaining(current.DeleteAt.Value));
			_start.Disabled = true;
			Notice(string.Format(TKeys.Tr("CHAR_DELETE_PENDING"), Remaining(current.DeleteAt.Value)));
		}
		else
		{
			_delete.Text = TKeys.Tr("CHAR_DELETE");
		}
	}

	private async void CancelPendingDelete()
	{
		// The slot is read before the await, because LoadAsync replaces _chars and the selection.
		int slot = Current.Slot;
		_busy = true;
		string error = await ServerClient.CancelDeleteCharacterAsync(slot);
		_busy = false;
		await LoadAsync();
		// Any error is reported as the server being unreachable.
		Notice(error == null ? TKeys.Tr("CHAR_DELETE_CANCELLED") : TKeys.Tr("SERVER_UNREACHABLE"));
	}

	private void OpenDeleteCodeDialog()
	{
		// Captured now, so a change of selection while the dialog is open does not change which
		// slot the code is sent for.
		int slot = Current.Slot;
		var dialog = new ConfirmationDialog
		{
			Title = TKeys.Tr("CHAR_DELETE_CODE_TITLE"),
			DialogText = TKeys.Tr("CHAR_DELETE_CODE_HINT"),
			OkButtonText = TKeys.Tr("CHAR_DELETE_CODE_OK"),
			CancelButtonText = TKeys.Tr("CHAR_DELETE_CODE_CANCEL"),
			Exclusive = true
		};
		// Codes are limited to 8 characters; the text is read only when the dialog is confirmed.
		var edit = new LineEdit { MaxLength = 8, CustomMinimumSize = new Vector2(0, 64), PlaceholderText = "XXXXXXXX" };
		dialog.AddChild(edit);
		// Confirming sends the code and also frees the dialog; cancelling only frees it.
		dialog.Confirmed += () => SubmitDeleteCode(slot, edit.Text);
		dialog.Canceled += () => dialog.QueueFree();
		dialog.Confirmed += () => dialog.QueueFree();
		AddChild(dialog);
		dialog.PopupCentered(new Vector2I(640, 300));
		edit.GrabFocus();
	}

	/// <summary>
	/// A null error reloads the list, where the entry now carries its deletion time, and reports
	/// that deletion started. Known server error codes map to their own messages and any other one
	/// to the unreachable message.
	/// </summary>
	private async void SubmitDeleteCode(int slot, string code)
	{
		_busy = true;
		string error = await ServerClient.DeleteCharacterAsync(slot, code);
		_busy = false;
		if (error == null)
		{
			await LoadAsync();
			Notice(TKeys.Tr("CHAR_DELETE_STARTED"));
			return;
		}
		Notice(TKeys.Tr(error switch
		{
			"no_delete_code" => "CHAR_DELETE_NO_CODE",
			"delete_code_wrong" => "CHAR_DELETE_CODE_WRONG",
			"delete_code_locked" => "CHAR_DELETE_CODE_LOCKED",
			"too_many_attempts" => "CHAR_DELETE_TOO_MANY",
			"in_guild" => "GUILD_DELETE_BLOCKED",
			"char_in_world" => "CHAR_DELETE_IN_WORLD",
			_ => "SERVER_UNREACHABLE"
		}));
	}

	// ---- Aufbau ------------------------------------------------------------

	private TemplateScale _t;
	/// <summary>
	/// Frame units to template pixels: x 232 becomes 55 + 232 x 0.3148 ≈ 128.0, y 350 becomes 190 +
	/// 110.2 ≈ 300.2, then _t scales to the viewport.
	/// </summary>
	private Rect2 FrameRect(float x, float y, float w, float h)
	{
		float scale = PanelWidth / FrameUnits;
		return _t.R(PanelOrigin.X + x * scale, PanelOrigin.Y + y * scale, w * scale, h * scale);
	} 

	private static Texture2D Tex(string name, string extension = "png") =>
		GD.Load<Texture2D>("res://assets/ui/login/" + name + "." + extension);

	/// <summary>
	/// IgnoreSize with Scale stretches the texture to the rect; ignoring the mouse lets clicks
	/// reach the hit buttons above it.
	/// </summary>
	private static TextureRect MakeTexture(Texture2D texture, Rect2 rect) => new()
	{
		Texture = texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
		StretchMode = TextureRect.StretchModeEnum.Scale,
		Position = rect.Position, Size = rect.Size, MouseFilter = MouseFilterEnum.Ignore
	};

	/// <summary>
	/// Adds the label to the given parent or to the screen and returns it; list rows pass their
	/// group so they hide with it.
	/// </summary>
	private Label MakeLabel(string text, Rect2 rect, int size, Color color,
		HorizontalAlignment align = HorizontalAlignment.Center, bool outline = true,
		Control parent = null)
	{
		var label = new Label
		{
			Text = text,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			ClipText = true,
			HorizontalAlignment = align,
			VerticalAlignment = VerticalAlignment.Center,
			Position = rect.Position,
			Size = rect.Size,
			MouseFilter = MouseFilterEnum.Ignore
		};
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", color);
		if (outline)
		{
			// Schwarze Kontur, 3 px
			label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
			label.AddThemeConstantOverride("outline_size", 3);
		}
		(parent ?? this).AddChild(label);
		return label;
	}

	/// <summary>
	/// Button with an empty style in every state, so only its click area counts and the art beneath
	/// stays visible.
	/// </summary>
	private static Button MakeHit(Rect2 rect)
	{
		var hit = new Button
		{
			Flat = true, Position = rect.Position, Size = rect.Size,
			FocusMode = FocusModeEnum.None
		};
		var empty = new StyleBoxEmpty();
		foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
			hit.AddThemeStyleboxOverride(state, empty);
		return hit;
	}

	private static Texture2D ClassImage(ClassId id, string kind) => GD.Load<Texture2D>(
		$"res://assets/ui/chars/{id.ToString().ToLowerInvariant()}_{kind}.png");

	/// <summary>
	/// Crops a fixed region from the class head image and uses it for both list and info portraits.
	/// </summary>
	private static Texture2D Portrait(ClassId id) => new AtlasTexture
	{
		Atlas = ClassImage(id, "head"),
		Region = new Rect2(10, 96, 176, 160)
	};

	/// <summary>Mitte: Klassenkarussell; Pfeile und Klick auf die Mitte steuern die Auswahl.</summary>
	private void BuildStage()
	{
		// Carousel arrows go through Move and clicking the centre goes through StartPressed, the
		// same paths as the keys.
		_carousel = new ClassCarousel(_t);
		AddChild(_carousel);
		_carousel.MoveRequested += Move;
		_carousel.CenterActivated += StartPressed;
	}

	private void BuildList()
	{
		AddChild(MakeTexture(Tex("char_list", "png"),
			_t.R(PanelOrigin.X, PanelOrigin.Y, PanelWidth, 629.6048f)));
		_title = MakeLabel(TKeys.Tr("CHAR_TITLE"), FrameRect(360, 95, 790, 140), 13, GlowButton.Gold);

		for (int i = 0; i < ListRows; i++)
		{
			// The for variable is shared by all iterations, so the click lambda needs this copy to
			// know its row.
			int row = i;
			float y = PlateY[i];
			var group = new Control { MouseFilter = MouseFilterEnum.Ignore };
			AddChild(group);
			_plateGroups[i] = group;
			Rect2 plateRect = FrameRect(232, y, 1030, 260);
			var selected = MakeTexture(Tex("server_row_selected", "png"), plateRect);
			selected.Visible = false;
			group.AddChild(selected);
			_plateSelected[i] = selected;
			var portrait = MakeTexture(null, FrameRect(352, y + 26, 215, 208));
			portrait.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
			group.AddChild(portrait);
			_platePortrait[i] = portrait;
			_plateLevel[i] = MakeLabel(string.Empty, FrameRect(610, y + 36, 560, 90), 10,
				new("e8d9b4"), HorizontalAlignment.Left, parent: group);
			_plateName[i] = MakeLabel(string.Empty, FrameRect(610, y + 118, 560, 110), 14,
				Cream, HorizontalAlignment.Left, parent: group);

			var hit = MakeHit(FrameRect(250, y + 10, 1000, 240));
			AddChild(hit);
			hit.Pressed += () =>
			{
				// Clicks on empty rows do nothing; the index uses _listStart as it is when
				// clicked.
				if (_listStart + row < _chars.Count)
				{
					_index = _listStart + row;
					Refresh();
				}
			};
			// A second selected-row image with additive blending, starting transparent and handed
			// to GlowButton.Shine together with the row's hit button.
			var shine = MakeTexture(Tex("server_row_selected", "png"),
				plateRect);
			shine.Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
			shine.Modulate = new Color(1, 1, 1, 0);
			AddChild(shine);
			GlowButton.Shine(hit, shine, 0.5f, 0.16f);
		}

		// Gem positions in frame units, one per kingdom GameData.Kingdoms[0..2].
		float[] lowerGemX = { 318, 628, 933 };
		for (int i = 0; i < 3; i++)
		{
			var gem = new StatusDot { Position = FrameRect(lowerGemX[i] + 70, 1633, 100, 100).Position, Size = FrameRect(0, 0, 100, 100).Size, DotColor = GameData.Kingdoms[i].Color, Modulate = new Color(1, 1, 1, 0.35f) };
			AddChild(gem);
			_kingdomGems[i] = gem;
		}
	}

	private void BuildInfo()
	{
		// The info block uses template pixels directly, not frame units.
		AddChild(MakeTexture(Tex("char_info", "png"),
			_t.R(1684, 300, 258, 460)));
		_infoHeader = MakeLabel(string.Empty, _t.R(1700, 312, 226, 36), 12,
			new("8fc0ee"));
		_infoPortrait = MakeTexture(null, _t.R(1760, 354, 122, 106));
		_infoPortrait.StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered;
		AddChild(_infoPortrait);
		_infoLevel = MakeLabel(string.Empty, _t.R(1704, 460, 222, 30), 11,
			new("d9c48f"), HorizontalAlignment.Left);
		_infoKingdom = MakeLabel(string.Empty, _t.R(1704, 488, 222, 30), 11,
			new("d9c48f"), HorizontalAlignment.Left);
		_infoGuild = MakeLabel(string.Empty, _t.R(1704, 718, 222, 30), 11,
			new("8fe58f"), HorizontalAlignment.Left);
		_infoGuild.ClipText = true;
		_infoText = MakeLabel(string.Empty, _t.R(1712, 634, 206, 84), 9,
			new("c9b78d"), HorizontalAlignment.Left, false);
		// Stats-Block; ersetzt die Beschreibung, sobald Werte vorliegen.
		for (int i = 0; i < StatRows; i++)
		{
			// Rows start at 524 with a 25 px step, so the last is at 674 and overlaps the
			// description area 634 to 718; that is why ShowStats hides the description.
			float y = 524 + i * 25;
			_statName[i] = MakeLabel(string.Empty, _t.R(1712, y, 130, 24),
				10, new("c9b78d"), HorizontalAlignment.Left, false);
			_statValue[i] = MakeLabel(string.Empty, _t.R(1842, y, 76, 24),
				10, Cream, HorizontalAlignment.Right, false);
		}
	}

	/// <summary>
	/// Draws the button art as its own texture, then lets GlowButton.Create add the clickable,
	/// labelled button over it.
	/// </summary>
	private Button AddButton(string sprite, Rect2 art, Rect2 hit, string text, int fontSize, Action pressed)
	{
		var texture = Tex(sprite, "png");
		AddChild(MakeTexture(texture, art));
		return GlowButton.Create(this, hit, art, texture, text, fontSize, pressed);
	}

	private void BuildButtons()
	{
		// The lambda drops CreatePressed's optional parameter so it fits Action.
		AddButton("btn_grey", _t.R(532, 984, 250, 62), _t.R(545, 990, 225, 52),
			TKeys.Tr("CHAR_CREATE"), 10, () => CreatePressed());
		_start = AddButton("btn_orange", _t.R(812, 958, 380, 94), _t.R(830, 968, 345, 78),
			TKeys.Tr("MENU_START"), 15, StartPressed);
		_delete = AddButton("btn_blue", _t.R(1222, 984, 250, 62), _t.R(1235, 990, 225, 52),
			TKeys.Tr("CHAR_DELETE"), 10, DeletePressed);
		// Listeners of BackRequested run first, then the screen frees itself.
		AddButton("btn_red", _t.R(1508, 984, 230, 62), _t.R(1520, 990, 205, 52),
			TKeys.Tr("COMMON_BACK"), 12, () => { BackRequested?.Invoke(); QueueFree(); });
		_notice = MakeLabel(string.Empty, _t.R(560, 905, 880, 36), 11, new("ffb08a"));
	}

	private void BuildCorner()
	{
		AddCorner("MENU_SETTINGS", _t.R(1560, 26, 210, 46), () =>
		{
			// Marks the session so the flow can come back to this screen from settings.
			GameSession.ReturnToCharacters = true;
			GetTree().ChangeSceneToFile("res://scenes/SettingsMenu.tscn");
		});
		AddCorner("MENU_QUIT", _t.R(1780, 26, 180, 46), () => GetTree().Quit());
	}

	/// <summary>
	/// Flat text button: no background normally or when focused, and a faint rounded highlight on
	/// hover and press, with ClickFlash attached.
	/// </summary>
	private void AddCorner(string key, Rect2 rect, Action pressed)
	{
		var button = new Button
		{
			Text = TKeys.Tr(key), Flat = true, Position = rect.Position,
			Size = rect.Size, FocusMode = FocusModeEnum.None, ClipText = true
		};
		var empty = new StyleBoxEmpty();
		var hover = new StyleBoxFlat { BgColor = new Color(1.0f, 0.90f, 0.6f, 0.12f) };
		hover.SetCornerRadiusAll(5);
		button.AddThemeStyleboxOverride("normal", empty);
		button.AddThemeStyleboxOverride("focus", empty);
		button.AddThemeStyleboxOverride("hover", hover);
		button.AddThemeStyleboxOverride("pressed", hover);
		button.AddThemeFontSizeOverride("font_size", 11);
		button.AddThemeColorOverride("font_color", new Color("cdb27a"));
		button.AddThemeColorOverride("font_hover_color", Colors.White);
		// Schwarze Kontur, 3 px
		button.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
		button.AddThemeConstantOverride("outline_size", 3);
		button.Pressed += pressed;
		ClickFlash.Attach(button);
		AddChild(button);
	}
}
