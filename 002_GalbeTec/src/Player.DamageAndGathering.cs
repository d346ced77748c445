/*
 * Handles the player's damage intake, death and revival, hero model swapping, fishing, the guild
 * name tag, key pickup and mining. Incoming hits pass through dodge, damage reduction, reflect and
 * SP drain before ApplyDamage changes stats and plays the death effects. Revival either sends a
 * request when online or restores the player locally through FinishRevive. Fishing and mining
 * follow one pattern: a request is sent, event handlers are subscribed, a pending timer counts up
 * from zero while -1 means no request is outstanding, and a Stop method unsubscribes and resets.
 * The Update methods take the frame delta in seconds.
 */
using Godot;
using System;
using System.Collections.Generic;

[ScriptPath("res://scripts/World/Player.cs")]
public partial class Player : CharacterBody3D
{
    /// <summary>
    /// Acts only when the aura bonus flips, so repeated calls do no work. Turning on sets the
    /// weapon glow and adds a hero aura child. Turning off passes null to SetGlow and frees the
    /// aura node.
    /// </summary>
    private void UpdateAura()
    {
        bool on = GameSession.HasBonus("buff_aura");
        // Without this early return the aura node would be created or freed again on every call.
        if (on == _auraOn) return;
        _auraOn = on;
        var color = new Color("ffb347");
        WeaponFx.SetGlow(_gearWeapon, on ? color : null);
        if (on && _heroAura == null)
        {
            _heroAura = WeaponFx.HeroAura(color);
            AddChild(_heroAura);
        }
        else if (!on && _heroAura != null)
        {
            _heroAura.QueueFree();
            _heroAura = null;
        }
    }
    /// <summary>
    /// The checks run in a fixed order. A dead player, an active revive shield or god mode ignore
    /// the hit entirely. A dodge shows text only. The amount is then reduced by stats, the defense
    /// buff and gear resistance for the attack type. A reflect sends the reduced amount back to a
    /// living attacker, and the player takes nothing. Finally part of the damage may be paid from
    /// SP.
    /// </summary>
    public void ReceiveDamage(int amount, string attackType = null, Monster attacker = null)
    {
        if (IsDead || _shield > 0f || GameSession.GodMode) return;
        // The combat timer restarts before the dodge check, so even a dodged hit counts as combat.
        _sinceCombat = 0f;
        if (CombatRules.Dodged(GameSession.Stats.DodgeChance, GameBootstrap.Random))
        {
            CombatFx.FloatingText(this, TKeys.Tr("COMBAT_DODGE"), new Color("cfe8ff"));
            return;
        }
        amount = CombatRules.IncomingDamage(GameSession.Stats, amount, GameSession.DefenseBuff, GearBonus.Resist(attackType));
        if (attacker != null && attacker.IsAlive && GearBonus.Roll("reflect_chance"))
        {
            CombatFx.FloatingText(this, TKeys.Tr("COMBAT_REFLECT"), new Color("9fe8ff"));
            // A reflected hit that kills the attacker still grants the kill reward.
            if (attacker.TakeDamage(amount)) RewardKill(attacker);
            return;
        }
        // Example: 10 damage with a drain of 4 that SP can pay leaves 6. A drain of 12 gives
        // Max(1, -2) = 1, so a paid drain never lowers the hit below 1. If TrySpendSp fails, the
        // full amount applies.
        int drained = CombatRules.DamageToSp(amount, GearBonus.Total("dmg_to_sp"), GameSession.Stats.Sp);
        if (drained > 0 && GameSession.Stats.TrySpendSp(drained))
            amount = Mathf.Max(1, amount - drained);
        ApplyDamage(amount, new Color("ff5a4a"));
    }

    /// <summary>
    /// Subtracts the hit from the stats, then shows the number, the hurt effect and a sound. IsDead
    /// is read after TakeDamage, so the killing hit plays the death sound. On death the transform
    /// ends, targets clear and _deadTime restarts, which drives the revive waits.
    /// </summary>
    private void ApplyDamage(int amount, Color color)
    {
        _sinceCombat = 0f;
        GameSession.Stats.TakeDamage(amount);
        CombatFx.FloatingText(this, amount.ToString(), color, 1.66f, 0.006f);
        CombatFx.Hurt(_model, _modelScale);
        Sfx.Play(IsDead ? "death" : "hurt", 1f, 0.06f);
        if (IsDead)
        {
            GameSession.Transform.End();
            _attackTarget = null;
            _target = null;
            _deadTime = 0f;
            CombatFx.FloatingText(this, TKeys.Tr("COMBAT_DEFEATED"), new Color("ffffff"), 2.26f, 0.01f);
            // When there is no animator or no death animation plays, the model tips a quarter turn
            // about X from its stored base rotation over half a second.
            if (_animator == null || !_animator.PlayDeath())
                _model.CreateTween().TweenProperty(_model, "rotation", _modelRotation + new Vector3(Mathf.Pi / 2f, 0f, 0f), 0.5);
        }
    }

    /// <summary>
    /// Shows only the hit effects and restarts the combat timer. Stats are left unchanged.
    /// </summary>
    public void ShowHurt(int amount, bool dodged)
    {
        _sinceCombat = 0f;
        if (dodged) { CombatFx.FloatingText(this, TKeys.Tr("COMBAT_DODGE"), new Color("cfe8ff")); return; }
        CombatFx.FloatingText(this, amount.ToString(), new Color("ff5a4a"), 1.66f, 0.006f);
        CombatFx.Hurt(_model, _modelScale);
        Sfx.Play("hurt", 1f, 0.06f);
    }

    /// <summary>
    /// The new height is the terrain height plus 0.3. Without terrain, the current height is kept.
    /// Velocity and targets are cleared so the player does not keep moving toward the old goal.
    /// </summary>
    public void TeleportTo(float x, float z)
    {
        var terrain = WorldMap.Current?.Terrain;
        float y = terrain == null ? GlobalPosition.Y : TerrainBuilder.HeightAt(terrain, new Vector3(x, 0f, z)) + 0.3f;
        GlobalPosition = new Vector3(x, y, z);
        Velocity = Vector3.Zero;
        _target = null;
        _attackTarget = null;
    }

    // Online: Sterben/Wiederbeleben vom Server bestimmt.
    private void UpdateOnlineDeath()
    {
        // _onlineDeathShown detects edges, so the death effects run once when the dead state
        // begins. The revive branch runs once when it ends. No stats are changed here.
        if (IsDead && !_onlineDeathShown)
        {
            _onlineDeathShown = true;
            _attackTarget = null;
            _target = null;
            _deadTime = 0f;
            Sfx.Play("death", 1f, 0.06f);
            CombatFx.FloatingText(this, TKeys.Tr("COMBAT_DEFEATED"), new Color("ffffff"), 2.26f, 0.01f);
            if (_animator == null || !_animator.PlayDeath())
                _model.CreateTween().TweenProperty(_model, "rotation", _modelRotation + new Vector3(Mathf.Pi / 2f, 0f, 0f), 0.5);
        }
        else if (!IsDead && _onlineDeathShown)
        {
            _onlineDeathShown = false;
            _model.Rotation = _modelRotation;
            _animator?.EndDeath();
            _shield = ReviveShield;
            Sfx.Play("boost", 0.8f, 0.06f);
        }
    }

    /// <summary>
    /// A living player reports 0, so the revive waits are computed from zero while alive.
    /// </summary>
    public float DeadSeconds => IsDead ? _deadTime : 0f;
    public float ReviveHereWait => ReviveRules.Wait(true, DeadSeconds);
    public float ReviveCityWait => ReviveRules.Wait(false, DeadSeconds);

    /// <summary>
    /// Returns false while alive or while the city wait is still running. When online, true means
    /// only that the request was sent. Offline, the player moves to _spawn and revives with
    /// fraction 1.
    /// </summary>
    public bool ReviveAtCity()
    {
        if (!IsDead || ReviveCityWait > 0f) return false;
        if (Online.Active) { Online.Send(new ReviveMsg { Here = false }); return true; }
        GlobalPosition = _spawn;
        FinishRevive(1f, false);
        return true;
    }

    /// <summary>
    /// Same gates as ReviveAtCity, but the player stays in place and revives with fraction 0.5.
    /// </summary>
    public bool ReviveHere()
    {
        if (!IsDead || ReviveHereWait > 0f) return false;
        if (Online.Active) { Online.Send(new ReviveMsg { Here = true }); return true; }
        FinishRevive(0.5f, true);
        return true;
    }

    /// <summary>
    /// Restores the model pose and stats, then applies the experience loss. _rescueDeath skips the
    /// loss once and is cleared right after. The combat timer is set straight to RegenDelay, the
    /// shield is granted, and targets are cleared.
    /// </summary>
    private void FinishRevive(float fraction, bool here)
    {
        Velocity = Vector3.Zero;
        _model.Rotation = _modelRotation;
        _animator?.EndDeath();
        GameSession.Stats.ReviveWith(fraction);
        float loss = _rescueDeath ? 0f : ExpTable.DeathLoss(here, GameBootstrap.Random);
        _rescueDeath = false;
        if (loss > 0f)
        {
            GameSession.Stats.LoseExp(loss);
            GameSession.Chat.AddSystem(TKeys.Tr("DEATH_EXP_LOST"));
        }
        _sinceCombat = RegenDelay;
        _shield = ReviveShield;
        _attackTarget = null;
        _target = null;
        Sfx.Play("boost", 0.8f, 0.06f);
    }

    /// <summary>
    /// The model path depends on the class and the item in the Armor slot. An empty slot passes
    /// null info.
    /// </summary>
    private static string WantedModelPath()
    {
        EquippedItem cape = GameSession.Equipment.GetItem(ItemSlot.Armor);
        var capeInfo = cape != null ? ItemDatabase.Get(cape.Id) : null;
        return HeroLook.ModelPath(GameSession.Class, capeInfo);
    }

    /// <summary>
    /// Stores the new model's base scale and rotation. The hurt effect and the death tilt use these
    /// as their reference.
    /// </summary>
    private void BuildModel(string path)
    {
        var instance = CharacterModel.Create(this, path, HeroHeight, true, GameData.HeroTint(GameSession.Class));
        _modelPath = path;
        _animator = instance.Animator;
        _model = instance.Root;
        FigureStyle.Apply(_model, GroundContact.FigureGrade);
        _modelScale = _model.Scale;
        _modelRotation = _model.Rotation;
    }

    /// <summary>
    /// Does nothing before the first model exists or when the wanted path is unchanged. Otherwise
    /// it replaces the model and keeps the current facing.
    /// </summary>
    private void SwapModelIfNeeded()
    {
        string path = WantedModelPath();
        if (_model == null || path == _modelPath) return;
        var old = _model;
        var rotation = old.Rotation;
        RemoveChild(old);
        old.QueueFree();
        BuildModel(path);
        _model.Rotation = rotation;
        // While riding, the seat lift is recomputed for the new model when a mount exists,
        // otherwise the stored lift is reused. The mount animation state is set again on the new
        // animator.
        if (Riding)
        {
            if (_mount != null) _seatLift = _mount.RiderLift(HeroHeight, _model);
            _model.Position += Vector3.Up * _seatLift;
            _animator.MountKey = _mount?.Key;
            _animator.Mounted = true;
        }
        _animator.SetMoving(false, false);
        if (DebugEnv.Get("OBVERIO_MODELDEBUG") == "1") GD.Print("[FIGURE] Heldenmodell gewechselt: " + path);
    }

    // ===== Fischen =====
    private static GalbeTec.Terrain3D FishTerrain => WorldMap.Current?.Terrain;

    /// <summary>
    /// The checks run in this order: waiting for the cast answer, idle with a cast on attack press,
    /// death, result countdown, walking away, then the online follow or the local simulation. Each
    /// branch returns, so only one runs per call.
    /// </summary>
    private void UpdateFishing(float delta)
    {
        UpdateFishingDebug(delta);
        _fishClock += delta;
        FishingActions.Advance(delta);

        // Wurf wird vom Server entschieden; warten auf die Bestätigung.
        if (_castPending >= 0f)
        {
            // _castPending counts seconds since the cast request. Exceeding CastAnswerTimeout or
            // dying abandons the cast.
            _castPending += delta;
            if (_castPending > CastAnswerTimeout || IsDead) StopFishing();
            return;
        }

        if (_fishing.Phase == FishingPhase.Idle)
        {
            if (!IsDead && !GameInput.InputLocked && !GameInput.Blocked && HoldsRod
                && Input.IsActionJustPressed("attack")) TryCast();
            return;
        }

        if (IsDead) { StopFishing(); return; }
        if (_fishing.Finished)
        {
            _fishResultTimer -= delta;
            if (_fishResultTimer <= 0f) StopFishing();
            return;
        }
        if (GlobalPosition.DistanceTo(_castFrom) > FishWalkAwayDistance)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("FISH_CANCEL"));
            StopFishing();
            return;
        }

        if (Online.Active)
        {
            // Die Angelmechanik läuft auf dem Server; hier wird nur dargestellt und die
            // Haltung weitergereicht. Lokale Eingabe derweil stillgelegt.
            bool holding = FishHolding();
            // The hold state is sent only when it changes. OnCastAnswered sets _holdSent to null,
            // which forces the first send.
            if (_holdSent != holding)
            {
                _holdSent = holding;
                FishingActions.SendHold(holding);
            }
            _fishing.Follow(delta);
            AnimateBobber();
            return;
        }

        // The phase is remembered before Update so the bite sound and sight message fire only on
        // entry into Bite.
        var before = _fishing.Phase;
        _fishing.Update(delta, FishHolding());
        AnimateBobber();
        if (_fishing.Finished) FinishFishing();
        else if (before != _fishing.Phase && _fishing.Phase == FishingPhase.Bite)
        {
            Sfx.Play("pickup", 1f, 0.06f);
            ShowSight();
        }
    }

    /// <summary>
    /// _fishDebugDelay works as a state: -1 means not yet set up, positive is a countdown to an
    /// automatic cast, 0 means loop mode waiting, and -2 means done. While the variable is unset,
    /// the state stays -1 and the check repeats on each call.
    /// </summary>
    private void UpdateFishingDebug(float delta)
    {
        // Testnebenkanal: wirft von selbst aus (OBVERIO_FISH=1) und fischt dauerhaft (=loop).
        bool env = _fishDebugDelay == -1f && OS.IsDebugBuild();
        if (env) { string v = DebugEnv.Get("OBVERIO_FISH"); env = v == "1" || v == "loop"; }
        if (env) _fishDebugDelay = 1.0f;
        if (_fishDebugDelay > 0f)
        {
            _fishDebugDelay -= delta;
            if (_fishDebugDelay <= 0f)
            {
                // With loop, the state returns to 0 so the next branch schedules another cast 1.5
                // seconds after fishing goes idle.
                _fishDebugDelay = DebugEnv.Get("OBVERIO_FISH") == "loop" ? 0f : -2f;
                TryCast(searchAround: true);
            }
        }
        else if (_fishDebugDelay == 0f && _fishing.Phase == FishingPhase.Idle && _castPending < 0f)
        {
            _fishDebugDelay = 1.5f; // zurück ans Wasser → wieder auswerfen
        }
    }

    /// <summary>
    /// In bot mode the press toggles on each call during Bite. Otherwise the button is held while
    /// the cursor is below the zone center. Normal play reads the held attack action.
    /// </summary>
    private bool FishHolding()
    {
        if (DebugEnv.Get("OBVERIO_FISHBOT") == "1")
        {
            // Testnebenkanal: tippt beim Biss und hält den Cursor an der Zielzone.
            if (_fishing.Phase == FishingPhase.Bite) { _fishBotPressed = !_fishBotPressed; return _fishBotPressed; }
            return _fishing.Cursor < _fishing.ZoneCenter;
        }
        return Input.IsActionPressed("attack");
    }

    /// <summary>
    /// A rod must be worn and no transformation may be active.
    /// </summary>
    private static bool HoldsRod => RodMastery.WornRod(GameSession.Equipment) != null && !GameSession.Transform.Active;

    /// <summary>
    /// Looks for water along the player's facing, then along the camera's flat forward. With
    /// searchAround, it also tries 16 directions in steps of 22.5 degrees. The yaw turns the
    /// player's -Z toward the spot. Example: a spot straight along -Z gives away (0,0,-1) and
    /// Atan2(0,1) = 0. The handlers are subscribed before the request is sent.
    /// </summary>
    private void TryCast(bool searchAround = false)
    {
        if (_fishing.Phase != FishingPhase.Idle || _castPending >= 0f || FishTerrain == null)
        {
            if (searchAround) GD.Print($"[FISH] Auswerfen nicht möglich: Phase {_fishing.Phase}, wartet {_castPending >= 0f}, Gelände {FishTerrain != null}");
            return;
        }
        if (!HoldsRod) { FishingUi.Report("fish_no_rod"); return; }
        if (Riding) { FishingUi.Report("mount_no_fishing"); return; }
        Vector3? spot = FindWater(-GlobalBasis.Z);
        spot ??= FindWater(CameraForward());
        if (searchAround)
        {
            for (int i = 0; spot == null && i < 16; i++)
            {
                float angle = i * Mathf.Tau / 16f;
                spot = FindWater(new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)));
            }
        }
        if (spot == null)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("FISH_NOWATER"));
            if (searchAround) GD.Print($"[FISH] kein Wasser bei {GlobalPosition.X:0.0}/{GlobalPosition.Z:0.0}, Boden {TerrainBuilder.HeightAt(FishTerrain, GlobalPosition):0.00}");
            return;
        }
        _castFrom = GlobalPosition;
        _castSpot = spot.Value;
        var away = spot.Value - GlobalPosition;
        float yaw = Mathf.Atan2(-away.X, -away.Z);
        Rotation = new Vector3(0f, yaw, 0f);
        // Game input stays blocked until StopFishing releases it.
        GameInput.Blocked = true;
        _target = null;
        _attackTarget = null;
        _pickupTarget = null;
        _castPending = 0f;
        // StopFishing removes these handlers. The Idle and pending guards above keep a second cast
        // from subscribing again while they are attached.
        FishingActions.CastAnswered += OnCastAnswered;
        FishingActions.CastRefused += OnCastRefused;
        FishingActions.Resulted += OnFishResult;
        FishingActions.Cast(GlobalPosition, yaw);
    }

    /// <summary>
    /// Answers that arrive with no cast pending, such as after a timeout, are ignored. Difficulty
    /// comes from the fish rarity and the bite delay from the server. The bobber goes to the spot
    /// chosen in TryCast.
    /// </summary>
    private void OnCastAnswered(FishCastOkMsg cast)
    {
        if (_castPending < 0f) return;
        _castPending = -1f;
        _cast = cast;
        _fishing.Start(GameBootstrap.Random, FishingDifficulty.ForRarity(cast.Rarity), cast.BiteSeconds);
        var spot = _castSpot;
        var ui = EnsureFishingUi();
        ui.Begin(_fishing);
        CreateBobber(spot);
        GameSession.Chat.AddSystem(TKeys.Tr("FISH_CAST"));
        FishingWindow.CancelRequested += OnFishCancelRequested;
        _holdSent = null;
        FishingActions.StateChanged += OnFishState;
    }

    private void OnFishState(FishStateMsg state)
    {
        // States are ignored when fishing is inactive or when the phase text is not a FishingPhase
        // name.
        if (!_fishing.Active || !Enum.TryParse<FishingPhase>(state.Phase, out var phase)) return;
        var before = _fishing.Phase;
        _fishing.ApplyState(phase, state.Cursor, state.Zone, state.Progress, state.BiteLeft);
        if (before != FishingPhase.Bite && phase == FishingPhase.Bite)
        {
            Sfx.Play("pickup", 1f, 0.06f);
            ShowSight();
        }
    }

    /// <summary>
    /// Applies only online. caught, nothing and full count as Caught, and too_late counts as
    /// TooLate. Every other result, including too_early, counts as Escaped, with too_early setting
    /// EarlyPull to choose the message.
    /// </summary>
    private void FinishFromServer(FishResultMsg result)
    {
        if (!Online.Active || !_fishing.Active) return;
        FishingPhase phase = result.Result switch
        {
            "caught" or "nothing" or "full" => FishingPhase.Caught,
            "too_late" => FishingPhase.TooLate,
            _ => FishingPhase.Escaped,
        };
        _fishing.Finish(phase, result.Result == "too_early");
        if (phase != FishingPhase.Caught)
            GameSession.Chat.AddSystem(TKeys.Tr(phase == FishingPhase.TooLate ? "FISH_TOOLATE" : _fishing.EarlyPull ? "FISH_TOOEARLY" : "FISH_ESCAPED"));
        // When the result timer runs out, UpdateFishing calls StopFishing.
        _fishResultTimer = FishResultSeconds;
    }

    private void OnCastRefused(string code)
    {
        // A refusal matters only while the cast is still waiting for its answer.
        if (_castPending >= 0f) StopFishing();
    }

    private void ShowSight()
    {
        var cast = _cast;
        // Stays silent unless the cast reported a sight. A non-empty SightItem is named, and
        // otherwise a generic text is shown.
        if (cast == null || !cast.Sight) { return; }
        GameSession.Chat.AddSystem(cast.SightItem.Length > 0 ? TKeys.Tr("FISH_SIGHT") + ": " + FishingUi.Name(cast.SightItem) : TKeys.Tr("FISH_SIGHT_UNKNOWN"));
    }

    /// <summary>
    /// Flattens the camera forward. It falls back to the player's forward when there is no camera
    /// or when the horizontal part is nearly zero, as when looking straight down.
    /// </summary>
    private Vector3 CameraForward()
    {
        var camera = GetViewport().GetCamera3D();
        if (camera == null) return -GlobalBasis.Z;
        var forward = -camera.GlobalBasis.Z;
        forward.Y = 0f;
        return forward.LengthSquared() > 0.0001f ? forward.Normalized() : -GlobalBasis.Z;
    }

    /// <summary>
    /// Steps outward in 0.5 increments from CastMinDistance to CastMaxDistance. The first point
    /// with terrain height below 0.65 counts as water. The bobber spot is that point raised to 0.8
    /// and moved 2.2 further out. A direction with no horizontal part gives null.
    /// </summary>
    private Vector3? FindWater(Vector3 direction)
    {
        direction.Y = 0f;
        if (direction.LengthSquared() < 0.0001f) return null;
        direction = direction.Normalized();
        for (float d = CastMinDistance; d <= CastMaxDistance; d += 0.5f)
        {
            var ground = GlobalPosition + direction * d;
            if (TerrainBuilder.HeightAt(FishTerrain, ground) < 0.65f)
                return new Vector3(ground.X, 0.8f, ground.Z) + direction * 2.2f;
        }
        return null;
    }

    private FishingWindow EnsureFishingUi()
    {
        // Rebuilds the canvas layer and window when the window was never made or has been freed.
        if (_fishUi == null || !GodotObject.IsInstanceValid(_fishUi))
        {
            var layer = new CanvasLayer { Name = "FishingLayer", Layer = 6 };
            AddChild(layer);
            _fishUi = new FishingWindow { Name = "FishingWindow" };
            layer.AddChild(_fishUi);
        }
        return _fishUi;
    }

    private void CreateBobber(Vector3 position)
    {
        _bobber?.QueueFree();
        // TopLevel lets the bobber keep its world position while the player moves or turns.
        _bobber = new MeshInstance3D
        {
            Name = "Bobber",
            Mesh = new SphereMesh { Radius = 0.13f, Height = 0.26f, RadialSegments = 12, Rings = 6 },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.9f, 0.18f, 0.12f, 1f),
                Roughness = 0.6f,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            TopLevel = true,
        };
        AddChild(_bobber);
        _bobber.GlobalPosition = position;
    }

    /// <summary>
    /// The bobber height is 0.82 plus a sine bob. During Bite it also drops by 0.16, so the bite is
    /// visible on the water.
    /// </summary>
    private void AnimateBobber()
    {
        if (_bobber == null || !GodotObject.IsInstanceValid(_bobber)) return;
        float clock = (float)_fishClock;
        float y = 0.82f;
        y += _fishing.Phase switch
        {
            FishingPhase.Waiting => Mathf.Sin(clock * 2.4f) * 0.03f,
            FishingPhase.Bite => -0.16f + Mathf.Sin(clock * RangedShotSpeed) * 0.05f,
            _ => Mathf.Sin(clock * TapDistance) * 0.05f,
        };
        var position = _bobber.GlobalPosition;
        _bobber.GlobalPosition = new Vector3(position.X, y, position.Z);
    }

    /// <summary>
    /// Ends a locally simulated round. The outcome is reported through Reel, failures are named in
    /// chat, and the result countdown starts.
    /// </summary>
    private void FinishFishing()
    {
        bool success = _fishing.Phase == FishingPhase.Caught;
        FishingActions.Reel(success, GlobalPosition);
        if (!success) GameSession.Chat.AddSystem(TKeys.Tr(_fishing.Phase == FishingPhase.TooLate ? "FISH_TOOLATE" : _fishing.EarlyPull ? "FISH_TOOEARLY" : "FISH_ESCAPED"));
        _fishResultTimer = FishResultSeconds;
    }

    /// <summary>
    /// Runs in both modes, and FinishFromServer returns early offline. A caught fish with a model
    /// jumps from the bobber toward a point one unit above the player.
    /// </summary>
    private void OnFishResult(FishResultMsg result)
    {
        FinishFromServer(result);
        if (result.Result == "caught" && FishingData.FishOf(result.ItemId).Item1 is FishDto dto && !string.IsNullOrEmpty(dto.Model)
            && _bobber != null && GodotObject.IsInstanceValid(_bobber))
            FishJump.Spawn(GetParent(), dto, _bobber.GlobalPosition, GlobalPosition + Vector3.Up * 1f);
        if (OS.IsDebugBuild())
        {
            var rod = RodMastery.WornRod(GameSession.Equipment);
            GD.Print($"[FISH] {result.Result} {result.ItemId} Punkt={result.RodPoint} Angel={(rod == null ? "-" : FishingUi.RodLine(rod.Id, rod.Charge))} Köder={GameSession.Inventory.CountOf("bait_worm")}");
        }
    }

    private void OnFishCancelRequested()
    {
        // The window's cancel request counts only while a round is active.
        if (_fishing.Active)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("FISH_CANCEL"));
            StopFishing();
        }
    }

    private void StopFishing()
    {
        // FishingActions is told to cancel only when a round or a cast request is in progress. The
        // rest of the reset always runs.
        if (_fishing.Active || _castPending >= 0f) FishingActions.Cancel();
        FishingWindow.CancelRequested -= OnFishCancelRequested;
        FishingActions.CastAnswered -= OnCastAnswered;
        FishingActions.CastRefused -= OnCastRefused;
        FishingActions.Resulted -= OnFishResult;
        FishingActions.StateChanged -= OnFishState;
        _holdSent = null;
        _castPending = -1f;
        _cast = null;
        _fishing.Cancel();
        _fishUi?.End();
        _bobber?.QueueFree();
        _bobber = null;
        GameInput.Blocked = false;
    }

    // ===== Gildenkennzeichnung =====
    private void StartGuildTag(Godot.Label3D label, string heroName)
    {
        // The tag refreshes on guild and stats changes. StopGuildTag removes both subscriptions.
        _nameLabel = label;
        _heroName = heroName;
        GameSession.Guild.Changed += RefreshGuildTag;
        GameSession.Stats.Changed += RefreshGuildTag;
        RefreshGuildTag();
    }

    private void StopGuildTag()
    {
        GameSession.Guild.Changed -= RefreshGuildTag;
        GameSession.Stats.Changed -= RefreshGuildTag;
    }

    /// <summary>
    /// Builds the plaque lines first, then the hero name, with the guild name on a following line
    /// when the player is in a guild. The label text is assigned only when it differs.
    /// </summary>
    private void RefreshGuildTag()
    {
        if (_nameLabel == null || !GodotObject.IsInstanceValid(_nameLabel)) return;
        // Rangplaketten oben; Heldenname und Gilde darunter.
        string holderName = RankClient.NameOf(RankClient.IdFor(GameSession.Stats));
        string text = RankClient.PlaqueLines(PrestigeClient.PlaqueLine(GameSession.Stats.ShownPrestigeRank), holderName)
            + (GameSession.Guild.InGuild ? _heroName + "\n" + GameSession.Guild.Name : _heroName);
        if (_nameLabel.Text != text) _nameLabel.Text = text;
    }

    // ===== Aufsammeln mit Taste =====
    private void UpdatePickup()
    {
        // Finds the ground item strictly closer than PickupKeyRange by full 3D distance. When the
        // pickup key is pressed, that item is collected. With no item in range, the nearest NPC is
        // faced and interacted with.
        GroundItem nearest = null;
        float best = PickupKeyRange;
        foreach (var node in GetTree().GetNodesInGroup("ground_items"))
        {
            if (node is GroundItem g)
            {
                float distance = (g.GlobalPosition - GlobalPosition).Length();
                if (distance < best) { best = distance; nearest = g; }
            }
        }

        if (!GameInput.InputLocked && Input.IsActionJustPressed("pickup"))
        {
            if (nearest != null && GodotObject.IsInstanceValid(nearest)) { Collect(nearest); return; }
            var npc = NearestNpc();
            if (npc != null) { FaceFlat(npc.GlobalPosition); npc.Interact(); }
        }
    }

    // Fremde Beute bleibt liegen; abgelaufene verfällt.
    // Ergebnis meldet, ob der Gegenstand aufgenommen oder entfernt wurde.
    private bool Collect(GroundItem item, bool quiet = false)
    {
        // Items that are invalid or already queued for deletion return false.
        if (!GodotObject.IsInstanceValid(item) || item.IsQueuedForDeletion()) return false;
        if (Online.Active)
        {
            // Aufsammeln läuft über den Server; Anfragen höchstens alle 300 ms.
            _pickupTarget = null;
            // Only remote items are requested, at most once per 300 ms. False is returned because
            // the server decides the pickup.
            if (item.IsRemote && Time.GetTicksMsec() - _lastPickupSend > 300)
            {
                _lastPickupSend = Time.GetTicksMsec();
                Online.Send(new PickupMsg { Id = item.RemoteId });
            }
            return false;
        }
        // NotYours leaves the item and reports it unless quiet. ForOwner removes the item with a
        // message and returns true, because the item was removed.
        LootPickup gate = LootOwnership.Check(item.LootOwner, item.OwnerAge, GameSession.CharacterName, GameSession.Party.Contains(item.LootOwner));
        if (gate == LootPickup.NotYours)
        {
            if (!quiet) GameSession.Chat.AddSystem(TKeys.Tr("LOOT_NOT_YOURS"));
            return false;
        }
        if (gate == LootPickup.ForOwner)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("LOOT_FOR_OWNER") + " (" + item.LootOwner + ")");
            item.QueueFree();
            return true;
        }
        if (item.IsGold)
        {
            // The gold is split by party size, or 1 outside a party, and this player takes the
            // first share.
            int share = LootOwnership.SplitGold(item.Count, GameSession.Party.InParty ? GameSession.Party.Members.Count : 1)[0];
            GameSession.Inventory.AddGold((long)share);
            Sfx.Play("coin", 1f, 0.06f);
            CombatFx.FloatingText(this, $"+{share} {TKeys.Tr("ITEM_GOLD")}", new Color("ffd24a"));
            item.QueueFree();
            return true;
        }
        // Bonuses are reused when they are already a List and copied otherwise.
        var drop = new LootDrop(item.ItemId, item.Count, item.Bonuses as List<ItemBonus> ?? new List<ItemBonus>(item.Bonuses), item.Plus);
        int rem = LootOwnership.Give(GameSession.Inventory, drop);
        var info = ItemDatabase.Get(item.ItemId);
        // A remainder that is at least the count means nothing fit, so the item stays on the
        // ground.
        if (rem >= item.Count) { GameSession.Chat.AddSystem(TKeys.Tr("INVENTORY_FULL")); return false; }
        Sfx.Play("pickup", 1f, 0.06f);
        // Example: a count of 5 with a remainder of 2 reports x3. The item is then replaced by a
        // new ground item of 2 at the same position with the same loot owner and remaining owner
        // time.
        int gained = item.Count - rem;
        GameSession.Chat.AddSystem($"{TKeys.Tr("ITEM_PICKED")}: {TKeys.Tr(info.NameKey)} x{gained}");
        CombatFx.FloatingText(this, TKeys.Tr(info.NameKey), GameBootstrap.ToGodot(info.Color).Lightened(0.3f));
        var position = item.GlobalPosition;
        string itemId = item.ItemId;
        var parent = item.GetParent();
        string lootOwner = item.LootOwner;
        float ownerLeft = item.OwnerLeft;
        item.QueueFree();
        if (rem > 0) GroundItem.Create(parent, position, itemId, rem, null, 0, lootOwner, ownerLeft);
        return true;
    }

    // ===== Bergbau =====
    public void MineVein(OreVein vein)
    {
        // Makes the vein the only movement goal so TryWalkToVein takes over. Attack, pickup, NPC
        // and plain targets are cleared.
        _veinTarget = vein;
        _attackTarget = null;
        _pickupTarget = null;
        _npcTarget = null;
        _target = null;
    }

    /// <summary>
    /// Also true while waiting for the server's start answer.
    /// </summary>
    public bool IsMining => _mineActive || _mineAnswerWait >= 0f;

    /// <summary>
    /// MiningActions advances on every call. While waiting for an answer, a timeout or death stops
    /// mining. While active, progress is elapsed over duration. Example: 1 s of a 4 s dig shows
    /// 0.25. The vein is hit every MineHitInterval.
    /// </summary>
    private void UpdateMining(float delta)
    {
        MiningActions.Advance(delta, GlobalPosition);
        if (_mineAnswerWait >= 0f)
        {
            _mineAnswerWait += delta;
            // Interruptions here pass true to StopMining. The refusal and result handlers pass
            // false.
            if (_mineAnswerWait > MineAnswerTimeout || IsDead) StopMining(true);
            return;
        }
        if (!_mineActive) return;
        // Tod, Klicken oder Weggehen unterbrechen den Abbau.
        if (IsDead || GlobalPosition.DistanceTo(_mineFrom) > MineWalkAway
            || (!GameInput.Blocked && Input.IsActionJustPressed("attack")))
        {
            StopMining(true);
            return;
        }
        _mineElapsed += delta;
        _mineBar?.SetProgress(_mineElapsed / _mineDuration);
        _mineHitTimer -= delta;
        if (_mineHitTimer <= 0f && GodotObject.IsInstanceValid(_mineVein))
        {
            _mineHitTimer = MineHitInterval;
            _mineVein.Hit();
        }
    }

    // Zum Ziel laufen, vor Ort abbauen. Gibt true, solange noch gelaufen wird.
    private bool TryWalkToVein(out Vector3 direction)
    {
        // Uses the horizontal distance only. Beyond MineWalkRange it returns a unit direction and
        // true. In range it clears the target, faces the vein and begins mining. An invalid vein
        // or death drops the target.
        direction = Vector3.Zero;
        if (_veinTarget == null) return false;
        if (!GodotObject.IsInstanceValid(_veinTarget) || IsDead) { _veinTarget = null; return false; }
        var previous = _veinTarget.GlobalPosition - GlobalPosition;
        previous.Y = 0f;
        if (previous.Length() > MineWalkRange) { direction = previous.Normalized(); return true; }
        var vein = _veinTarget;
        _veinTarget = null;
        Rotation = new Vector3(0f, Mathf.Atan2(-previous.X, -previous.Z), 0f);
        BeginMining(vein);
        return false;
    }

    /// <summary>
    /// Ignored while mining or waiting. Level and equipment are checked first, and a refusal is
    /// reported without sending anything. The three handlers are subscribed before the start
    /// request.
    /// </summary>
    private void BeginMining(OreVein vein)
    {
        if (_mineActive || _mineAnswerWait >= 0f) return;
        MineBegin refused = MiningRules.Begin(GameSession.Stats.Level, GameSession.Equipment);
        if (refused != MineBegin.Ok) { MiningUi.Report(MiningRules.Code(refused)); return; }
        _mineVein = vein;
        _mineFrom = GlobalPosition;
        _mineAnswerWait = 0f;
        MiningActions.Started += OnMineStarted;
        MiningActions.StartRefused += OnMineRefused;
        MiningActions.Resulted += OnMineResult;
        MiningActions.Start(vein.VeinId, GlobalPosition);
    }

    private void OnMineStarted(MineStartOkMsg message)
    {
        _mineAnswerWait = -1f;
        _mineActive = true;
        _mineElapsed = 0f;
        // The 0.1 floor keeps the progress division from using zero or a negative duration. The
        // first hit lands 0.2 s in, and the bar is created once and reused.
        _mineDuration = Mathf.Max(0.1f, message.Seconds);
        _mineHitTimer = 0.2f;
        _mineBar ??= MiningBar.Create(this);
        _mineBar.Begin();
    }

    /// <summary>
    /// Both a refusal and a finished result end mining with StopMining(false).
    /// </summary>
    private void OnMineRefused(string code) => StopMining(false);
    private void OnMineResult(MineResultMsg message) => StopMining(false);
}
