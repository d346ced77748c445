/*
 * Builds a kingdom picker over a fixed 1600×800 world map. _Ready hides the scene's old background
 * and centre box, then stacks the map image, a dimming rect and a glow layer plus a detailed "cut"
 * layer per territory, and builds the top bar, a detail panel and a notice panel. Mouse input on
 * the map goes through HitTest, which samples a region mask to turn a point into a territory
 * index. Select stores that index and shows the matching panel, while _Process eases each
 * territory's _level every frame and drives glow, tint, scale and dimming from it. Choosing writes
 * GameSession.Kingdom and loads the character scene.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Reiche-Karte: man klickt auf ein Territorium — nicht auf eine Karte.
/// Jedes Reich liegt als zwei Ebenen genau übereinander im Weltkarten-Layout:
/// beim Klick legt sich die leuchtende Ausarbeitung darüber und glimmt, das
/// Reich tritt nah an den Beschauer. Die Treffer folgen einer Gemarkungs-Maske
/// — schwarz bleibt das leere Meer, ohne Reich zieht es nicht.
/// </summary>
public partial class KingdomSelect : Control
{
    private const string MenuScenePath = "res://scenes/MainMenu.tscn";
    private const string CharacterSelectPath = "res://scenes/CharacterSelect.tscn";
    /// <summary>
    /// Base folder for every kingdom texture, including the region mask loaded in _Ready.
    /// </summary>
    private const string Dir = "res://assets/ui/kingdoms/";

    // Die Welt in Originalgröße — der Viewport zeigt ab 1600 px Breite die
    // ganze Karte.
    private const float MapW = 1600f;
    /// <summary>
    /// MapW and MapH are the map's unscaled size; HitTest also uses them to convert map points into
    /// mask pixels.
    /// </summary>
    private const float MapH = 800f;
    /// <summary>
    /// Vertical space that Layout reserves above the map for the title and hint.
    /// </summary>
    private const float TopBar = 76f;
    /// <summary>
    /// Index of the fourth territory; Select shows the notice panel for it instead of the detail
    /// panel, and OnChoose refuses it.
    /// </summary>
    private const int Neutral = 3;

    // Standarte und Ausarbeitung liegen auf derselben Kachel der Welt.
    private static readonly string[] Files =
        { "gold", "blue", "red", "neutral" };
    /// <summary>
    /// Position and size of each territory's layers in map coordinates, indexed like Files; the
    /// first box, for example, places the gold layers at 125,29 with a size of 645×498.
    /// </summary>
    private static readonly Rect2[] Boxes =
    {
        new Rect2(125, 29, 645, 498),
        new Rect2(851, 28, 620, 394),
        new Rect2(684, 365, 743, 404),
        new Rect2(543, 33, 497, 540),
    };
    /// <summary>
    /// Kingdom handed to GameData and GameSession per index; only indices 0 to 2 reach those calls.
    /// </summary>
    private static readonly KingdomId[] Ids =
        { KingdomId.Yellow, KingdomId.Blue, KingdomId.Red, KingdomId.Yellow };
    private static readonly Color[] GlowColors =
    {
        new Color("ffc828"), new Color("46a0ff"), new Color("ff4632"),
        new Color("c8c8d2"),
    };

    /// <summary>
    /// Detailed territory layers, indexed like Files; hidden while their level is zero.
    /// </summary>
    private readonly TextureRect[] _cut = new TextureRect[4];
    /// <summary>
    /// Glow layers under the cut layers, faded in by alpha.
    /// </summary>
    private readonly TextureRect[] _glow = new TextureRect[4];
    /// <summary>
    /// Eased highlight per territory, 0 to 1; written each frame by _Process and preset by the
    /// environment pick in _Ready.
    /// </summary>
    private readonly float[] _level = new float[4];
    private Control _map;
    private ColorRect _dim;
    private Image _regions;
    /// <summary>
    /// -1 means nothing is selected, 0 to 2 are choosable kingdoms, and Neutral shows the notice
    /// panel.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Territory under the mouse, or -1; cleared when the mouse leaves the map.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Seconds accumulated in _Process, feeding the pulse sine of the selected territory.
    /// </summary>
    private float _time;
    private Control _panel;
    private Label _panelName;
    private Label _panelDesc;
    private Control _soon;
    private Label _hint;

    // ------------------------------------------------------------------ aufbau

    public override void _Ready()
    {
        // Der alte Hintergrund weicht der Karte; alles andere der Szene bleibt
        // sichtbar, bis auf die mittige Auswahl.
        foreach (Node child in GetChildren())
        {
            // Only Control children are touched; every one except a node named Background stays
            // visible.
            if (child is Control c)
            {
                c.Visible = child.Name != "Background";
            }
        }
        GetNode<Control>("Center").Visible = false;
        // The root takes no mouse events itself, so clicks reach the map and buttons; keyboard
        // navigation arrives through _UnhandledInput.
        MouseFilter = MouseFilterEnum.Ignore;

        // Die Welt ist kleiner als der Viewport — die Karte sitzt auf einem
        // eigenen Grund.
        var tavern = new ColorRect
        {
            Color = new Color("38342f"),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        tavern.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(tavern);
        // Moved to index 0 so the backdrop draws behind every existing child.
        MoveChild(tavern, 0);

        // Standarten und Ausarbeitung liegen jede auf ihrer eigenen Kachel; das
        // Raster hat die Maße des Originals und wird als Ganzes skaliert. Die
        // Gemarkungen kommen immer aus dem Original.
        Shines.Clear();
        // The mask is pulled into a CPU image once so HitTest can read pixels directly.
        _regions = GD.Load<Texture2D>(Dir + "regions.png").GetImage();
        _map = new Control
        {
            CustomMinimumSize = new Vector2(MapW, MapH),
            Size = new Vector2(MapW, MapH),
            MouseFilter = MouseFilterEnum.Stop,
        };
        AddChild(_map);
        _map.GuiInput += OnMapInput;
        // Leaving the map clears the hover so no territory stays half lit.
        _map.MouseExited += () => _hover = -1;
        _map.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>(Dir + "map.jpg"),
            Size = new Vector2(MapW, MapH),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        // Starts fully transparent; _Process raises its alpha with the selected level. It is added
        // before the territory layers, so lit territories draw above the darkening.
        _dim = new ColorRect
        {
            Color = new Color(0.02f, 0.03f, 0.06f, 0f),
            Size = new Vector2(MapW, MapH),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _map.AddChild(_dim);
        // Glow is added before cut for each territory, so the cut layer draws on top of its glow.
        for (int i = 0; i < Files.Length; i++)
        {
            Rect2 box = Boxes[i];
            _glow[i] = MakeLayer(Dir + Files[i] + "_glow.png", box);
            _cut[i] = MakeLayer(Dir + Files[i] + "_cut.png", box);
            _glow[i].Modulate = new Color(1, 1, 1, 0);
            _cut[i].Visible = false;
            // Pivot at the box centre makes the scale set in _Process grow the territory around
            // its middle.
            _cut[i].PivotOffset = box.Size / 2;
        }

        BuildTopBar();
        BuildPanel();
        BuildSoon();
        // Layout reruns on every resize and once now for the initial size.
        Resized += Layout;
        Layout();

        // Bellen-Probe: die Treffer am Bild belegen.
        if (Environment.GetEnvironmentVariable("OBVERIO_KINGDOMHIT") == "1")
        {
            // Debug probe: when the environment variable is "1", HitTest results for fixed map
            // points are printed.
            Vector2[] probe =
            {
                new Vector2(235f, 160f),
                new Vector2(1350f, 100f),
                new Vector2(1300f, 480f),
                new Vector2(790f, 320f),
                new Vector2(300f, 700f),
                new Vector2(250f, 620f),
                new Vector2(640f, 380f),
            };
            foreach (Vector2 probePoint in probe)
            {
                GD.Print($"[KINGDOMHIT] {probePoint} -> {HitTest(probePoint)}");
            }
        }

        // Bellen-Aufnahme: OBVERIO_KINGDOM=gold|blue|red|neutral zeigt ein
        // Reich schon aufgeschlagen.
        string shot = Environment.GetEnvironmentVariable("OBVERIO_KINGDOM");
        if (!string.IsNullOrEmpty(shot))
        {
            // Accepted names map to indices; unknown text yields -1 and changes nothing.
            int pick = shot.ToLowerInvariant() switch
            {
                "gold" or "yellow" or "gelb" => 0,
                "blue" => 1,
                "red" => 2,
                "neutral" => Neutral,
                _ => -1,
            };
            if (pick >= 0)
            {
                Select(pick);
                // Levels are preset so the picked territory appears fully lit at once instead of
                // easing in.
                for (int i = 0; i < _level.Length; i++)
                {
                    _level[i] = i == pick ? 1 : 0;
                }
            }
        }
    }

    /// <summary>
    /// Eine Ebene des Emblems an ihrer Stelle auf der Karte.
    /// </summary>
    private TextureRect MakeLayer(string path, Rect2 box)
    {
        // Stretched into its box; mouse is ignored so hits fall through to the map.
        var layer = new TextureRect
        {
            Texture = GD.Load<Texture2D>(path),
            Position = box.Position,
            Size = box.Size,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Added to _map so the layer scales and moves with the map.
        _map.AddChild(layer);
        return layer;
    }

    private void BuildTopBar()
    {
        var title = new Label
        {
            Text = "KINGDOM_SELECT_TITLE",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        title.AddThemeFontSizeOverride("font_size", 34);
        title.AddThemeColorOverride("font_color", new Color("f2dfa8"));
        title.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        title.AddThemeConstantOverride("outline_size", 6);
        title.SetAnchorsPreset(LayoutPreset.TopWide);
        title.OffsetTop = 6;
        title.OffsetBottom = 48;
        AddChild(title);

        // Kept in a field because Select hides the hint while anything is selected.
        _hint = new Label
        {
            Text = "KINGDOM_SELECT_HINT",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _hint.AddThemeFontSizeOverride("font_size", 18);
        _hint.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.7f));
        _hint.SetAnchorsPreset(LayoutPreset.TopWide);
        _hint.OffsetTop = 46;
        _hint.OffsetBottom = 72;
        AddChild(_hint);

        // Rote Tafel links oben: zurück zum Menü.
        Art(this, "btn_red", new Rect2(14, 10, 174, 47), "COMMON_BACK", 16, GoBack);
    }

    /// <summary>Pergamenttafel aus dem Login: Papier mit Reiter, die Aufschrift auf
    /// die Mulde darunter gemalt.</summary>
    private static Texture2D Tex(string name)
    {
        // Loads a png by bare name from the kingdom folder.
        return GD.Load<Texture2D>(Dir + name + ".png");
    }

    /// <summary>
    /// Draws the sprite at art, lays a GlowButton over an inset hit area and returns that button.
    /// </summary>
    private static Button Art(Control parent, string sprite, Rect2 art,
        string text, int fontSize, Action pressed)
    {
        Texture2D tex = Tex(sprite);
        var back = new TextureRect
        {
            Texture = tex,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        back.Position = art.Position;
        back.Size = art.Size;
        parent.AddChild(back);
        // Hit area is inset 5 % on each side horizontally and 8 % vertically: a 174×47 sprite
        // gives 156.6×39.48 offset by 8.7,3.76.
        var hit = new Rect2(
            art.Position + art.Size * new Vector2(0.05f, 0.08f),
            art.Size * new Vector2(0.9f, 0.84f));
        // Die Trefferfläche ist mindestens 48 px hoch.
        if (hit.Size.Y < 48f)
        {
            // Short hit areas grow evenly up and down: 39.48 px high gives grow 4.26, so the area
            // moves up 4.26 px and becomes 48 px high.
            float grow = (48f - hit.Size.Y) / 2;
            hit = new Rect2(hit.Position - new Vector2(0, grow),
                new Vector2(hit.Size.X, 48f));
        }
        // Geglüht wird mit der Fassung der Kachel aus dem Login.
        var glowTex = GD.Load<Texture2D>(
            "res://assets/ui/login/" + "button_" + sprite[4..] + ".jpg");
        var button = GlowButton.Create(
            parent, hit, art, glowTex, text, fontSize, pressed);
        // Das Band steht direkt hinter der Tafel…
        if (parent.GetChild(parent.GetChildCount() - 2) is TextureRect band)
        {
            // Only when the next-to-last child of parent is a TextureRect is it registered in
            // Shines and hidden until _Process sees its alpha rise.
            Shines.Add(band);
            band.Visible = false;
        }
        return button;
    }

    /// <summary>Kopf im Reich-Rahmen: goldgerahmtes Dunkel, die Aufschrift mittig
    /// im Reif.</summary>
    private Control MakeFrame(float height, out Label title)
    {
        // Fixed FrameW width; stays hidden until Select shows it.
        var frame = new Control { Size = new Vector2(FrameW, height),
            CustomMinimumSize = new Vector2(FrameW, height) };
        frame.Visible = false;
        // Stop keeps clicks on the panel from reaching the map underneath.
        frame.MouseFilter = MouseFilterEnum.Stop;
        // The top 123 px and bottom 60 px of the texture stay unstretched while the middle
        // stretches to the height; zero side margins let the width scale as a whole.
        frame.AddChild(new NinePatchRect
        {
            Texture = GD.Load<Texture2D>(Dir + "frame.png"),
            Size = frame.Size,
            PatchMarginTop = 123, PatchMarginBottom = 60,
            PatchMarginLeft = 0, PatchMarginRight = 0,
            AxisStretchVertical = NinePatchRect.AxisStretchMode.Stretch,
            MouseFilter = MouseFilterEnum.Ignore,
        });
        // Title sits in a fixed slot near the top and is clipped to it.
        title = new Label
        {
            Position = new Vector2(137, 6),
            Size = new Vector2(206, 32),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        title.AddThemeFontSizeOverride("font_size", 22);
        title.AddThemeColorOverride("font_color", GlowButton.Gold);
        title.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        title.AddThemeConstantOverride("outline_size", 4);
        frame.AddChild(title);
        // × schließt die Tafel wieder.
        var close = new Button
        {
            Flat = true,
            Position = new Vector2(426, 0), Size = new Vector2(52, 48),
            FocusMode = FocusModeEnum.None,
        };
        // Empty styleboxes give the close button no visuals; it is only a click area over the top
        // right corner, from 426 to 478 of the 480 px width.
        var noBox = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
        {
            close.AddThemeStyleboxOverride(state, noBox);
        }
        // Select(-1) hides both panels and brings back the hint.
        close.Pressed += () => Select(-1);
        frame.AddChild(close);
        // Added to the root, not to _map, so panels keep their size when the map scales.
        AddChild(frame);
        return frame;
    }

    /// <summary>
    /// Word-wrapped label at a fixed rect inside parent, returned so callers can set its text.
    /// </summary>
    private Label BodyLabel(Control parent, Rect2 rect, int fontSize,
        HorizontalAlignment align)
    {
        var label = new Label
        {
            Position = rect.Position, Size = rect.Size,
            HorizontalAlignment = align,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", new Color("f2e2c0"));
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        label.AddThemeConstantOverride("outline_size", 3);
        parent.AddChild(label);
        return label;
    }

    private const float FrameW = 480;

    private void BuildPanel()
    {
        // Name and description are filled by Select from GameData.
        _panel = MakeFrame(272, out _panelName);
        _panelDesc = BodyLabel(_panel, new Rect2(52, 52, 384, 100), 20,
            HorizontalAlignment.Left);
        Art(_panel, "btn_orange",
            new Rect2(52, 160, 190, 47), "KINGDOM_CHOOSE", 16, OnChoose);
        Art(_panel, "btn_red",
            new Rect2(248, 160, 174, 47), "COMMON_BACK", 16, GoBack);
    }

    private void BuildSoon()
    {
        // The notice panel has fixed texts; its button only deselects.
        _soon = MakeFrame(222, out Label soonTitle);
        soonTitle.Text = "KINGDOM_BLACK_NAME";
        BodyLabel(_soon, new Rect2(52, 52, 384, 84), 21,
            HorizontalAlignment.Center).Text = "KINGDOM_BLACK_HINT";
        Art(_soon, "btn_grey",
            new Rect2(150, 148, 190, 47), "DIALOG_CLOSE", 16, () => Select(-1));
    }

    // ------------------------------------------------------------------ karte

    private void Layout()
    {
        Vector2 area = Size;
        // Fits the map into the window minus margins: at 1280×720 the factor is min(1268/1600,
        // 636/800) = 0.7925, giving position 6,77.
        float factor = Mathf.Min((area.X - 12) / MapW,
            (area.Y - TopBar - 8) / MapH);
        // The floor keeps the map from collapsing to nothing or flipping to a negative scale on a
        // tiny window.
        factor = Mathf.Max(factor, 0.05f);
        _map.Scale = new Vector2(factor, factor);
        _map.Position = new Vector2(
            (area.X - MapW * factor) / 2,
            TopBar + (area.Y - TopBar - 8 - MapH * factor) / 2);
        // Die Tafeln sitzen links unten auf der Karte.
        CallDeferred(MethodName.PlaceFloating);
    }

    private void PlaceFloating()
    {
        // Map bounds in root coordinates after scaling.
        Rect2 map = new Rect2(_map.Position, _map.Size * _map.Scale);
        float x = map.Position.X + 10;
        foreach (Control panel in new[] { _panel, _soon })
        {
            // Both panels share one spot 10 px in from the map's left edge and 10 px above its
            // bottom, clamped to stay 6 px above the window bottom; Select never shows both at
            // once.
            panel.Position = new Vector2(x, Mathf.Min(map.End.Y - panel.Size.Y - 10,
                Size.Y - panel.Size.Y - 6));
        }
    }

    // ------------------------------------------------------------------ glut

    private static readonly List<TextureRect> Shines = new List<TextureRect>();

    public override void _Process(double delta)
    {
        _time += (float)delta;

        // Das Band wird erst sichtbar, wenn sein Schein aufleuchtet.
        foreach (TextureRect band in Shines)
        {
            if (GodotObject.IsInstanceValid(band))
            {
                // IsInstanceValid skips bands whose nodes are gone, since the static list outlives
                // them.
                band.Visible = band.Modulate.A > 0.01f;
            }
        }

        // Das gewählte Reich glüht auf, das überfahrene schwach; der Rest der
        // Karte wird abgedunkelt.
        float blend = Mathf.Min(1, (float)delta * 9);
        float selectedLevel = 0;
        for (int i = 0; i < _level.Length; i++)
        {
            // Target is 1 for the selected territory, 0.4 for the hovered one and 0 otherwise;
            // selection wins when both apply.
            float wanted = i == _selected ? 1 : (i == _hover ? 0.4f : 0f);
            // Blend is delta times 9, capped at 1: at 60 fps it is 0.15, so a level rises 0, 0.15,
            // 0.28 and so on toward its target.
            _level[i] = Mathf.Lerp(_level[i], wanted, blend);
            // Levels under 0.01 snap to zero so the cut layer hides instead of lingering.
            float level = _level[i] < 0.01f ? 0 : _level[i];
            // Nur das gewählte Reich pulst.
            float ripple = i == _selected
                ? 0.88f + 0.12f * Mathf.Sin(_time * 3) : 1f;
            // For the selected territory the ripple swings between 0.76 and 1.0 with a period of
            // about 2.1 s; alpha is capped at 1.
            _glow[i].Modulate = new Color(1, 1, 1, Mathf.Min(1, level * ripple));
            _cut[i].Visible = level > 0;
            // At full level the cut layer is tinted up to 1.22, 1.18, 1.1 and scaled to 1.018.
            _cut[i].Modulate = new Color(
                1 + 0.22f * level, 1 + 0.18f * level,
                1 + 0.1f * level, 1);
            float scale = 1 + 0.018f * level;
            _cut[i].Scale = new Vector2(scale, scale);
            if (i == _selected)
            {
                selectedLevel = level;
            }
        }
        // Only the selected level dims the map, up to alpha 0.4; hovering alone never dims.
        _dim.Color = new Color(0.02f, 0.03f, 0.06f, 0.4f * selectedLevel);
    }

    private int HitTest(Vector2 local)
    {
        // Map coordinates scale to mask pixels, so the mask may have any resolution: on an 800×400
        // mask, point 400,200 reads pixel 200,100.
        int mx = (int)(local.X / MapW * _regions.GetWidth());
        int my = (int)(local.Y / MapH * _regions.GetHeight());
        // Points outside the mask count as no territory.
        if (mx < 0 || my < 0 || mx >= _regions.GetWidth()
            || my >= _regions.GetHeight())
        {
            return -1;
        }
        Color pixel = _regions.GetPixel(mx, my);
        // The red channel is rounded to steps of 50/255: red 100 gives 2 and index 1, black gives
        // 0 and -1, so only values near 50, 100, 150 and 200 hit a territory.
        return Mathf.RoundToInt(pixel.R * 255 / 50) switch
        {
            1 => 0, 2 => 1, 3 => 2, 4 => 3, _ => -1,
        };
    }

    private void OnMapInput(InputEvent e)
    {
        if (e is InputEventMouseMotion motion)
        {
            // Every motion resets the hover, to -1 over empty sea.
            _hover = HitTest(motion.Position);
        }
        else if (e is InputEventMouseButton click
            && click.Pressed && click.ButtonIndex == MouseButton.Left)
        {
            // A left press on the sea gives -1 and therefore deselects.
            Select(HitTest(click.Position));
        }
    }

    private void Select(int index)
    {
        _selected = index;
        // -1 hides both panels; 0 to 2 show the detail panel, Neutral the notice.
        _panel.Visible = index is >= 0 and <= 2;
        _soon.Visible = index == Neutral;
        _hint.Visible = index < 0;
        if (_panel.Visible)
        {
            // Name and description keys come from GameData via Ids.
            KingdomInfo info = GameData.GetKingdom(Ids[index]);
            _panelName.Text = info.NameKey;
            _panelDesc.Text = info.DescriptionKey;
        }
    }

    // ------------------------------------------------------------------ aktionen

    private void OnChoose()
    {
        // Ignores the call when nothing or Neutral is selected.
        if (_selected < 0 || _selected > 2)
        {
            return;
        }
        // The kingdom is stored before the scene change, for the character scene to read.
        GameSession.Kingdom = Ids[_selected];
        GetTree().ChangeSceneToFile(CharacterSelectPath);
    }

    private void GoBack()
    {
        GetTree().ChangeSceneToFile(MenuScenePath);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        if (e.IsActionPressed("ui_right") || e.IsActionPressed("ui_down"))
        {
            // Right or down cycles 0, 1, 2, 0; from no selection or Neutral it starts at 0, so
            // keys never reach Neutral.
            Select(_selected >= 2 || _selected < 0 ? 0 : _selected + 1);
        }
        else if (e.IsActionPressed("ui_left") || e.IsActionPressed("ui_up"))
        {
            // Left or up cycles 2, 1, 0, 2; from no selection or Neutral it starts at 2.
            Select(_selected <= 0 || _selected > 2 ? 2 : _selected - 1);
        }
        else if (e.IsActionPressed("ui_accept"))
        {
            // Confirm relies on OnChoose's guard for invalid selections.
            OnChoose();
        }
        else if (e.IsActionPressed("ui_cancel"))
        {
            // The first cancel deselects, and a second one returns to the menu.
            if (_selected >= 0)
            {
                Select(-1);
            }
            else
            {
                GoBack();
            }
        }
        else
        {
            // Unrelated events return early so they are not marked handled.
            return;
        }
        GetViewport().SetInputAsHandled();
    }
}
