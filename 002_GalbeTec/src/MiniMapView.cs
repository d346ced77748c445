using Godot;
using GalbeTec;

/// <summary>
/// Top-down minimap: a baked picture of the ground cropped around the player,
/// with portals, NPCs, explore markers, the map ping and the player's arrow.
/// Zoom steps through ZoomSpans; FullMap shows the whole frame.
/// </summary>
public partial class MiniMapView : Control
{
	public const float ViewSize = 170f;

	private Texture2D _map;
	private float _elapsed;

	private static float WorldSize => MapShape.WorldSize;
	private const int TextureSize = 512;
	private static readonly float[] ZoomSpans = { 60f, 90f, 120f, 180f, 260f };
	private static readonly Color WaterColor = new Color("2f6fa8");
	private static readonly Color DirtColor = new Color("9a7a4e");
	private static readonly Color RockColor = new Color("7d766b");
	private const string SettingsPath = "user://settings.cfg";
	private const string ConfigSection = "minimap";
	private const int DefaultZoom = 2;
	private const float RedrawInterval = 0.1f;
	private static readonly Color OutsideColor = new Color(0.05f, 0.06f, 0.09f);
	private const float OutsideFade = 2.5f;

	public float ViewPixels { get; set; } = ViewSize;

	public bool FullMap { get; set; }

	private const float PortalHitRadius = 12;

	public override void _Ready()
	{
		CustomMinimumSize = new Vector2(ViewPixels, ViewPixels);
		ClipContents = true;
		MouseFilter = MouseFilterEnum.Stop;
		MapPing.Changed += QueueRedraw;
		var config = new ConfigFile();
		// The world map view keeps DefaultZoom; only the local frame reads the saved zoom, clamped
		// in case the file holds an out-of-range step.
		if (!FullMap && config.Load(SettingsPath) == Error.Ok)
			_zoom = Mathf.Clamp((int)config.GetValue(ConfigSection, "zoom", DefaultZoom), 0, ZoomSpans.Length - 1);
	}

	public override void _ExitTree()
	{
		// The static event would otherwise keep calling into a freed control.
		MapPing.Changed -= QueueRedraw;
	}

	public void ZoomIn() => SetZoom(_zoom - 1);
	public void ZoomOut() => SetZoom(_zoom + 1);

	private void SetZoom(int zoom)
	{
		_zoom = Mathf.Clamp(zoom, 0, ZoomSpans.Length - 1);
		var config = new ConfigFile();
		// The existing file is loaded first so saving the zoom keeps the other settings in it.
		config.Load(SettingsPath);
		config.SetValue(ConfigSection, "zoom", _zoom);
		config.Save(SettingsPath);
		QueueRedraw();
	}

	/// <summary>Handed over by Player once the terrain's built.</summary>
	public void SetMap(Texture2D map)
	{
		_map = map;
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		// The map redraws every few ticks, not every frame it's on screen.
		_elapsed += (float)delta;
		// Redraw is only queued while visible, and the timer resets so redraws come at most once
		// per RedrawInterval.
		if (_elapsed >= RedrawInterval && IsVisibleInTree())
		{
			_elapsed = 0f;
			QueueRedraw();
		}
	}

	private int _zoom = DefaultZoom;

	public override void _Draw()
	{
		DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.06f, 0.09f), true);
		var player = Player.Current;
		if (_map == null || player == null)
			return;
		// Local frames follow the player; the world map view stays at the centre.
		Vector2 playerMap = WorldToMap(player.GlobalPosition);
		ViewParams(playerMap, out var origin, out float span);

		// The baked picture is of the whole frame, so drawing it sub-rect is
		// the crop - nothing recomputed.
		DrawTextureRectRegion(_map, new Rect2(Vector2.Zero, Size), new Rect2(origin, new Vector2(span, span)));

		foreach (var portal in MapShape.Portals)
		{
			// Portal positions are on the X/Z plane, stored as Vector2 (X, Y = world Z).
			var onMap = ToView(WorldToMap(new Vector3(portal.Position.X, 0, portal.Position.Y)), origin, span);
			var bounds = new Rect2(Vector2.Zero, Size);
			if (bounds.HasPoint(onMap))
			{
				DrawCircle(onMap, 6, new Color(0.62f, 0.4f, 0.95f, 0.5f));
				DrawArc(onMap, 6, 0, Mathf.Tau, 20, new Color(0.85f, 0.7f, 1f), 2);
			}
		}
		var view = new Rect2(Vector2.Zero, Size);
		foreach (Node node in GetTree().GetNodesInGroup("npcs"))
			if (node is Npc npcMark && view.HasPoint(ToView(WorldToMap(npcMark.GlobalPosition), origin, span)))
			{
				// Diamond marker.
				const float npcSymbol = 5;
				Vector2 tip = ToView(WorldToMap(npcMark.GlobalPosition), origin, span);
				DrawColoredPolygon(new[]
				{
					tip + new Vector2(0, -npcSymbol), tip + new Vector2(npcSymbol, 0),
					tip + new Vector2(0, npcSymbol), tip + new Vector2(-npcSymbol, 0),
				}, new Color("ffd24a"));
			}
		foreach (Node node in GetTree().GetNodesInGroup("explore_markers"))
			if (node is ExploreMarker mark && mark.Visible && view.HasPoint(ToView(WorldToMap(mark.GlobalPosition), origin, span)))
				DrawArc(ToView(WorldToMap(mark.GlobalPosition), origin, span), 6, 0, Mathf.Tau, 20, new Color("ffd24a"), OutsideFade);
		DrawPing(origin, span);
		DrawArrow(ToView(playerMap, origin, span), player.Rotation.Y);
		DrawHover(origin, span);
	}

	/// <summary>In a local frame the view follows the player and is clipped to the
	/// frame; the full map view shows the whole picture.</summary>
	private void ViewParams(Vector2 center, out Vector2 origin, out float span)
	{
		// Map pixels across the visible square. Example: span 120 m over a 1024 m frame is 120 *
		// 512 / 1024 = 60 texture pixels; it is capped at TextureSize so the widest zoom never
		// asks for more than the picture holds.
		span = FullMap ? TextureSize : Mathf.Min(TextureSize, ZoomSpans[_zoom] * (TextureSize / FrameSize));
		// The origin is clamped to [0, TextureSize - span], so near the picture's edge the player
		// slides off-centre instead of the crop running past the texture.
		origin = FullMap
			? Vector2.Zero
			: new Vector2(Mathf.Clamp(center.X - span / 2, 0, TextureSize - span), Mathf.Clamp(center.Y - span / 2, 0, TextureSize - span));
	}

	public override string _GetTooltip(Vector2 atPosition)
	{
		var player = Player.Current;
		if (_map == null || player == null) return "";
		Vector2 center = WorldToMap(player.GlobalPosition);
		ViewParams(center, out var origin, out float span);
		// The tooltip only answers within 14 view pixels of the player's arrow.
		if (atPosition.DistanceTo(ToView(center, origin, span)) > 14)
			return "";
		Vector3 at = player.GlobalPosition;
		// Assumes MapCoords.Format returns two parts joined by " / ".
		var components = MapCoords.Format(at.X, at.Z).Split(" / ");
		return string.Format(TKeys.Tr("MINIMAP_POSITION"), MapNames.Current, components[0], components[1]);
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseMotion motion)
		{
			UpdateHover(motion);
			return;
		}
		if (@event is not InputEventMouseButton { Pressed: true } click || Player.Current == null || _map == null)
			return;
		// In the local frame clicks outside the inscribed circle are ignored; the full map takes
		// the whole rectangle.
		if (!FullMap && click.Position.DistanceTo(Size / 2) > Size.X / 2)
			return; // Only the round view; the panel around it is free.
		ViewParams(WorldToMap(Player.Current.GlobalPosition), out var origin, out float span);
		if (click.ButtonIndex == MouseButton.Right)
			MapPing.Clear();
		else if (click.ButtonIndex == MouseButton.Left)
		{
			// Clicking the existing ping removes it; clicking anywhere else moves it.
			if (MapPing.Visible && click.Position.DistanceTo(ToView(WorldToMap(new Vector3(MapPing.X, 0, MapPing.Z)), origin, span)) < 10)
				MapPing.Clear();
			else
			{
				// View pixel to map pixel, then to world metres; the inverse of WorldToMap
				// followed by ToView.
				Vector2 mapPixel = origin + click.Position / Size * span;
				Vector2 world = FrameMin + mapPixel * (FrameSize / TextureSize);
				MapPing.Set(world.X, world.Y);
			}
		}
		AcceptEvent();
		QueueRedraw();
	}

	private void DrawPing(Vector2 origin, float span)
	{
		if (!MapPing.Visible)
			return;
		// Your own pings are red; anyone else's are blue.
		var colour = MapPing.Owner == null ? new Color("ff4a3d") : new Color("4ad0ff");
		var onMap = ToView(WorldToMap(new Vector3(MapPing.X, 0, MapPing.Z)), origin, span);
		Vector2 centre = Size / 2;
		var bounds = new Rect2(Vector2.Zero, Size);
		// In the local view the pin must lie 4 pixels inside the circle, else it is shown as a rim
		// arrow.
		if (bounds.HasPoint(onMap) && (FullMap || onMap.DistanceTo(centre) < centre.X - 4))
		{
			// On the picture: a pin dropped on the map.
			float pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 250f);
			DrawArc(onMap, 8 + 5 * pulse, 0, Mathf.Tau, 24, new Color(colour, 1 - 0.6f * pulse), 2);
			DrawCircle(onMap, 5, colour);
			DrawArc(onMap, 5, 0, Mathf.Tau, 16, Colors.White, 1.5f);
		}
		else
		{
			// Off the visible area (or beyond the circle in close view): an
			// arrow at the rim pointing the way.
			Vector2 toPing = (onMap - centre).Normalized();
			Vector2 edge = centre + toPing * (centre.X - 8);
			Vector2 along = new Vector2(-toPing.Y, toPing.X);
			DrawColoredPolygon(new[] { edge + toPing * 6, edge - toPing * 5 + along * 6, edge - toPing * 5 - along * 6 }, colour);
		}
	}

	// ---- Drawing ----

	private void DrawArrow(Vector2 position, float yaw)
	{
		// Yaw 0 points up the map (-Z); positive yaw turns it counter-clockwise on screen.
		Vector2 facing = new Vector2(-Mathf.Sin(yaw), -Mathf.Cos(yaw));
		Vector2 along = new Vector2(-facing.Y, facing.X);
		Vector2[] arrow = { position + facing * 9, position - facing * 5 + along * 5.5f, position - facing * 5 - along * 5.5f };
		DrawColoredPolygon(arrow, new Color("ffe066"));
		DrawPolyline(new[] { arrow[0], arrow[1], arrow[2], arrow[0] }, Colors.Black, 1.5f);
	}

	private static Vector2 WorldToMap(Vector3 world)
	{
		Vector2 rel = new Vector2(world.X, world.Z) - FrameMin;
		return rel * (TextureSize / FrameSize);
	}

	/// <summary>Map pixel -> view pixel.</summary>
	private Vector2 ToView(Vector2 mapPoint, Vector2 origin, float span) =>
		(mapPoint - origin) / span * Size;

	// ---- Baked picture ----

	/// <summary>The whole thing drawn once: land from the terrain's own
	/// height, slope and a seeded stone noise, then water over the low
	/// ground, sand at the waterline, dirt road and the fenced square.</summary>
	public static ImageTexture BuildTexture(Terrain3D terrain, KingdomInfo kingdom, int seed)
	{
		Vector2 min = FrameMin;
		DungeonArea area = Dungeon;
		float step = FrameSize / TextureSize;  // World metres per pixel
		// Heights are sampled one pixel beyond every side (TextureSize + 2 each way) so the
		// central differences below have neighbours even on border pixels; index 1 is pixel 0.
		var heights = new float[TextureSize + 2, TextureSize + 2];
		for (int row = 0; row < TextureSize + 2; row++)
			for (int column = 0; column < TextureSize + 2; column++)
			{
				// Column and row are shifted by -1 so array index 1 lines up with pixel 0 in world
				// space.
				var world = new Vector3(min.X + (column - 1) * step, 0, min.Y + (row - 1) * step);
				heights[column, row] = TerrainBuilder.HeightAt(terrain, world);
			}

		// Each noise is offset from the session seed, so the same seed always bakes the same
		// picture and the four layers stay uncorrelated.
		var soft = new FastNoiseLite { Seed = seed + 300, Frequency = 0.045f, FractalType = FastNoiseLite.FractalTypeEnum.Fbm };
		var patches = new FastNoiseLite { Seed = seed + 301, Frequency = 0.09f, FractalType = FastNoiseLite.FractalTypeEnum.Fbm };
		var rockNoise = new FastNoiseLite { Seed = seed + 302, Frequency = 0.55f };
		var grain = new FastNoiseLite { Seed = seed + 303, Frequency = 0.16f };
		bool town = MapShape.HasTown;
		Color tint = kingdom.Color;
		var image = Image.CreateEmpty(TextureSize, TextureSize, false, Image.Format.Rgb8);
		for (int py = 0; py < TextureSize; py++)
			for (int px = 0; px < TextureSize; px++)
			{
				float height = heights[px + 1, py + 1];
				float gx = heights[px + 2, py + 1] - heights[px, py + 1];
				float gz = heights[px + 1, py + 2] - heights[px + 1, py];
				// gx and gz each span two samples, hence the half before dividing by metres per
				// pixel.
				float slope = Mathf.Sqrt(gx * gx + gz * gz) * 0.5f / step;     // Rise per metre -> slope

				float shade = Mathf.Clamp(1f + (gx + gz) * 0.055f, 0.55f, 1.4f);   // Slopes facing the light read brighter
				float x = min.X + (px + 0.5f) * step;
				float z = min.Y + (py + 0.5f) * step;
				float rock = rockNoise.GetNoise2D(x, z);
				// The noise objects are passed as soft, patches, then grain into LandColor's soft,
				// patches, rockNoise parameters, and the rock sample lands in its grain parameter;
				// changing the order changes which pattern drives what.
				Color color = LandColor(height, slope, shade, x, z, soft, patches, grain, rock, tint);

				// Below height 0.8 is water, darkening over the next 2.6 m: height -1.8 or lower
				// is fully deep. Map level 15 never gets water or sand.
				if (height < 0.8f && GameSession.MapLevel != 15)
				{
					float deep = Mathf.Clamp((0.8f - height) / 2.6f, 0, 1);
					color = new Color(0.33f, 0.62f, 0.78f).Lerp(new Color(0.08f, 0.27f, 0.52f), deep) * (1 + rock * 0.05f);
				}
				else if (height < 0.8f + 1.1f && GameSession.MapLevel != 15)
				{
					// Sand fades from 0.8 up to 1.9: at 1.35 the mix is half sand, half land.
					float sand = (height - 0.8f) / 1.1f;
					color = new Color(0.8f, 0.74f, 0.52f).Lerp(color, sand) * shade;
				}

				float toRoad = MapShape.DistanceToPath(x, z);
				// Path gravel is only laid on dry ground from 1.1 up, and fades from 0.7 to 2.2 m
				// off the path.
				if (height >= 1.1f && toRoad < 2.2f)
				{
					float pebbles = Mathf.Clamp(0.62f + rock * 0.9f, 0, 1); // Stoney in stretches, not for miles
					float show = (1 - Mathf.SmoothStep(0.7f, 2.2f, toRoad)) * 0.68f * pebbles;
					color = color.Lerp(new Color(0.74f, 0.64f, 0.46f) * shade, show);
				}

				// The town is painted after the path so its wall gap and paving cover the road
				// inside the square.
				if (town)
					color = TownColor(x, z, color, shade);

				// Portals are permanent landmarks.
				foreach (var portal in MapShape.Portals)
				{
					float toPortal = new Vector2(x, z).DistanceTo(portal.Position);
					if (toPortal < 7.5f)
						color = Mathf.Abs(toPortal - 5.5f) < 1.2f ? new Color(0.9f, 0.8f, 1f) : new Color(0.42f, 0.36f, 0.62f).Lerp(new Color(0.7f, 0.5f, 1f), 1f - toPortal / 7.5f);
				}

				// Local frames fade to the backdrop beyond their ground.
				color = ShadeOutsideDungeon(area, x, z, color);

				// Darkens toward the picture's border so the edge is never a hard line.
				int edge = Mathf.Min(Mathf.Min(px, py), Mathf.Min(TextureSize - 1 - px, TextureSize - 1 - py));
				// Pixels within 22 of the border darken down to 55% at the very edge.
				color *= Mathf.Lerp(0.55f, 1f, Mathf.SmoothStep(0, 22, edge));

				// Multiplying colours scales alpha as well, so it is reset before writing the
				// opaque Rgb8 image.
				color.A = 1f;
				image.SetPixel(px, py, color);
			}
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>The ground colour by map, height and slope.</summary>
	private static Color LandColor(float height, float slope, float shade, float x, float z,
		FastNoiseLite soft, FastNoiseLite patches, FastNoiseLite rockNoise, float grain, Color tint)
	{
		if (DesertSite.Is(GameSession.MapLevel))
			return DesertGround.MapColor(x, z, height, slope) * shade * (0.95f + grain * 0.1f);
		if (GuildArenaSite.Is(GameSession.MapLevel))
			return GuildArenaGround.MapColor(x, z, height, slope) * shade * (0.95f + grain * 0.1f);
		if (SummitAbyssSite.Is(GameSession.MapLevel))
			return SummitAbyssGround.MapColor(x, z, height, slope) * shade * (0.95f + grain * 0.1f);
		if (GuildLandSite.Is(GameSession.MapLevel))
			return GuildLandGround.MapColor(x, z, height, slope) * shade * (0.95f + grain * 0.1f);
		if (AdventureMaps.Is(GameSession.MapLevel))
			return AdventureGround.MapColor(x, z, height, slope) * shade * (0.95f + grain * 0.1f);
		if (TowerSite.IsTower(GameSession.MapLevel))
			return TowerFloorColor(x, z, soft) * shade * (0.95f + grain * 0.1f);
		var grass = new Color(0.27f, 0.45f, 0.18f).Lerp(new Color(0.42f, 0.57f, 0.22f), soft.GetNoise2D(x, z) * 0.5f + 0.5f);
		grass = grass.Lerp(tint, 0.06f);
		float patch = patches.GetNoise2D(x + 70f, z - 30f);
		if (patch > 0.2f && slope < 0.7f)
		{
			float mix = Mathf.SmoothStep(0.2f, 0.45f, patch);
			var dirt = new Color(0.1f, 0.24f, 0.1f) * (0.85f + grain * 0.35f);
			grass = grass.Lerp(dirt, mix * 0.8f);
		}
		float rock = Mathf.Max(Mathf.SmoothStep(0.55f, 1.15f, slope), Mathf.SmoothStep(9f, 20f, height) * 0.8f); // slope by any feature's sides, high ground outright
		var rockColor = new Color(0.34f, 0.28f, 0.2f).Lerp(new Color(0.54f, 0.47f, 0.36f), rockNoise.GetNoise2D(x, z) * 0.5f + 0.5f);
		rockColor = rockColor.Lerp(new Color(0.66f, 0.61f, 0.52f), Mathf.SmoothStep(20f, 40f, height) * 0.6f);                // high: light stone
		return grass.Lerp(rockColor, rock) * shade * (0.95f + grain * 0.1f);
	}

	/// <summary>The town over the baked ground - corner towers, the wall with a gap
	/// where the road crosses, the paved centre and gravel between.</summary>
	private static Color TownColor(float x, float z, Color color, float shade)
	{
		// Chebyshev distance: the town is a square centred on the world origin, half-width 48 m.
		float radial = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
		if (radial > 48f)
			return color;  // Outside the fenced square: the plain ground
		// Each corner tower is an 8 m square centred 46 m out on both axes; it is tested before
		// the wall so the towers cover it.
		bool cornerTower = Mathf.Abs(Mathf.Abs(x) - 46) < 4 && Mathf.Abs(Mathf.Abs(z) - 46) < 4;
		if (cornerTower)
			return new Color(0.5f, 0.5f, 0.55f);
		if (radial > 44.4f)
		{
			// The wall band is 44.4 to 48 m out; within 6 m of the path it is drawn as road to
			// show the gate gap.
			bool crossing = MapShape.DistanceToPath(x, z) < 6;
			return crossing ? new Color(0.78f, 0.66f, 0.46f) : new Color(0.42f, 0.42f, 0.46f);
		}
		if (radial < 25)
		{
			// Three-metre paving squares alternate full and 94% brightness.
			float flag = (Mathf.Floor(x / 3) + Mathf.Floor(z / 3)) % 2 == 0 ? 1f : 0.94f;
			return new Color(0.82f, 0.56f, 0.42f) * flag;   // Paving squares
		}
		return new Color(0.66f, 0.6f, 0.5f) * shade;   // Gravel between, like the real ground
	}

	private static DungeonArea Dungeon => DungeonAreas.For(GameSession.MapLevel);

	/// <summary>Metres across the frame being drawn right now: the dungeon's
	/// square, else the whole world.</summary>
	private static float FrameSize =>
		Dungeon is DungeonArea d ? d.HalfSize * 2 : WorldSize;

	/// <summary>Smallest world x/z of the frame being drawn right now.</summary>
	private static Vector2 FrameMin =>
		Dungeon is DungeonArea d ? new Vector2(d.CenterX - d.HalfSize, d.CenterZ - d.HalfSize) : new Vector2(-WorldSize / 2, -WorldSize / 2);

	/// <summary>Checkered tower flooring, with a band painted along the wall.</summary>
	private static Color TowerFloorColor(float x, float z, FastNoiseLite soft)
	{
		bool light = GameSession.MapLevel == 5;
		var tile = light ? new Color(0.62f, 0.66f, 0.72f) : new Color(0.36f, 0.31f, 0.3f);   // Granite / hematite
		var gap = light ? new Color(0.42f, 0.45f, 0.52f) : new Color(0.24f, 0.17f, 0.16f);     // Grout / soot
		float checker = (Mathf.Floor(x / 6f) + Mathf.Floor(z / 6f)) % 2 == 0 ? 1f : 0.93f;
		var color = tile * (checker * (0.92f + soft.GetNoise2D(x, z) * 0.12f));
		// Within one metre of the 48 m circle, and everywhere beyond it, the flooring turns to the
		// band colour.
		return new Vector2(x, z).Length() - 48f > -1f ? gap : color;
	}

	/// <summary>Ground past the dungeon's edge fades into the backdrop colour.</summary>
	private static Color ShadeOutsideDungeon(DungeonArea area, float x, float z, Color color)
	{
		if (area == null)
			return color;
		// Overshoot is how far past the dungeon's circle or square the point lies; it reaches the
		// full backdrop after OutsideFade (2.5) metres.
		float overshoot = area.Round
			? new Vector2(x - area.CenterX, z - area.CenterZ).Length() - area.Radius
			: Mathf.Max(Mathf.Abs(x - area.CenterX), Mathf.Abs(z - area.CenterZ)) - area.HalfSize;
		return overshoot <= 0f ? color : color.Lerp(OutsideColor, Mathf.Clamp(overshoot / OutsideFade, 0f, 1f));
	}

	private Vector2? _hover;

	private void UpdateHover(InputEventMouseMotion motion)
	{
		if (TouchUi.Active)
			return;
		_hover = motion.Position;
		QueueRedraw();
	}
	private void ClearHover()
	{
		if (_hover != null)
		{
			_hover = null;
			QueueRedraw();
		}
	}

	public override void _Notification(int what)
	{
		if (what == NotificationMouseExit)
			ClearHover();
	}

	/// <summary>Coordinates where the mouse rests; a portal adds its name on top.</summary>
	private void DrawHover(Vector2 origin, float span)
	{
		if (_hover is not Vector2 view || TouchUi.Active || !new Rect2(Vector2.Zero, Size).HasPoint(view))
			return;
		if (!FullMap && view.DistanceTo(Size / 2) > Size.X / 2)
			return;
		// Same view-to-world conversion as a click, so the coordinates shown match where a ping
		// would drop.
		Vector2 world = FrameMin + (origin + view / Size * span) * (FrameSize / TextureSize);
		var lines = new System.Collections.Generic.List<string> { string.Format(TKeys.Tr("MAP_HOVER_COORDS"), Mathf.RoundToInt(world.X), Mathf.RoundToInt(world.Y)) };
		PortalInfo portal = null;
		// Starts at the hit radius so only portals within 12 pixels count, the nearest winning.
		float nearest = PortalHitRadius;
		foreach (var candidate in MapShape.Portals)
		{
			Vector2 spot = ToView(WorldToMap(new Vector3(candidate.Position.X, 0, candidate.Position.Y)), origin, span);
			float distance = spot.DistanceTo(view);
			if (distance <= nearest)
			{
				nearest = distance;
				portal = candidate;
			}
		}
		if (portal != null)
			lines.Insert(0, MapNames.PortalName(portal.TargetLevel, GameSession.Kingdom));
		var font = ThemeDB.FallbackFont;
		float width = 0;
		foreach (string line in lines)
			width = Mathf.Max(width, font.GetStringSize(line, HorizontalAlignment.Left, -1, 11).X);
		float lineHeight = font.GetHeight(11);
		var box = new Vector2(width + 10, lines.Count * lineHeight + 6);
		var corner = view + new Vector2(PortalHitRadius, 14);
		corner.X = Mathf.Clamp(corner.X, 0, Mathf.Max(0, Size.X - box.X));
		// Flips the box above the cursor when it would run off the bottom, then keeps it on screen
		// at the top.
		if (corner.Y + box.Y > Size.Y)
			corner.Y = view.Y - box.Y - 8;
		corner.Y = Mathf.Max(0, corner.Y);
		DrawRect(new Rect2(corner, box), new Color(0.05f, 0.06f, 0.09f, 0.82f));
		for (int index = 0; index < lines.Count; index++)
			DrawString(font, corner + new Vector2(5, 3 + font.GetAscent(11) + index * lineHeight), lines[index],
				HorizontalAlignment.Left, -1, 11, index == 0 && portal != null ? new Color(0.85f, 0.7f, 1f) : new Color(0.92f, 0.92f, 0.92f));
	}
}
