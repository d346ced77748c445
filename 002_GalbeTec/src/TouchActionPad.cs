using System;
using Godot;

/// <summary>
/// Die Touch-Kampfknöpfe: ein großer Rundknopf-Cluster rechts unten.
/// Hieb mittig, darum vier Feldknöpfe. Außen Gruppe, Aufheben und
/// Reittier. Alle Maße in Millimetern, weil die ganze Bedienfläche an einem Maß hängt.
/// </summary>
public partial class TouchActionPad : Control
{
	/// <summary>Durchmesser von Hieb- und Feldknopf.</summary>
	private const float AttackMm = 15.0f;
	private const float SkillMm = 10.0f;
	/// <summary>Äußere Nebenfunktionsknöpfe und Randabstand.</summary>
	private const float OuterMm = 9.0f;
	private const float EdgeMm = 3.0f;
	/// <summary>Abstand Feldknopf vom Hieb: zwei Knopfradien plus Lücke.</summary>
	private const float SkillRingMm = 19.0f;
	/// <summary>Abstand der äußeren Knöpfe vom Hieb.</summary>
	private const float OuterRingMm = 30.0f;

	/// <summary>Winkel der vier Felder: von links über schräg oben links bis oben.</summary>
	private static readonly float[] SkillAngles = { 180, 210, 240, 270 };
	/// <summary>Ringfarbe des Gruppenknopfs auf der zweiten Seite.</summary>
	private static readonly Color PageRing = new("8fd0ff");

	private readonly TouchRoundButton[] _skills = new TouchRoundButton[4];
	private TouchRoundButton _attack;
	private TouchRoundButton _group;
	private TouchRoundButton _pickup;
	private TouchRoundButton _mount;
	private int _groupIndex;

	/// <summary>Buchstabe in der Mitte des Gruppenknopfs.</summary>
	private Label _groupLabel;

	/// <summary>Leeres Feld getippt: der Hauptknopf soll Gegenstände zeigen.</summary>
	public Action EmptyTapped { get; set; }

	public override void _Ready()
	{
		// The pad fills the whole screen, so it must ignore the mouse or it would swallow touches
		// meant for controls beneath it.
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

		_attack = Add(TouchUi.Mm(AttackMm), "res://assets/icons/bonus_attack.svg");
		_attack.IconShare = 0.5f;
		_attack.Down += () => Input.ActionPress("attack");
		_attack.Up += () => Input.ActionRelease("attack");

		for (var i = 0; i < _skills.Length; i++)
		{
			// Copy the loop variable: C# shares one `for` variable across iterations, so without
			// the copy every lambda would capture the final value 4.
			var button = i;
			var skill = Add(TouchUi.Mm(SkillMm), null);
			skill.Tapped += () => UseSkill(button);
			skill.DropFilter = QuickBar.CanDrop;
			// `_groupIndex` is read when the drop happens, not when the handler is made, so a drop
			// lands in the group that is shown at that moment.
			skill.DropHandler = data => QuickBar.DropOnSlot(QuickSlotData.TouchIndex(_groupIndex, button), data);
			_skills[i] = skill;
		}

		_group = Add(TouchUi.Mm(OuterMm), null);
		// Cycles 0..3. Bit 0 picks the key half (first slot 0 or 4), and `/ 2` picks the page, as
		// Refresh decodes it.
		_group.Tapped += () => { _groupIndex = (_groupIndex + 1) % 4; Refresh(); };

		_pickup = Add(TouchUi.Mm(OuterMm), "res://assets/icons/bag.svg");
		_pickup.Down += () => Input.ActionPress("pickup");
		_pickup.Up += () => Input.ActionRelease("pickup");

		_mount = Add(TouchUi.Mm(OuterMm), "res://assets/ui/hud/thin/menu_4.png");
		_mount.IconShare = 0.7f;
		_mount.Tapped += () => SendAction("mount_toggle");

		Resized += Layout;
		// Paired with the unsubscriptions in `_ExitTree`. Without them a freed pad would keep
		// receiving Refresh calls.
		GameSession.QuickSlots.Changed += Refresh;
		GameSession.Inventory.Changed += Refresh;
		GameSession.Skills.Changed += Refresh;
		Layout();
		Refresh();
	}

	public override void _ExitTree()
	{
		GameSession.QuickSlots.Changed -= Refresh;
		GameSession.Inventory.Changed -= Refresh;
		GameSession.Skills.Changed -= Refresh;
		// Release held actions when leaving the tree. Otherwise a button removed while pressed
		// would leave "attack" or "pickup" held with no Up ever arriving.
		Input.ActionRelease("attack");
		Input.ActionRelease("pickup");
	}

	public override void _Process(double delta)
	{
		// Die Uhr im Knopf übernimmt eine Darstellungsschicht, nicht Refresh,
		// damit die Leiste nicht jedes Bild neu gebaut wird.
		for (var i = 0; i < _skills.Length; i++)
			_skills[i].SetCooldown(QuickBar.CooldownOf(QuickSlotData.TouchIndex(_groupIndex, i)));
	}

	/// <summary>Für den Geometrietest: Echtmaße aller Knöpfe.</summary>
	public (string Name, Rect2 Rect)[] ButtonRects() => new[]
	{
		("Hieb", _attack.GetGlobalRect()),
		("Feld 1", _skills[0].GetGlobalRect()),
		("Feld 2", _skills[1].GetGlobalRect()),
		("Feld 3", _skills[2].GetGlobalRect()),
		("Feld 4", _skills[3].GetGlobalRect()),
		("Gruppe", _group.GetGlobalRect()),
		("Aufheben", _pickup.GetGlobalRect()),
		("Reittier", _mount.GetGlobalRect())
	};

	private TouchRoundButton Add(float diameter, string iconPath)
	{
		var button = new TouchRoundButton(diameter);
		if (iconPath != null)
			button.SetIcon(GD.Load<Texture2D>(iconPath), Colors.White);
		AddChild(button);
		// Every button is registered as a touch zone, including the ones without an icon.
		TouchUi.RegisterZone(button);
		return button;
	}

	private void Layout()
	{
		// Vier Felder in einem Viertelbogen um den Hieb, außen die Nebenfunktionen.
		// Der Cluster wandert als Ganzes nach rechts unten.
		var attackRadius = TouchUi.Mm(AttackMm) / 2.0f;
		// The center is inset by the edge gap plus the attack radius, so the attack button's rim
		// sits `EdgeMm` from the right and bottom edges.
		var center = Size - new Vector2(TouchUi.Mm(EdgeMm) + attackRadius, TouchUi.Mm(EdgeMm) + attackRadius);
		_attack.CenterAt(center);
		for (var i = 0; i < _skills.Length; i++)
			_skills[i].CenterAt(center + Polar(SkillAngles[i], TouchUi.Mm(SkillRingMm)));
		// Drei äußere Knöpfe im Bogen links über dem Hieb: Aufheben, Gruppe, Reittier.
		_pickup.CenterAt(center + Polar(196, TouchUi.Mm(OuterRingMm)));
		_group.CenterAt(center + Polar(225, TouchUi.Mm(OuterRingMm)));
		_mount.CenterAt(center + Polar(254, TouchUi.Mm(OuterRingMm)));
	}

	private static Vector2 Polar(float degrees, float radius)
	{
		var radians = Mathf.DegToRad(degrees);
		// Godot's y axis points down, so 270° is straight up and 180° is straight left. That keeps
		// the whole arc above and left of the attack button.
		return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * radius;
	}

	/// <summary>Feldknopf tippen: aktiviert den Slot der umgeschalteten Gruppe.</summary>
	private void UseSkill(int button)
	{
		var index = QuickSlotData.TouchIndex(_groupIndex, button);
		// An empty slot is not used. The tap is handed to `EmptyTapped` instead, which may be
		// unset.
		if (GameSession.QuickSlots[index] == null)
		{
			EmptyTapped?.Invoke();
			return;
		}
		Player.Current?.UseQuickSlot(index);
	}

	private static void SendAction(string action)
	{
		// Press and release are sent back to back, so the action fires once per tap and is never
		// left held.
		Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true });
		Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = false });
	}

	private void Refresh()
	{
		for (var i = 0; i < _skills.Length; i++)
		{
			var index = QuickSlotData.TouchIndex(_groupIndex, i);
			if (QuickBar.Describe(index, out var icon, out var tint, out var count, out _))
			{
				_skills[i].SetIcon(icon, tint);
				// Only item slots show a count. Other kinds show none even when Describe returns
				// one.
				_skills[i].SetCount(GameSession.QuickSlots[index].Kind == QuickKind.Item ? count.ToString() : string.Empty);
				_skills[i].Modulate = Colors.White;
			}
			else
			{
				_skills[i].SetIcon(null, Colors.White);
				_skills[i].SetCount(string.Empty);
				// Leeres Feld gedimmt statt verschwunden: alle vier Positionen bleiben stabil.
				_skills[i].Modulate = new Color(1, 1, 1, 0.55f);
			}
			// Belegte Felder zeigen das Symbol, leere die zugehörige Taste.
			_skills[i].SetCaption(GameSession.QuickSlots[index] == null ? QuickSlotData.KeyLabel(_groupIndex % 2 * 4 + i) : string.Empty);
		}

		// Example: `_groupIndex` 3 gives half 1 and first 4. The keys read
		// `KeyLabel(4)-KeyLabel(7)` and the label gets an "II" line on top.
		var half = _groupIndex / 2;
		var first = _groupIndex % 2 * 4;
		var keys = QuickSlotData.KeyLabel(first) + "-" + QuickSlotData.KeyLabel(first + 4 - 1);
		_group.SetCaption(string.Empty);
		_group.SetCount(string.Empty);
		_group.SetIcon(null, Colors.White);
		_group.SetRingColor(half == 0 ? new Color("b98a46") : PageRing);
		// Created on the first Refresh and reused after that. Refresh runs on every change event,
		// and building the label each time would stack duplicate labels.
		_groupLabel ??= MakeGroupLabel();
		_groupLabel.Text = half == 0 ? keys : "II\n" + keys;
	}

	private Label MakeGroupLabel()
	{
		var label = new Label
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore
		};
		label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		label.AddThemeFontSizeOverride("font_size", Mathf.Max(12, (int)TouchUi.Mm(2.6f)));
		label.AddThemeColorOverride("font_color", new Color("f2e2c0"));
		label.AddThemeColorOverride("font_outline_color", Colors.Black);
		label.AddThemeConstantOverride("outline_size", 4);
		label.AddThemeConstantOverride("line_spacing", -2);
		_group.AddChild(label);
		return label;
	}
}
