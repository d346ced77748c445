/*
 * Builds a fixed-size mini-map HUD inside the given PanelContainer. A textured mask clips a
 * MiniMapView to the ring's opening, a ring image sits over it, and two transparent round buttons
 * on the ring call the view's zoom methods. The toggle button is a child of the frame, not of
 * _body, so it stays reachable when the body is hidden. ApplyToggle restyles and repositions that
 * button from the shared _open flag, and the constructor calls it once so the initial open state
 * is drawn.
 */
using System;
using Godot;

/// <summary>Panneau de mini-carte, avec un bouton qui l'ouvre ou la masque.</summary>
public sealed class MiniMapPanel
{
	private static readonly Vector2 FrameSize = new(107f, 117f);
	private static readonly Vector2 Center = new(51.9f, 52.2f); // centre de l'ouverture
	private const string MapIconPath = "res://assets/icons/map.svg";
	/// <summary>
	/// With Center this places the mask at Center minus (39.2, 39.2), which is (12.7, 13.0), as a
	/// 78.4-pixel square.
	/// </summary>
	private const float HoleRadius = 39.2f;
	private const float OpenButton = 30f;
	private const float ClosedButton = 44f;
	private readonly PanelContainer _panel;
	private readonly MiniMapView _view;
	private readonly Button _toggle;
	/// <summary>
	/// Holds every element that closing hides: the mask with the map, the ring, and both zoom
	/// buttons.
	/// </summary>
	private readonly Control _body = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
	private bool _open = true;

	public MiniMapPanel(PanelContainer panel)
	{
		_panel = panel;
		_panel.MouseFilter = Control.MouseFilterEnum.Ignore;
		_panel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
		_panel.CustomMinimumSize = FrameSize;

		// Cadre fixe en pixels : l'ancrage des HUDs (côté bas/droite du viewport) l'agrandissait.
		Control frame = new() { CustomMinimumSize = FrameSize, MouseFilter = Control.MouseFilterEnum.Ignore };
		_panel.AddChild(frame);
		frame.AddChild(_body);

		TextureRect mask = new()
		{
			Texture = GD.Load<Texture2D>("res://assets/ui/map/mask.png"), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			Position = Center - new Vector2(HoleRadius, HoleRadius), Size = new Vector2(HoleRadius * 2f, HoleRadius * 2f),
		};
		// In Only mode the children are drawn only inside the mask texture's shape, and the mask
		// itself is not drawn.
		mask.ClipChildren = CanvasItem.ClipChildrenMode.Only;
		// Stop keeps mouse events over the map opening from reaching controls beneath the HUD.
		mask.MouseFilter = Control.MouseFilterEnum.Stop;
		_body.AddChild(mask);

		_view = new MiniMapView();
		_view.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		mask.AddChild(_view);

		// Added after the mask so the ring draws over the map's edge. Ignore lets clicks reach the
		// mask under it.
		_body.AddChild(new TextureRect
		{
			Texture = GD.Load<Texture2D>("res://assets/ui/map/ring.png"), StretchMode = TextureRect.StretchModeEnum.Keep,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		});

		// Each hit area is 22 pixels across. They are added after the ring, so they draw and take
		// input above it.
		AddRoundHit(new Vector2(75f, 103.5f), 11f, () => _view.ZoomIn());   // « + »
		AddRoundHit(new Vector2(96.3f, 88.2f), 11f, () => _view.ZoomOut()); // « − »

		_toggle = new Button
		{
			FocusMode = Control.FocusModeEnum.None, ExpandIcon = true, IconAlignment = HorizontalAlignment.Center,
			TooltipText = TKeys.Tr("MINIMAP_TITLE"),
		};
		_toggle.AddThemeColorOverride("font_color", new Color("e7c98a"));
		_toggle.AddThemeColorOverride("font_hover_color", Colors.White);
		_toggle.AddThemeStyleboxOverride("normal", ToggleStyle(new Color(0.10f, 0.09f, 0.08f, 0.95f)));
		StyleBoxFlat toggleHover = ToggleStyle(new Color(0.22f, 0.17f, 0.10f, 0.98f));
		_toggle.AddThemeStyleboxOverride("hover", toggleHover);
		_toggle.AddThemeStyleboxOverride("pressed", toggleHover);
		_toggle.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		_toggle.Pressed += Toggle;
		ClickFlash.Attach(_toggle);
		frame.AddChild(_toggle);
		// Sets the toggle's initial size, position and label for the starting open state.
		ApplyToggle();
	}

	/// <summary>Affiche la texture de carte dans la mini-carte.</summary>
	public void SetMap(Texture2D texture) => _view.SetMap(texture);

	private static StyleBoxFlat ToggleStyle(Color color) => new()
	{
		BgColor = color, BorderColor = new Color("b98a46"),
		BorderWidthLeft = 2, BorderWidthTop = 2, BorderWidthRight = 2, BorderWidthBottom = 2,
		CornerRadiusTopLeft = 24, CornerRadiusTopRight = 24, CornerRadiusBottomLeft = 24, CornerRadiusBottomRight = 24,
	};

	/// <summary>Bouton rond transparent posé sur le contour de la mascara (zoom in/out).</summary>
	private void AddRoundHit(Vector2 center, float radius, Action onPressed)
	{
		Button button = new()
		{
			Flat = true, FocusMode = Control.FocusModeEnum.None,
			Position = center - new Vector2(radius, radius), Size = new Vector2(radius * 2f, radius * 2f),
			TooltipText = TKeys.Tr("MINIMAP_TITLE"),
		};
		StyleBoxFlat hover = new() { BgColor = new Color(1f, 0.90f, 0.60f, 0.18f) };
		StyleBoxFlat pressed = new() { BgColor = new Color(1f, 0.85f, 0.45f, 0.32f) };
		// Using the radius as the corner radius on a square of twice that size rounds it into a
		// circle, so the hover highlight matches the round hit area.
		hover.SetCornerRadiusAll((int)radius);
		pressed.SetCornerRadiusAll((int)radius);
		button.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
		button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		button.AddThemeStyleboxOverride("hover", hover);
		button.AddThemeStyleboxOverride("pressed", pressed);
		button.Pressed += onPressed;
		ClickFlash.Attach(button);
		_body.AddChild(button);
	}

	private void Toggle()
	{
		_open = !_open;
		// Only the body is hidden, so the toggle on the frame stays visible to reopen the map.
		_body.Visible = _open;
		ApplyToggle();
	}

	/// <summary>Place et dimensionne le bouton bascule : « × » quand la carte est ouverte,
	/// icône de carte plus grande dans l'angle haut-droit quand elle est repliée.</summary>
	private void ApplyToggle()
	{
		float size = _open ? OpenButton : ClosedButton;
		// When closed the center is (107-22, 117-95) = (85, 22). A 44-pixel button there sits at
		// (63, 0), in the top-right corner. When open, a 30-pixel button centred on (88, 16) sits
		// at (73, 1).
		Vector2 center = _open ? new Vector2(88f, 16f) : FrameSize - new Vector2(22f, FrameSize.Y - 22f);
		_toggle.Size = new Vector2(size, size);
		_toggle.Position = center - new Vector2(size / 2f, size / 2f);
		_toggle.Text = _open ? "×" : "";
		// The icon is cleared when open, so only the "×" text shows then.
		_toggle.Icon = _open ? null : GD.Load<Texture2D>(MapIconPath);
		_toggle.AddThemeFontSizeOverride("font_size", 22);
	}
}
