/*
 * Builds one playable map when the scene enters the tree. _Ready reads the kingdom and GameSession
 * level and derives a seed. It then creates the sky, terrain, water and scatter, the layout-driven
 * safe zone and buildings, monsters, the player, region set pieces, walk prediction, ore and comet
 * layers and finally the HUD, stepping LoadingOverlay forward as it goes. Many steps are switched
 * by DebugEnv variables for testing. Built turns true only at the end of _Ready, and SaveNow is
 * shared by the autosave timer, the window-close notification and both exit paths.
 */
using System;
using Godot;

/// <summary>
/// 세계 씬 루트. 지형·객체·플레이어·HUD를 이 한 장면에서 짓는다.
/// </summary>
public partial class WorldMap : Node3D
{
    private const string MenuScenePath = "res://scenes/MainMenu.tscn";
    private const string PlayerScenePath = "res://scenes/Player.tscn";
    private const string HudScenePath = "res://scenes/Hud.tscn";
    private const string SkyScriptPath = "res://addons/sky_3d/src/Sky3D.gd";

    /// <summary>
    /// Added above the sampled terrain height in each of the three spawn placements below.
    /// </summary>
    private const float SpawnHeightOffset = 1.5f;
    private const float StartTimeOfDay = 10f;
    private const float AutosaveSeconds = 20f;

    /// <summary>오토세이브 누적 시간. 초과하면 SaveNow 가 0 으로 되돌리고 다시 센다.</summary>
    private float _saveTimer;

    [Export] public KingdomId Kingdom { get; set; }

    /// <summary>지금 트리에 들어와 있는 월드맵.</summary>
    public static WorldMap Current { get; private set; }

    public GalbeTec.Terrain3D Terrain { get; private set; }
    public MapLayoutData Layout { get; private set; }
    public MapObjectsBuilder Objects { get; set; }
    public int Seed { get; private set; }

    /// <summary>
    /// 이 월드맵이 지형·플레이어·HUD 까지 다 지었는가.
    /// </summary>
    public bool Built { get; private set; }

    public override void _EnterTree() => Current = this;

    public override void _ExitTree()
    {
        // WalkPrediction data loaded in _Ready is dropped whenever this map leaves the tree.
        WalkPrediction.Clear();
        // Clears Current only while it still points at this instance, so a different map that has
        // already registered itself is left in place.
        if (ReferenceEquals(Current, this))
            Current = null;
    }

    public override void _Ready()
    {
        KingdomInfo kingdom = GameData.GetKingdom(Kingdom);

        //관리자 점프. 맵 레벨 번호.
        string jump = DebugEnv.Get("OBVERIO_LEVEL");
        // The override is written before the seed and site checks read GameSession.MapLevel, so it
        // shapes this same build; a value that does not parse is ignored.
        if (!string.IsNullOrEmpty(jump) && int.TryParse(jump, out int jumpLevel))
            GameSession.MapLevel = jumpLevel;
        string claim = DebugEnv.Get("OBVERIO_CLASS");
        // Class names match case-insensitively, and a match starts a new game before the player
        // and HUD read GameSession.Class.
        if (!string.IsNullOrEmpty(claim) && Enum.TryParse(claim, true, out ClassId wanted))
            GameSession.NewGame(wanted);

        // Runs before the builders and before MapShape.PlayerSpawn and MapShape.HasTown are read
        // further down.
        MapShape.Use(Kingdom);
        NpcSpotBaker.Clear();
        DayNight.DepthDim = 0f;
        AddSky();
        PortalTravel.Reset();

        //맵 레벨은 1~22. 길드 아레나·모험 맵과 3~9 레벨은 고정 시드, 그 밖은 왕국·레벨로 시드를 정한다.
        int levelNow = Mathf.Clamp(GameSession.MapLevel, 1, 22);
        // Arena and adventure levels are tested first, so one of them inside 3..9 still gets 100 +
        // level. Otherwise level 5 gives 5 * 11 = 55, and level 12 with a Kingdom value of 2 gives
        // 2 + 1 + 11 * 10 = 113.
        int seed = GuildArenaSite.Is(levelNow) || AdventureMaps.Is(levelNow)
            ? 100 + levelNow
            : levelNow >= 3 && levelNow <= 9
                ? levelNow * 11
                : (int)Kingdom + 1 + (levelNow - 1) * 10;
        if (DebugEnv.Get("OBVERIO_BACKDROP") == "1")
            MountainBackdrop.Create(this, Kingdom, seed);

        LoadingOverlay.Progress(0.03f); //지형 3D 배정이 초기 로딩의 가장 긴 동기 구간이다
        GalbeTec.Terrain3D terrain = TerrainBuilder.Create(this, Kingdom, seed);
        Terrain = terrain;
        Seed = seed;
        LoadingOverlay.Progress(0.3f);

        if (DebugEnv.Get("OBVERIO_BAKEWALK") == "1")
            WalkBaker.BakeWhenReady(this, terrain, Kingdom, levelNow);
        if (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_CHECKWALK") == "1")
            WalkCheck.RunWhenReady(this, terrain, Kingdom, levelNow);

        bool arena = GuildArenaSite.Is(levelNow);
        // A towerBlock level gets no water, no sprite scatter and no stylized scatter.
        bool towerBlock = TowerSite.IsTower(levelNow) || arena || SpiderDenSite.Is(levelNow)
                       || SpiderDungeonSite.Is(levelNow);
        bool abyss = SummitAbyssSite.Is(levelNow);
        if (!towerBlock)
        {
            //강·폭포.
            if (!abyss && !FireLandSite.Is(levelNow))
                WaterBuilder.Create(this);
            //전용 지방은 각자 풀·나무·바위를 정리한다(템플·사막 모래·심연·길드성·모험·암흑).
            bool skipScatter = TempleIsleSite.Is(levelNow) || DesertSite.Is(levelNow)
                || abyss || GuildLandSite.Is(levelNow) || AdventureMaps.Is(levelNow)
                || BlackKingdomSite.Is(levelNow);
            if (!skipScatter)
                SpriteScatter.Create(this, terrain, Kingdom, seed);
        }
        LoadingOverlay.Progress(0.45f);

        //레이아웃 데이터. 안전지대와 건물 객체는 이것으로 짓는다.
        Layout = MapLayoutStore.Load(Kingdom) ?? MapLayoutDefaults.Create(Kingdom);
        SafeZone.Set(new Vector3(Layout.SafeZone.X, 0, Layout.SafeZone.Z), Layout.SafeZone.Radius);
        RavineVillage.AddSafeZone();

        if (!Online.Active) //공용 서버에서는 몬스터를 서버 월드 한 벌만 쓴다
        {
            MonsterSpawner.Create(this, terrain, seed, Layout);
            MonsterDebugVillage.Place(this, terrain);
        }
        LoadingOverlay.Progress(0.55f);

        string name = string.IsNullOrEmpty(GameSession.CharacterName) ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName;
        ClassInfo classInfo = GameData.GetClass(GameSession.Class);

        Player player = GD.Load<PackedScene>(PlayerScenePath).Instantiate<Player>();
        AddChild(player);
        //기본 스폰 좌표를 지형 높이에 맞춘다.
        Vector3 spawn = MapShape.PlayerSpawn;
        spawn.Y = TerrainBuilder.HeightAt(terrain, spawn) + SpawnHeightOffset;

        // spawnAt keeps the map's default spawn, so SetSpawnPoint receives it even when a saved
        // position or OBVERIO_START moves the actual start.
        Vector3 spawnAt = spawn;
        // A saved position is used once. Only its X and Z are kept, Y is resampled from the
        // terrain, and the session value is cleared after use.
        if (GameSession.SavedPosition is Vector3 saved)
        {
            spawn = new Vector3(saved.X, TerrainBuilder.HeightAt(terrain, saved) + SpawnHeightOffset, saved.Z);
            GameSession.SavedPosition = null;
        }
        string route = DebugEnv.Get("OBVERIO_START");
        // Read as "x,z" in invariant culture, and it overrides any saved position. For example
        // "120.5,-40" places the player at (120.5, ground + 1.5, -40).
        if (route.Length > 0)
        {
            string[] at = route.Split(',');
            spawn = new Vector3(
                float.Parse(at[0], System.Globalization.CultureInfo.InvariantCulture), 0f,
                float.Parse(at[1], System.Globalization.CultureInfo.InvariantCulture));
            spawn.Y = TerrainBuilder.HeightAt(terrain, spawn) + SpawnHeightOffset;
        }
        player.GlobalPosition = spawn;
        if (DebugEnv.Get("OBVERIO_PREVIEW") == "1")
            StylizedPreview.Create(this, terrain, spawn);
        ModelPreview.RunIfRequested(this, terrain, spawn);
        DebugRoute.RunIfRequested(this);
        LoadingShotCamera.RunIfRequested(this, terrain);
        MediaCamera.RunIfRequested(this, terrain);

        player.Setup(name, classInfo.Color);
        player.SetSpawnPoint(spawnAt);

        //온라인에서는 서버 월드를 붙인다.
        if (Online.Active)
            AddChild(new OnlineWorld { Name = "OnlineWorld" });

        LoadingOverlay.Progress(0.62f);

        //레이아웃 객체(건물)를 놓는다.
        Objects = MapObjectsBuilder.Build(this, terrain, Layout, false);
        if (DebugEnv.Get("OBVERIO_OBJDEBUG") == "1")
        {
            var pieceNode = Objects.Root.GetNodeOrNull<MeshInstance3D>("MapMesh_2_-3");
            GD.Print($"[OBJ] h=" +
                     $"{TerrainBuilder.HeightAt(terrain, new Godot.Vector3(127.5f, 0f, -151f))}" +
                     $" h2={TerrainBuilder.HeightAt(terrain, new Godot.Vector3(148f, 0f, -148f))}" +
                     $" layout={Layout.Objects.Count} level={GameSession.MapLevel}" +
                     $" kingdom={Kingdom}" +
                     $" mapmesh={(pieceNode == null ? "keins" : pieceNode.GetAabb().ToString())}" +
                     $" file={MapLayoutStore.FileName(Kingdom)}");
        }
        if (!towerBlock && !DesertSite.Is(levelNow) && !FireLandSite.Is(levelNow)
            && !BlackKingdomSite.Is(levelNow))
            StylizedScatter.Create(this, terrain, seed);
        LoadingOverlay.Progress(0.72f);

        if (MapShape.HasTown)
        {
            TownBuilder.Create(this, Kingdom, seed);
            TownLandmarks.Create(this, terrain);
            TemplePlateau.Create(this, terrain, Kingdom);
        }
        if (DesertSite.Is(levelNow))
            Desert.Create(this, terrain);
        if (BlackKingdomSite.Is(levelNow))
            BlackKingdom.Create(this, terrain);
        if (abyss)
            SummitAbyss.Create(this, terrain);
        if (arena)
            GuildArena.Create(this, terrain);
        if (GuildLandSite.Is(levelNow))
            GuildLand.Create(this, terrain, Kingdom);
        if (AdventureMaps.Is(levelNow))
            AdventureWorld.Create(this, terrain);
        if (TempleIsleSite.Is(levelNow))
            TempleIsle.Create(this, terrain, Kingdom);

        LoadingOverlay.Progress(0.84f);

        PortalBuilder.Create(this, terrain);
        RavineVillage.Create(this, terrain);
        DoctorSpot.Create(this, terrain);
        NpcSpotBaker.RunIfRequested(this, Kingdom, levelNow);

        if (TowerSite.IsTower(levelNow))
            TowerFloor.Create(this, terrain);

        // The grid is not loaded when walk baking is on or the grid is disabled. It is keyed by
        // the raw GameSession.MapLevel rather than the clamped levelNow.
        if (DebugEnv.Get("OBVERIO_NOWALKGRID") != "1" && DebugEnv.Get("OBVERIO_BAKEWALK") != "1")
        WalkPrediction.Load(Kingdom, GameSession.MapLevel);

        LoadingOverlay.Progress(0.92f);

        //광맥·혜성은 정적 배치 뒤에 놓인다.
        OreVeinLayer.Create(this, terrain);
        CometLayer.Create(this, terrain, Kingdom);
        MiningDemo.RunIfRequested(this);
        if (GameSession.MapLevel == 4)
            GmIsland.BuildExtras(this, terrain);

        if (DebugEnv.Get("OBVERIO_NIGHT") == "1") DayNight.SetNight(true);
        string weather = DebugEnv.Get("OBVERIO_WEATHER");
        if (!string.IsNullOrEmpty(weather) && Enum.TryParse(weather, out WeatherKind weatherKind))
            DayNight.SetWeather(weatherKind);

        string shot = DebugEnv.Get("OBVERIO_MAPPNG");
        // With a path in OBVERIO_MAPPNG, the minimap texture for this terrain and seed is written
        // there as PNG.
        if (shot.Length > 0)
            MiniMapView.BuildTexture(terrain, kingdom, seed).GetImage().SavePng(shot);

        WeatherEffects.Create(this);

        if (DebugEnv.Get("OBVERIO_DIE") == "1")
            GetTree().CreateTimer(1.0).Timeout += () => GameSession.Stats.TakeDamage(99999);

        LoadingOverlay.Progress(0.96f);
        // The HUD is added after all world content and gets the same terrain, kingdom and seed
        // used for the minimap export.
        Hud hud = GD.Load<PackedScene>(HudScenePath).Instantiate<Hud>();
        AddChild(hud);
        hud.Setup(name, classInfo, kingdom);
        hud.SetupMiniMap(terrain, kingdom, seed);

        //시각 확인용. 전체 지도 창을 처음부터 띄운다.
        if (DebugEnv.Get("OBVERIO_OPENMAP") == "1")
            hud.ShowWorldMap();
        if (DebugEnv.Get("OBVERIO_OPENWIN") == "1")
            GetTree().CreateTimer(0.5).Timeout += () =>
            {
                // Runs half a second after _Ready; OBVERIO_TAB picks the character tab and falls
                // back to 0 when it does not parse.
                hud.ShowCharacterTab(int.TryParse(DebugEnv.Get("OBVERIO_TAB"), out int t) ? t : 0);
                hud.ShowInventory();
            };

        //레벨/경험치를 끼워넣어 캐릭터 창 비교 검사
        string[] stats = DebugEnv.Get("OBVERIO_STATS").Split(',');
        // Exactly two parts are needed. For example "30,123456" imports level 30 with 123456
        // experience and 1 HP for the current class, and any other shape is skipped.
        if (stats.Length == 2 && int.TryParse(stats[0], out int lvl)
            && long.TryParse(stats[1], out long xp))
        {
            GameSession.Stats.Import(GameSession.Class,
                new StatsSnapshot { Level = lvl, Exp = xp, Hp = 1 });
        }

        //명령어 경로 검사용. ';' 로 여러 줄을 보낸다.
        string commands = DebugEnv.Get("OBVERIO_CMDS");
        // Each ';'-separated piece is trimmed and handed to ChatCommands.TryRun in order.
        if (!string.IsNullOrEmpty(commands))
            foreach (string command in commands.Split(';'))
                ChatCommands.TryRun(command.Trim());

        // The same variable selects one delayed action: "1" opens the guild window, a value
        // GuildDemo accepts applies that demo, and "found" opens guild founding.
        if (DebugEnv.Get("OBVERIO_SHOWGUILD") == "1")
            GetTree().CreateTimer(0.5).Timeout += () => hud.ShowGuild();
        else if (GuildDemo.IsDemo(DebugEnv.Get("OBVERIO_SHOWGUILD")))
        {
            string demoMode = DebugEnv.Get("OBVERIO_SHOWGUILD");
            GetTree().CreateTimer(0.5).Timeout += () => GuildDemo.Apply(demoMode, hud);
        }
        else if (DebugEnv.Get("OBVERIO_SHOWGUILD") == "found")
            GetTree().CreateTimer(0.5).Timeout += () => hud.ShowGuildFounding();

        SaveNow(); //들어온 시점도 이어받을 수 있게 남긴다

        //1레벨 배경음악.
        Sfx.PlayMusic(GameSession.MapLevel == 1 ? "res://assets/music/map1.mp3" : null);

        string travel = DebugEnv.Get("OBVERIO_TRAVEL");
        // Acts only on level 1, using the given portal index one second after the build.
        if (!string.IsNullOrEmpty(travel) && int.TryParse(travel, out int portalIndex) && GameSession.MapLevel == 1)
            GetTree().CreateTimer(1.0).Timeout += () => PortalTravel.Use(portalIndex);
        // Set last, so Built stays false for the whole of _Ready and remains false if any earlier
        // step throws.
        Built = true;
    }

    public override void _Process(double delta)
    {
        _saveTimer += (float)delta;
        // Frame deltas accumulate until 20 seconds have passed. SaveNow then both saves and resets
        // the counter, so autosaves land about every 20 seconds plus at most one frame.
        if (_saveTimer >= AutosaveSeconds) SaveNow();
    }

    public override void _Notification(int what)
    {
        //창을 X로 끌 때도 마지막 위치가 남도록
        if (what == NotificationWMCloseRequest) SaveNow();
    }

    /// <summary>저장을 남기고 캐릭터 화면으로 돌아간다. ESC→저장 종료와 이어하기가 같은 돌아가기를 쓴다.</summary>
    public void ExitToMenu()
    {
        // Saves while this map is still the current scene. ReturnToCharacters is set before
        // ChangeSceneToFile loads the menu.
        SaveNow();
        Sfx.StopMusic();
        GameSession.ReturnToCharacters = true;
        GetTree().ChangeSceneToFile(MenuScenePath);
    }

    /// <summary>저장을 남기고 게임 자체를 끈다(저장 종료).</summary>
    public void SaveAndQuit()
    {
        SaveNow();
        GetTree().Quit();
    }

    /// <summary>
    /// 플레이어의 현재 위치를 저장하고 오토세이브 타이머를 되돌린다.
    /// </summary>
    private void SaveNow()
    {
        _saveTimer = 0;
        // When no Player.Current exists, null is passed as the position.
        SaveGame.Save(Player.Current?.GlobalPosition);
    }

    private void AddSky()
    {
        //주야 갱신 틱을 프로세스에서 멈추고 아래 Apply로 시간을 직접 넣는다.
        Node sky = GD.Load<GDScript>(SkyScriptPath).New().As<Node>();
        sky.Name = "Sky3D";
        AddChild(sky);
        sky.Set("game_time_enabled", false);
        sky.Set("current_time", StartTimeOfDay);
        // Applied after the sky node is in the tree with its own clock turned off and its time
        // fixed at StartTimeOfDay.
        DayNight.Apply();
    }
}

/// <summary>
/// 전 지방 공통 월드 무드(OBVERIO_MOOD 로 데모에서 조정).
/// </summary>
public static class WorldMood
{
    public static readonly Color SkyTint = new Color(0.86f, 0.89f, 0.92f);

    public static float Saturation => Value(0, 0.78f);
    public static float FogStartFactor => Value(1, 0.08f);
    /// <summary>
    /// Unlike the six list-backed values, FogFalloff is a constant and cannot be changed through
    /// OBVERIO_MOOD.
    /// </summary>
    public const float FogFalloff = 1.2f;
    public static float FogStrength => Value(2, 9.5f);
    public static float SunEnergy => Value(3, 0.7f);
    public static float ShadowOpacity => Value(4, 0.45f);
    public static float DayAmbient => Value(5, 1.55f);

    private static float Value(int index, float fallback)
    {
        // OBVERIO_MOOD is a comma list in this index order: saturation, fog start, fog strength, sun
        // energy, shadow opacity, day ambient. A missing or bad entry keeps its default, so "0.9"
        // alone changes only saturation. It is re-read on every property access.
        string[] parts = DebugEnv.Get("OBVERIO_MOOD").Split(',');
        // For example ",,12" splits into three parts. Index 2 parses as 12 for FogStrength, index
        // 0 is empty and keeps 0.78, and index 3 lies past the end and keeps 0.7.
        return index < parts.Length
            && float.TryParse(parts[index], System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out float v)
            ? v : fallback;
    }
}
