/*
 * Builds the HUD strip in code: a textured band with four experience sockets, two rows of four
 * quick slots with key labels, HP and SP bars with a name label, and a level orb that rises above
 * the band. Everything is laid out in a fixed design space 44 units high inside _content. Fit
 * scales that child uniformly once the viewport is narrower than 920 and stretches its width to
 * fill the screen. Callers add menu buttons and experience orbs later. UseCompactLayout switches
 * for good to a small top-left strip without slots or menu, after which Fit hands off to
 * FitCompact.
 */
using System;
using System.Collections.Generic;
using Godot;

public partial class HudBar : Control
{
	public const float Height = 44f;
	public const float SlotSize = 34f;
	private const float SlotPitch = 37f;
	private const float SlotsX = 336f;
	private const float SlotGroupGap = 12f;
	private const float MinWidth = 920f;
	private const float OrbSize = 60f;
	private const float OrbRise = 14f;
	private const float BarsX = 70f;
	private const float BarWidth = 152f;
	private const float MenuSize = 30f;
	private const float MenuPitch = 33f;
	private const int MenuCount = 8;
	private const string Dir = "res://assets/ui/hud/thin/";

	private static readonly float[] SocketX = { 240f, 265f, 290f, 315f };
	private static readonly Color KeyColor = new("e0bf86");
	private static readonly Color KeyColorPage2 = new("8fd0ff");

	private readonly Control _content = new() { MouseFilter = MouseFilterEnum.Ignore };
	private readonly Dictionary<int, Control> _menu = new();
	private readonly List<Label> _keyLabels = new();
	private readonly List<Control> _slotDecor = new();
	private Panel _band;
	/// <summary>
	/// 44 + 14 = 58 design units: the band plus the part of the orb that sits above it.
	/// </summary>
	public const float Reserve = Height + OrbRise; // HUD kendi alanı
	private Label _pageMarker;
	private const float CompactWidth = 332f;
	private const float CompactMm = 6.5f;
	private bool _compact;

	public PanelContainer Orb { get; private set; }
	public Label LevelLabel { get; private set; }
	public ProgressBar HpBar { get; private set; }
	public ProgressBar SpBar { get; private set; }
	public Label NameLabel { get; private set; }
	public HBoxContainer SlotsLeft { get; private set; }
	public HBoxContainer SlotsRight { get; private set; }

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsPreset(LayoutPreset.BottomWide);
		// Growing upward from the bottom anchor keeps the strip pinned to the screen bottom while
		// Fit sets a negative OffsetTop.
		GrowVertical = GrowDirection.Begin;
		AddChild(_content);
		_band = new Panel { MouseFilter = MouseFilterEnum.Stop, Position = Vector2.Zero };
		_band.AddThemeStyleboxOverride("panel", new StyleBoxTexture
		{
			Texture = Load("band.png"),
			TextureMarginTop = 8,
			TextureMarginBottom = 8,
			ModulateColor = new Color(1f, 1f, 1f, 0.97f)
		});
		_content.AddChild(_band);
		BuildSockets();
		BuildSlots();
		BuildBars();
		BuildOrb();
		// Fit runs again on every viewport resize; _ExitTree unhooks it so the viewport does not
		// call into a removed node.
		GetViewport().SizeChanged += Fit;
		Fit();
	}

	public override void _ExitTree()
	{
		if (GetViewport() != null) GetViewport().SizeChanged -= Fit;
	}

	public float ScreenHeight => Height * CurrentScale();

	private float CurrentScale()
	{
		// The value never exceeds 1: a viewport 1280 wide gives 1, and one 690 wide gives 690 /
		// 920 = 0.75.
		return Mathf.Min(1f, GetViewportRect().Size.X / MinWidth);
	}

	private void Fit()
	{
		if (_compact) { FitCompact(); return; }
		float scale = CurrentScale();
		// The width is divided by the scale so that, once _content is scaled down, it exactly
		// spans the viewport; at 690 wide and scale 0.75 the design width is 920.
		float w = GetViewportRect().Size.X / scale;
		_content.Scale = Vector2.One * scale;
		_content.Size = new Vector2(w, Height);
		_band.Size = new Vector2(w, Height);
		OffsetLeft = 0;
		OffsetRight = 0;
		OffsetTop = -Height * scale;
		OffsetBottom = 0;
		// Buttons are right-aligned by cell: cell 7 sits at w - 8 - 33 and cell 0 at w - 8 - 264,
		// so cells 0 to 7 take eight 33-unit steps ending 8 units from the right edge.
		foreach (var (cell, button) in _menu)
			button.Position = new Vector2(w - 8f - (MenuCount - cell) * MenuPitch, 7);
	}

	public void AddMenuButton(int cell, string tooltip, Action onPressed)
	{
		var glow = new GlowButton
		{
			Flat = true,
			FocusMode = FocusModeEnum.None,
			TooltipText = tooltip,
			Size = new Vector2(MenuSize, MenuSize)
		};
		glow.AddChild(new TextureRect
		{
			Texture = Load($"menu_{cell}.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			Size = new Vector2(MenuSize, MenuSize),
			MouseFilter = MouseFilterEnum.Ignore
		});
		glow.Pressed += onPressed;
		_content.AddChild(glow);
		_menu[cell] = glow;
		// Fit runs here so the new button gets its right-aligned position at once.
		Fit();
	}

	public void AddExpOrb(int index, Control orb)
	{
		// The orb is centred on socket SocketX[index] at y 22 using its CustomMinimumSize, so the
		// caller must set that size; index must be 0 to 3.
		orb.Position = new Vector2(SocketX[index], 22f) - orb.CustomMinimumSize / 2f;
		orb.Size = orb.CustomMinimumSize;
		_content.AddChild(orb);
	}

	public void StyleBars(Color hp, Color sp)
	{
		StyleBar(HpBar, hp);
		StyleBar(SpBar, sp);
	}

	private static void StyleBar(ProgressBar bar, Color fill)
	{
		bar.ShowPercentage = false;
		var back = new StyleBoxFlat { BgColor = new Color(0.02f, 0.02f, 0.025f, 0.9f), BorderColor = new Color("6f5f3e") };
		back.SetBorderWidthAll(1);
		back.SetCornerRadiusAll(2);
		bar.AddThemeStyleboxOverride("background", back);
		var f = new StyleBoxFlat { BgColor = fill, BorderColor = fill.Lightened(0.25f) };
		f.BorderWidthTop = 1;
		f.SetCornerRadiusAll(2);
		// The negative expand margin pulls the fill 1 unit inside the background's border.
		f.SetExpandMarginAll(-1);
		bar.AddThemeStyleboxOverride("fill", f);
	}

	private void BuildOrb()
	{
		var disc = new TextureRect
		{
			Texture = Load("orb.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			Position = new Vector2(4f, -15f),
			Size = new Vector2(OrbSize, OrbSize),
			MouseFilter = MouseFilterEnum.Ignore
		};
		_content.AddChild(disc);
		// The empty-styled container covers the same rectangle as the disc and stops mouse input,
		// while the disc ignores it; LevelLabel is centred inside it.
		Orb = new PanelContainer { Position = disc.Position, Size = disc.Size, MouseFilter = MouseFilterEnum.Stop };
		Orb.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
		LevelLabel = new Label
		{
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore
		};
		LevelLabel.AddThemeColorOverride("font_color", new Color("e7c98a"));
		LevelLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
		LevelLabel.AddThemeConstantOverride("outline_size", 5);
		Orb.AddChild(LevelLabel);
		_content.AddChild(Orb);
	}

	private void BuildBars()
	{
		HpBar = MakeBar(4f);
		SpBar = MakeBar(16f);
		NameLabel = new Label
		{
			Position = new Vector2(BarsX, 26f),
			Size = new Vector2(BarWidth, 13f),
			VerticalAlignment = VerticalAlignment.Center,
			ClipText = true,
			MouseFilter = MouseFilterEnum.Ignore
		};
		NameLabel.AddThemeFontSizeOverride("font_size", 10);
		NameLabel.AddThemeColorOverride("font_color", new Color("d9c9a3"));
		NameLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
		NameLabel.AddThemeConstantOverride("outline_size", 3);
		_content.AddChild(NameLabel);
	}

	private ProgressBar MakeBar(float y)
	{
		var bar = new ProgressBar
		{
			ShowPercentage = false,
			CustomMinimumSize = new Vector2(BarWidth, 10),
			Position = new Vector2(BarsX, y),
			Size = new Vector2(BarWidth, 10),
			MouseFilter = MouseFilterEnum.Ignore
		};
		_content.AddChild(bar);
		return bar;
	}

	private void BuildSockets()
	{
		foreach (float x in SocketX)
		{
			var tex = Load("socket.png");
			_content.AddChild(new TextureRect
			{
				Texture = tex,
				Position = new Vector2(x, 22f) - tex.GetSize() / 2f,
				MouseFilter = MouseFilterEnum.Ignore
			});
		}
	}

	private void BuildSlots()
	{
		// (44 - 34) / 2 = 5 units above and below, which centres the slots in the band.
		const float top = (Height - SlotSize) / 2f;
		SlotsLeft = MakeSlotRow(SlotsX, top, 0);
		// The right row starts after four slots plus the gap: 336 + 4 × 37 + 12 = 496.
		SlotsRight = MakeSlotRow(SlotsX + 4 * SlotPitch + SlotGroupGap, top, 4);
	}

	/// <summary>Slot çerçeveleri doğrudan content üstüne çekilir (container içine değil).</summary>
	private HBoxContainer MakeSlotRow(float x, float top, int firstKey)
	{
		for (int i = 0; i < 4; i++)
		{
			var frame = new NinePatchRect
			{
				Texture = Load("slot.png"),
				PatchMarginLeft = 7,
				PatchMarginTop = 7,
				PatchMarginRight = 7,
				PatchMarginBottom = 7,
				Position = new Vector2(x + i * SlotPitch - 1, top - 1),
				Size = new Vector2(SlotSize + 2, SlotSize + 2),
				MouseFilter = MouseFilterEnum.Ignore
			};
			_content.AddChild(frame);
			_slotDecor.Add(frame);
		}
		var row = new HBoxContainer { Position = new Vector2(x, top), MouseFilter = MouseFilterEnum.Ignore };
		// A separation of 3 plus the slot size of 34 equals SlotPitch 37, so the row's children
		// line up with the frames drawn at x + i × 37.
		row.AddThemeConstantOverride("separation", 3);
		_content.AddChild(row);
		_slotDecor.Add(row);
		for (int i = 0; i < 4; i++)
		{
			// Keys run from firstKey + i, so the left row labels keys 0 to 3 and the right row
			// keys 4 to 7.
			var key = SmallLabel(QuickSlotData.KeyLabel(firstKey + i), new Vector2(x + i * SlotPitch + 3, top), KeyColor);
			_keyLabels.Add(key);
			_slotDecor.Add(key);
			_content.AddChild(key);
		}
		return row;
	}

	/// <summary>İkinci sayfada tuş etiketleri başka renkte ve "II" işareti görünür.</summary>
	public void SetQuickPage(int page)
	{
		foreach (var key in _keyLabels)
			key.AddThemeColorOverride("font_color", page == 0 ? KeyColor : KeyColorPage2);
		// The marker is created on the first call only and reused afterwards.
		if (_pageMarker == null)
		{
			// sağ satırın üst etiket hizasında küçük "II" işareti
			float top = (Height - SlotSize) / 2f;
			_pageMarker = SmallLabel("II", new Vector2(482f, top + 10), KeyColorPage2);
			_content.AddChild(_pageMarker);
		}
		// The marker shows only on a page other than 0 and never in the compact layout.
		_pageMarker.Visible = page != 0 && !_compact;
	}

	private static Label SmallLabel(string text, Vector2 position, Color color)
	{
		var label = new Label
		{
			Text = text,
			Position = position,
			Size = new Vector2(16f, 12f),
			MouseFilter = MouseFilterEnum.Ignore,
			ZIndex = 1
		};
		label.AddThemeFontSizeOverride("font_size", 9);
		label.AddThemeColorOverride("font_color", color);
		label.AddThemeColorOverride("font_outline_color", Colors.Black);
		label.AddThemeConstantOverride("outline_size", 3);
		return label;
	}

	private static Texture2D Load(string file) => GD.Load<Texture2D>(Dir + file);

	/// <summary>Mobil yerleşim: slotlar, tuş etiketleri ve menü düğmeleri gizlenir; küme sol üste
	/// yerleşir.</summary>
	public void UseCompactLayout()
	{
		// Setting this flag first makes every later Fit, including the one from viewport resizes,
		// go to FitCompact.
		_compact = true;
		foreach (var decor in _slotDecor) decor.Visible = false;
		foreach (var button in _menu.Values) button.Visible = false;
		if (_pageMarker != null) _pageMarker.Visible = false;
		SetAnchorsPreset(LayoutPreset.TopLeft);
		GrowHorizontal = GrowDirection.End;
		GrowVertical = GrowDirection.End;
		Fit();
	}

	/// <summary>Şerit ekranda en az CompactMm yüksekliğinde olsun diye ölçek; 1'in altına inmez.</summary>
	public float CompactScale => Mathf.Max(1f, TouchUi.Mm(CompactMm) / Height);
	/// <summary>Bu düzendeki arayüz şeridinin ekrandaki alt sınırı.</summary>
	public float CompactBottom => Reserve * CompactScale;

	private void FitCompact()
	{
		float scale = CompactScale;
		_content.Scale = Vector2.One * scale;
		_content.Size = new Vector2(CompactWidth, Height);
		_band.Size = new Vector2(CompactWidth, Height);
		OffsetLeft = 0;
		// The control is CompactWidth wide on screen, matching the band size multiplied by the
		// content scale.
		OffsetRight = CompactWidth * scale;
		// The top is pushed down by the scaled OrbRise and the bottom sits at the scaled Reserve,
		// so the control is exactly Height × scale tall below the rise.
		OffsetTop = OrbRise * scale;
		OffsetBottom = Reserve * scale;
	}
}
