/*
 * Drives the hero's mount, movement, click targeting, PvP chase, rescue and skill casting. Input
 * handlers such as MoveToMouse set one of several goal fields (_target, _attackTarget,
 * _pickupTarget, _npcTarget, _veinTarget), and most setters clear the others. Each physics frame,
 * ReadMoveDirection turns either the keys or the leading goal into a direction, which
 * _PhysicsProcess scales by the speed factors. Online, riding and rescue are only requested from
 * the server, and the local state follows later, for riding through ApplyMountState. The mount
 * node in _mount is shared by calling, riding and dismissing, and each of these checks that the
 * node is still valid before using it.
 */
using Obverio.Shared;
using Godot;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 3D-Held: WASD wie 2018/2021, Linksklick auf ein Monster lässt ihn hinwandern und angreifen.
/// </summary>
public partial class Player : CharacterBody3D
{
    /// <summary>
    /// When tell is true, the cancel goes out if mining is active or an answer is pending
    /// (_mineAnswerWait at or above zero), but the chat line appears only for active mining. The
    /// handlers are unsubscribed and the state is reset in every case, and removing a handler that
    /// was never added does nothing in C#, so repeated calls are harmless.
    /// </summary>
    private void StopMining(bool tell)
    {
        if (tell && (_mineActive || _mineAnswerWait >= 0))
        {
            MiningActions.Cancel();
            if (_mineActive) GameSession.Chat.AddSystem(TKeys.Tr("MINE_CANCELLED"));
        }
        MiningActions.Started -= OnMineStarted;
        MiningActions.StartRefused -= OnMineRefused;
        MiningActions.Resulted -= OnMineResult;
        _mineActive = false;
        _mineAnswerWait = -1f;
        _mineVein = null;
        _mineBar?.End();
    }

    /// <summary>
    /// Becomes true only in StartRiding and false only in Dismount. Those two methods also add and
    /// remove the model's seat lift, so the flag and the lift must change together.
    /// </summary>
    public bool Riding { get; private set; }

    /// <summary>Item id of the called mount; empty while none is called.</summary>
    public string MountId { get; private set; } = string.Empty;

    // Reiten und Speed-Boost beschleunigen.
    private float MoveSpeedFactor => (Riding ? MountSpeedFactor : 1f) * BoostRules.SpeedFactor(GameSession.Boosts);

    /// <summary>Reittier rufen: es steht neben dem Helden, ohne dass er aufsteigt.</summary>
    public void CallMount(string mountId)
    {
        // A call is refused while dead or riding, so the mount the hero sits on is never replaced
        // under him. Transformed heroes get the blocked notice instead.
        if (IsDead || Riding) return;
        if (Transformed) { TransformBlocked(); return; }
        var item = ItemDatabase.Get(mountId);
        if (item == null || !GameSession.Mounts.IsUnlocked(mountId)) return;
        // Items without a model fall back to the default horse model.
        string model = string.IsNullOrEmpty(item.Model) ? "res://assets/mounts/pferd.glb" : item.Model;
        // A living mount is reused only if it already has the wanted model. Otherwise it is freed
        // and a new one is created below.
        if (_mount != null && GodotObject.IsInstanceValid(_mount) && _mount.ModelPath != model)
        {
            _mount.QueueFree();
            _mount = null;
        }
        if (_mount == null || !GodotObject.IsInstanceValid(_mount))
            _mount = HeroMount.Create(GetParent(), model);
        MountId = mountId;
        // Placed MountSide units along the hero's local X axis and turned to his yaw. Dismount
        // shifts the hero the other way along the same axis.
        _mount.StandAt(GetParent(), GlobalPosition + GlobalBasis.X * MountSide, Rotation.Y);
        _mount.Follow(this);
    }

    public void DismissMount()
    {
        // Dismissing is refused while riding, which keeps _mount set for Dismount, since Dismount
        // dereferences it without a check.
        if (Riding) return;
        if (_mount != null && GodotObject.IsInstanceValid(_mount)) _mount.QueueFree();
        _mount = null;
        MountId = string.Empty;
    }

    private void ToggleRide()
    {
        if (IsDead || GameInput.Blocked) return;
        if (Transformed && !Riding) { TransformBlocked(); return; }
        if (Riding)
        {
            // Online, both getting off (empty id) and getting on only send a request. The actual
            // change arrives through ApplyMountState.
            if (Online.Active) { Online.Send(new MountRideMsg { Id = string.Empty }); return; }
            Dismount();
            return;
        }
        if (_mount == null || !GodotObject.IsInstanceValid(_mount))
        {
            GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_NONE"));
            return;
        }
        // Any result other than Ok gets the same chat message, whatever the reason.
        if (MountRules.CanRide(GameSession.Mounts, MountId) != MountResult.Ok)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_NO_TIME"));
            return;
        }
        // Only the horizontal distance counts, so a mount standing higher or lower on a slope is
        // still in reach.
        var gap = _mount.GlobalPosition - GlobalPosition;
        gap.Y = 0;
        if (gap.Length() > MountReach)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_TOO_FAR"));
            return;
        }
        if (Online.Active) { Online.Send(new MountRideMsg { Id = MountId }); return; }
        StartRiding();
    }

    /// <summary>
    /// The hero moves onto the mount's X/Z but keeps his own height, and takes the mount's facing.
    /// The lift is stored so Dismount can remove exactly the same amount. Old walk and attack goals
    /// are cleared so the rider does not go on toward them.
    /// </summary>
    private void StartRiding()
    {
        if (Riding || _mount == null || !GodotObject.IsInstanceValid(_mount)) return;
        float facing = _mount.GlobalRotation.Y;
        GlobalPosition = new Vector3(_mount.GlobalPosition.X, GlobalPosition.Y, _mount.GlobalPosition.Z);
        Rotation = new Vector3(0, facing, 0);
        _mount.Carry(this);
        _seatLift = _mount.RiderLift(HeroHeight, _model);
        _model.Position += Vector3.Up * _seatLift;
        _animator.MountKey = _mount.Key;
        _animator.Mounted = true;
        Riding = true;
        _target = null;
        _attackTarget = null;
    }

    /// <summary>Server-Zustand anwenden: Reittier-Id = aufsitzen, leer = absteigen.</summary>
    public void ApplyMountState(string riding)
    {
        // A non-empty id while on foot first calls the mount if it is missing or a different one.
        // CallMount can still refuse (locked, transformed), and StartRiding then returns without a
        // mount. A different id while already riding, or empty while on foot, changes nothing.
        if (riding.Length > 0 && !Riding)
        {
            if (_mount == null || !GodotObject.IsInstanceValid(_mount) || MountId != riding) CallMount(riding);
            StartRiding();
        }
        else if (riding.Length == 0 && Riding) Dismount();
    }

    /// <summary>
    /// The flag goes off first, so the DismissMount guard no longer blocks. The mount is left where
    /// the hero stood, and he steps 0.7 × MountSide to the side opposite CallMount's placement, so
    /// the two do not overlap.
    /// </summary>
    private void Dismount()
    {
        Riding = false;
        _animator.Mounted = false;
        _model.Position -= Vector3.Up * _seatLift;
        _mount!.StandAt(GetParent(), GlobalPosition, Rotation.Y);
        GlobalPosition = GlobalPosition - GlobalBasis.X * MountSide * 0.7f;
        _mount.Follow(this);
    }

    private void UpdateMount(bool moving, float delta)
    {
        // The mount's walk and head-down animations mirror the hero's walking and attack state
        // each physics frame.
        if (!Riding || !GodotObject.IsInstanceValid(_mount)) return;
        _mount.SetMoving(moving);
        _mount.SetHeadDown(_animator is { Attacking: true });
        // Ride time is drained locally only offline. Once Drain reports true, the hero dismounts
        // in the same frame and gets the time-over message.
        if (!Online.Active && GameSession.Mounts.Drain(MountId, delta))
        {
            Dismount();
            GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_TIME_OVER"));
        }
    }

    private void GrantMountItem()
    {
        // Debug switch: a non-empty OBVERIO_MOUNT calls a mount one second later
        // (OBVERIO_MOUNTITEM overrides the item). Any value other than "1" also mounts, and
        // "attack" additionally plays an attack.
        string test = DebugEnv.Get("OBVERIO_MOUNT");
        if (test.Length > 0)
        {
            string testItem = DebugEnv.Get("OBVERIO_MOUNTITEM");
            GetTree().CreateTimer(1.0).Timeout += () =>
            {
                CallMount(testItem.Length > 0 ? testItem : MountItemId);
                if (test != "1") ToggleRide();
                if (test == "attack") _animator.PlayAttack(MountAttackFactor);
            };
        }
    }

    public override void _Notification(int what)
    {
        // Any of these four application or window focus notifications releases the held actions.
        const long appFocusOut = 2017, appFocusIn = 2016, windowFocusOut = 1005, windowFocusIn = 1004;
        if (what == appFocusOut || what == appFocusIn || what == windowFocusOut || what == windowFocusIn)
            ReleaseMovementInput();
    }

    /// <summary>Fokuswechsel: laufende Richtungstasten loslassen, sonst wandert der Held weiter.</summary>
    private static void ReleaseMovementInput()
    {
        // Camera turns and attack are released too, not only walking, so none of them keeps
        // repeating after focus returns.
        foreach (var action in new[] { "move_forward", "move_back", "move_left", "move_right",
                                       "camera_left", "camera_right", "camera_pitch_up", "camera_pitch_down", "attack" })
            Godot.Input.ActionRelease(action);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // The mount toggle is checked first. Mouse buttons and right-drag are only handled when
        // the event is not that action.
        if (@event.IsActionPressed("mount_toggle")) ToggleRide();
        else if (@event is InputEventMouseButton button)
        {
            // Linksklick läuft hin; bei Touch entscheidet erst das Loslassen nahe am Auflegepunkt,
            // damit Ziehen nicht als Tippen zählt.
            if (button is { ButtonIndex: MouseButton.Left, Pressed: true })
                _pressPosition = button.Position;
            // On touch devices a click counts on release, and only if the pointer moved less than
            // TapDistance from _pressPosition. With a mouse it counts on press. The wheel moves
            // the zoom target one unit, clamped to MinDistance..MaxDistance, and _Process smooths
            // toward it.
            if (button is { ButtonIndex: MouseButton.Left, Pressed: false }
                && TouchControls.IsAvailable && button.Position.DistanceTo(_pressPosition) < TapDistance)
                MoveToMouse();
            else if (button is { ButtonIndex: MouseButton.Left, Pressed: true } && !TouchControls.IsAvailable)
                MoveToMouse();
            else if (button is { ButtonIndex: MouseButton.WheelUp, Pressed: true })
                _distanceTarget = Mathf.Clamp(_distanceTarget - 1f, MinDistance, MaxDistance);
            else if (button is { ButtonIndex: MouseButton.WheelDown, Pressed: true })
                _distanceTarget = Mathf.Clamp(_distanceTarget + 1f, MinDistance, MaxDistance);
        }
        else if (@event is InputEventMouseMotion motion && motion.ButtonMask.HasFlag(MouseButtonMask.Right))
        {
            // Right-drag turns the camera. Pitch is clamped, yaw is not.
            _yaw -= motion.Relative.X * MouseSensitivity;
            _pitch = Mathf.Clamp(_pitch - motion.Relative.Y * MouseSensitivity, MinPitch, MaxPitch);
        }
    }

    public override void _Process(double delta)
    {
        // Combat, fishing, mining and burn are updated before the camera, so the camera and rings
        // see this frame's state.
        float dt = (float)delta;
        UpdateCombat(dt);
        UpdateFishing(dt);
        UpdateMining(dt);
        UpdateBurn(dt);

        // Frame-rate independent smoothing: the fraction 1 − e^(−k·dt) means two half-length
        // frames cover the same share of the gap as one full frame, because e^(−k·dt/2) squared
        // equals e^(−k·dt).
        _distance = Mathf.Lerp(_distance, _distanceTarget, 1f - Mathf.Exp(-ZoomSmoothing * dt));
        if (!GameInput.Blocked)
        {
            // Keyboard camera turning is scaled by dt and is skipped while text input blocks the
            // game keys.
            _yaw -= Input.GetAxis("camera_left", "camera_right") * CameraTurnSpeed * dt;
            _pitch = Mathf.Clamp(_pitch + Input.GetAxis("camera_pitch_down", "camera_pitch_up") * CameraTurnSpeed * dt,
                                  MinPitch, MaxPitch);
        }
        UpdateCamera();
        UpdateTargetRing();
        UpdateAura();
        // Spur hinter der Klinge: nur während Wirbel oder Schwung.
        if (_trail != null && GodotObject.IsInstanceValid(_trail))
            _trail.Active = _whirling || (_animator is { Swinging: true });
    }

    public override void _PhysicsProcess(double delta)
    {
        var velocity = Velocity;
        // Vertical speed resets on the floor and otherwise accumulates gravity each physics frame.
        velocity.Y = IsOnFloor() ? 0f : velocity.Y - Gravity * (float)delta;

        // While dead or stunned, ReadMoveDirection is not called at all, so click goals are
        // neither advanced nor cleared.
        var direction = IsDead || EffectsClient.Stunned ? Vector3.Zero : ReadMoveDirection();

        // Im Schwung nur gebremst weiterlaufen, beritten gar nicht.
        float swingMove = _animator?.Attacking == true ? (Riding ? 0f : AttackMoveFactor) : 1f;
        // All factors multiply. For example, walking at boost factor 1.2 with SlowFactor 0.5 gives
        // 0.6 × Speed, and any factor of 0 (such as riding during a swing) stops walking.
        var walk = direction * Speed * GameSession.SpeedMultiplier * MoveSpeedFactor * swingMove
                   * EffectsClient.SlowFactor * EffectsClient.BuffMoveFactor;

        // Turning only happens for a real direction, so standing still keeps the current facing.
        if (direction.LengthSquared() > 0.0001f)
        {
            // Nur um Y drehen, weich zur Laufrichtung hin.
            float yaw = Mathf.LerpAngle(Rotation.Y, Mathf.Atan2(-direction.X, -direction.Z), TurnSpeed * (float)delta);
            // Atan2(−x, −z) is the yaw at which the hero's forward (−Z) points along the
            // direction, and LerpAngle turns along the shorter way.
            Rotation = new Vector3(0, yaw, 0);
        }

        UpdateTravel((float)delta);
        // The swing lunge and travel speed push along the hero's forward axis even with no walk
        // input. They add to the walk on X/Z.
        var lunge = _animator == null || IsDead ? Vector3.Zero
            : -GlobalBasis.Z * (_animator.SwingMomentum + TravelSpeed);
        velocity.X = walk.X + lunge.X;
        velocity.Z = walk.Z + lunge.Z;
        Velocity = velocity;
        var before = GlobalPosition;
        // If prediction is active, the position after sliding is passed with the position before
        // it to Constrain, and the result replaces it.
        MoveAndSlide();
        if (WalkPrediction.Active)
            GlobalPosition = WalkPrediction.Constrain(before, GlobalPosition);
        // The mount receives the same moving flag as the animator, with the same 0.01 threshold on
        // the walk vector.
        _animator?.SetMoving(walk.LengthSquared() > 0.01f);
        UpdateMount(walk.LengthSquared() > 0.01f, (float)delta);
    }

    /// <summary>WASD im 2021-Stil: Kamera-richtungsgebunden (A/D kurven mit der Blickrichtung).</summary>
    private Vector3 ReadMoveDirection()
    {
        // Während Text geschrieben wird, dürfen die Buchstabentasten die Figur nicht wandern lassen.
        var keys = GameInput.Blocked
            ? Vector2.Zero
            : Input.GetVector("move_left", "move_right", "move_forward", "move_back");
        // Any movement key overrides and clears every click goal, including the comet target, so
        // keys always take over from clicking.
        _keyMoving = keys.LengthSquared() > 0;
        if (_keyMoving)
        {
            _target = null;
            _attackTarget = null;
            _pickupTarget = null;
            _npcTarget = null;
            _veinTarget = null;
            CometTarget = null;
            var keyInput = new Vector3(keys.X, 0, keys.Y);
            // The key vector is turned by the camera yaw, so "forward" follows the camera, not the
            // hero.
            return keyInput.Rotated(Vector3.Up, _yaw);
        }

        // Goal priority each frame: NPC, ore vein, pickup, attack target, then plain point. Each
        // helper returns false when it has nothing to walk toward, so the next one gets a turn.
        if (TryWalkToNpc(out var npcStep)) return npcStep;
        if (TryWalkToVein(out var veinStep)) return veinStep;

        if (_pickupTarget != null)
        {
            // A drop that is gone or being freed is forgotten, and the hero falls through to the
            // next goal.
            if (!GodotObject.IsInstanceValid(_pickupTarget) || _pickupTarget.IsQueuedForDeletion())
                _pickupTarget = null;
            else
            {
                var toDrop = _pickupTarget.GlobalPosition - GlobalPosition;
                toDrop.Y = 0;
                // Walks until within PickupWalkRange horizontally, then collects in this same
                // frame.
                if (toDrop.Length() > PickupWalkRange) return toDrop.Normalized();
                Collect(_pickupTarget); // nah genug: aufheben
                _pickupTarget = null;
            }
        }

        if (_attackTarget != null)
        {
            // Dead or freed targets are dropped, so a kill ends the chase without further clicks.
            if (!GodotObject.IsInstanceValid(_attackTarget) || !_attackTarget.IsAlive)
                _attackTarget = null;
            else
            {
                var toTarget = _attackTarget.GlobalPosition - GlobalPosition;
                toTarget.Y = 0;
                // Outside AttackReach the hero walks. Inside it he stays put and only turns part
                // of the way (AttackMoveFactor) toward the target each frame.
                if (toTarget.Length() > AttackReach)
                {
                    return toTarget.Normalized();
                }

                // In Reichweite des Schlags: stehen bleiben und dem Ziel zugewandt angreifen.
                Rotation = new Vector3(0, Mathf.LerpAngle(Rotation.Y,
                    Mathf.Atan2(-toTarget.X, -toTarget.Z), AttackMoveFactor), 0);
                // TryAttack runs every frame in reach, and zero movement is returned so the hero
                // holds position.
                TryAttack();
                return Vector3.Zero;
            }
        }

        if (_target is { } point)
        {
            var toPoint = point - GlobalPosition;
            toPoint.Y = 0;
            // Within 0.2 units the point counts as reached and is cleared, which keeps the hero
            // from jittering around it.
            if (toPoint.Length() < 0.2f)
            {
                _target = null;
                return Vector3.Zero;
            }
            return toPoint.Normalized();
        }
        return Vector3.Zero;
    }

    /// <summary>
    /// The vein goal is not cleared here, but TryWalkToNpc runs before the vein in
    /// ReadMoveDirection, so the NPC still leads.
    /// </summary>
    public void GoToNpc(Npc npc)
    {
        _npcTarget = npc;
        _attackTarget = null;
        _pickupTarget = null;
        _target = null;
    }

    /// <summary>
    /// Also sets Target, the shown selection, unlike a plain walk goal.
    /// </summary>
    public void AttackMonster(Monster monster)
    {
        _attackTarget = monster;
        Target = monster;
        _target = null;
        _pickupTarget = null;
        _npcTarget = null;
    }

    /// <summary>Momentzustand für die Sonde - nur lesen, nichts verändert.</summary>
    public string ProbeGoal =>
        _attackTarget != null && GodotObject.IsInstanceValid(_attackTarget)
            ? $"Monster {_attackTarget.RemoteId} bei {_attackTarget.GlobalPosition.X:0.0}/{_attackTarget.GlobalPosition.Z:0.0}"
              + $" Abstand {(_attackTarget.GlobalPosition - GlobalPosition).Length():0.0} (Reichweite {AttackReach:0.0})"
              + $" Schlag {(_animator is { Attacking: true } ? "ja" : "nein")}"
            : _target is { } p ? $"Punkt {p.X:0.0}/{p.Z:0.0}" : "kein Ziel";

    /// <summary>
    /// Read-only status line: HP, life, slope, height, floor and wall contact, speed, each speed
    /// factor, stun and input block, and the first slide collider's name if any.
    /// </summary>
    public string ProbeState =>
        $"TP {GameSession.Stats.Hp}/{GameSession.Stats.MaxHp}" +
        $" {(IsDead ? "TOT" : "lebt")}" +
        $" Hang {ProbeSlope():0}° Y {GlobalPosition.Y:0.00}" +
        $" Boden {(IsOnFloor() ? "ja" : "nein")}" +
        $" Wand {(IsOnWall() ? "ja" : "nein")}" +
        $" Tempo {Velocity.Length():0.0}" +
        $" Faktoren {GameSession.SpeedMultiplier:0.00}/{MoveSpeedFactor:0.00}/{EffectsClient.SlowFactor:0.00}/{EffectsClient.BuffMoveFactor:0.00}" +
        $" betäubt {(EffectsClient.Stunned ? "ja" : "nein")} gesperrt {(GameInput.Blocked ? "ja" : "nein")}" +
        $" Kollisionen {GetSlideCollisionCount()}{(GetSlideCollisionCount() > 0 ? $" mit {(GetSlideCollision(0).GetCollider(0) as Node)?.Name}" : "")}";

    /// <summary>Höhenunterschied unter den Füßen in Grad, aus vier Nachbarpunkten.</summary>
    private float ProbeSlope()
    {
        // Samples the terrain one unit to each side. Since the step is 1, atan of the largest
        // height difference is the slope angle: a 1-unit rise gives 45°, no terrain gives 0.
        var terrain = WorldMap.Current?.Terrain;
        if (terrain == null) return 0f;
        float h0 = TerrainBuilder.HeightAt(terrain, GlobalPosition);
        float maxDiff = 0f;
        foreach (var dir in new[] { Vector3.Right, Vector3.Left, Vector3.Forward, Vector3.Back })
            maxDiff = Mathf.Max(maxDiff, Mathf.Abs(TerrainBuilder.HeightAt(terrain, GlobalPosition + dir) - h0));
        return Mathf.RadToDeg(Mathf.Atan(maxDiff));
    }

    /// <summary>
    /// Only a point goal or a living attack target count. NPC, pickup and vein goals do not.
    /// </summary>
    public bool HasClickGoal => _target != null
        || (_attackTarget != null && GodotObject.IsInstanceValid(_attackTarget) && _attackTarget.IsAlive);

    /// <summary>Zum Punkt gehen.</summary>
    public void WalkTo(Vector3 point)
    {
        // A point goal replaces monster, pickup and NPC goals, but not the vein goal.
        _target = point;
        _attackTarget = null;
        _pickupTarget = null;
        _npcTarget = null;
    }

    /// <summary>Linksklick: Raycast zur Maus; Monster = aufs Ziel gehen, sonst Punkt anlaufen.</summary>
    private void MoveToMouse()
    {
        // The ray runs 300 units from the camera through the cursor, so anything farther is not
        // clickable.
        var mouse = GetViewport().GetMousePosition();
        var origin = _camera.ProjectRayOrigin(mouse);
        var end = origin + _camera.ProjectRayNormal(mouse) * 300f;

        // Erst die anklickbaren Objekte, ohne Treffer dann der Boden.
        var query = PhysicsRayQueryParameters3D.Create(origin, end, 478u);
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        if (hit.Count == 0)
            hit = GetWorld3D().DirectSpaceState.IntersectRay(
                PhysicsRayQueryParameters3D.Create(origin, end, 1u));
        if (hit.Count == 0 || IsDead) return;

        // The game object is taken as the parent of the collider node that was hit.
        var collider = hit["collider"].As<Node>()?.GetParent();
        // Clicking anything except a remote player ends the PvP chase.
        if (collider is not RemotePlayer) PvpTarget = null;
        if (collider is WarObjectiveNode objectiveNode) { BeginObjectiveAttack(objectiveNode); return; }
        ObjectiveTarget = null;
        CometTarget = null;
        if (collider is Comet comet) { BeginCometAttack(comet); return; }
        // A vein click clears the other goals. Any non-vein click sets _veinTarget to null here.
        _veinTarget = collider as OreVein;
        if (_veinTarget != null)
        {
            _attackTarget = null;
            _pickupTarget = null;
            _npcTarget = null;
            _target = null;
            return;
        }
        // A dead monster falls through all the other checks and ends as a plain walk to the hit
        // point.
        if (collider is Monster monster && monster.IsAlive)
        {
            _npcTarget = null;
            _attackTarget = monster;
            Target = monster;
            _target = null;
            _pickupTarget = null;
            return;
        }
        // A remote player is selected and gets a menu, but walk and attack goals stay as they
        // were.
        if (collider is RemotePlayer other) { _selected = other; PlayerMenu.Open(other, mouse); return; }
        if (collider is Npc npc)
        {
            _selected = npc;
            _npcTarget = npc;
            _attackTarget = null;
            _pickupTarget = null;
            _target = null;
            return;
        }
        if (collider is GroundItem drop)
        {
            _pickupTarget = drop;
            drop.RevealName();
            _npcTarget = null;
            _attackTarget = null;
            _target = null;
            return;
        }
        _attackTarget = null;
        _pickupTarget = null;
        _npcTarget = null;
        _selected = null;
        // The final case walks to the hit position and clears the selection.
        _target = (Vector3)hit["position"];
    }

    /// <summary>Gegenspieler als Ziel merken - laufen, in Reichweite angreifen, dauerhaft nachsetzen.</summary>
    public RemotePlayer? PvpTarget { get; private set; }

    /// <summary>
    /// The target can be freed while still referenced, so validity is checked before each use.
    /// </summary>
    private bool PvpTargetValid => PvpTarget != null && GodotObject.IsInstanceValid(PvpTarget);

    /// <summary>
    /// PvP chasing is online only and replaces all other goals.
    /// </summary>
    public void AttackPlayer(RemotePlayer target)
    {
        if (!Online.Active || IsDead || target == null) return;
        PvpTarget = target;
        _attackTarget = null;
        _pickupTarget = null;
        _npcTarget = null;
        _target = null;
    }

    public void ClearPvpTarget() => PvpTarget = null;

    /// <summary>
    /// Chases by setting the point goal to the target's current position on every call. It stops at
    /// AttackReach − AttackMoveFactor, slightly inside reach (with reach 2 and factor 0.5, at 1.5),
    /// then swings whenever the cooldown is done. Key movement cancels the chase, and holding a rod
    /// pauses it.
    /// </summary>
    private void UpdatePvpTarget()
    {
        if (PvpTarget != null && !PvpTargetValid) PvpTarget = null;
        if (PvpTarget == null || IsDead || HoldsRod) return;
        if (_keyMoving) { PvpTarget = null; return; }
        var toTarget = PvpTarget.GlobalPosition - GlobalPosition;
        toTarget.Y = 0;
        if (toTarget.Length() > AttackReach - AttackMoveFactor)
        {
            _target = PvpTarget.GlobalPosition;
            return;
        }
        _target = null;
        if (_attackCooldown <= 0f)
        {
            FaceFlat(PvpTarget.GlobalPosition);
            Swing();
        }
    }

    /// <summary>
    /// Rettung: online fragt der Server; offline erst nach 5 s ohne Kampf, dann zählt der
    /// folgende Tod als Rettung statt Respawn.
    /// </summary>
    public void Rescue()
    {
        // Offline rescue needs at least 5 s without combat, then deals the hero's full current HP
        // as damage. _rescueDeath marks the resulting death as a rescue.
        if (IsDead) return;
        if (Online.Active) { Online.Send(new RescueMsg()); return; }
        if (_sinceCombat < 5.0f)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("RESCUE_COMBAT"));
            return;
        }
        _rescueDeath = true;
        ApplyDamage(GameSession.Stats.Hp, new Color("ffffff"));
    }

    /// <summary>
    /// Maps server rescue codes to texts. Unknown codes give null.
    /// </summary>
    public static string? RescueText(string code) => code switch
    {
        "rescue_combat" => TKeys.Tr("RESCUE_COMBAT"),
        "rescue_busy" => TKeys.Tr("RESCUE_BUSY"),
        _ => null,
    };

    private void AddContactShadow()
    {
        // Diagnoseschalter: ohne Bodenschatten unter dem Helden.
        if (DebugEnv.Get("OBVERIO_NOHEROSHADOW") == "1") return;
        // The shadow is raised 0.03 units above the hero's origin and added as a regular,
        // non-internal child.
        var shadow = GroundContact.CreateShadow(ShadowSize);
        shadow.Position = new Vector3(0f, 0.03f, 0f);
        AddChild(shadow, false, Node.InternalMode.Disabled);
    }

    /// <summary>Läuft zum Gesprächspartner und spricht ihn in Reichweite an.</summary>
    private bool TryWalkToNpc(out Vector3 direction)
    {
        // Returns true only while still walking. On arrival the goal is cleared before Interact
        // runs, so the talk happens once and the method returns false, letting later goals decide
        // this frame.
        direction = Vector3.Zero;
        if (_npcTarget == null) return false;
        if (!GodotObject.IsInstanceValid(_npcTarget))
        {
            _npcTarget = null;
            return false;
        }

        var to = _npcTarget.GlobalPosition - GlobalPosition;
        to.Y = 0;
        if (to.Length() > NpcInteractRange)
        {
            direction = to.Normalized();
            return true;
        }

        FaceFlat(_npcTarget.GlobalPosition);
        var npc = _npcTarget;
        _npcTarget = null;
        npc.Interact();
        return false;
    }

    private static void GrantStarterSkills()
    {
        // Startfertigkeiten nur im alten Modus.
        if (!GameSession.LegacyStarterSkills) return;
        // Starter skills go into the skill book first, then missing ones are placed on a quick
        // slot.
        GameSession.Skills.GrantStarters(GameSession.Class);
        // Jede noch fehlende Startfertigkeit auf den ersten freien sichtbaren Platz legen.
        foreach (var id in SkillBook.StarterSkills(GameSession.Class))
        {
            int target = -1;
            // Unknown skill ids start as "has", so they are never placed. All 16 slots are scanned
            // for the id, but only 0–7 are candidates. Scanning downward leaves target at the
            // lowest empty one, e.g. with slots 3 and 5 empty it ends at 3.
            bool has = SkillDatabase.Get(id) == null;
            for (int i = 15; i >= 0; i--)
            {
                var existing = GameSession.QuickSlots[i];
                has |= existing?.Id == id;
                target = existing == null && i < 8 ? i : target;
            }
            if (!has && target >= 0)
                GameSession.QuickSlots.Set(target, new QuickEntry(QuickKind.Skill, id));
        }
    }

    private void PlaySkillMotion(SkillInfo skill)
    {
        // The generic lunge plays only when no dedicated skill visual was shown and the skill is
        // not a buff.
        if (ShowSkill(skill) || skill.Shape == SkillShape.Buff) return;
        CombatFx.Lunge(_model);
    }

    /// <summary>Quickslot-Taste ausführen: Gegenstand benutzen oder Fertigkeit wirken.</summary>
    public void UseQuickSlot(int index)
    {
        // Valid slots are 0–15. Empty slots do nothing, items are used by id, and skills go
        // through UseSkill.
        if (IsDead || index < 0 || index >= 16) return;
        var entry = GameSession.QuickSlots[index];
        if (entry == null) return;
        if (entry.Kind == QuickKind.Item) { ItemActions.UseItemById(entry.Id); return; }
        var skill = SkillDatabase.Get(entry.Id);
        if (skill != null) UseSkill(skill);
    }

    /// <summary>Fertigkeit verwenden - online über den Server, offline direkt.</summary>
    public bool UseSkill(SkillInfo skill)
    {
        int level = GameSession.Skills.Level(skill.Id);
        // An unlearned skill (level 0) or one still on cooldown fails without any message. The
        // later checks each post a reason.
        if (IsDead || level == 0 || GameSession.Cooldowns.Remaining(skill.Id) > 0f) return false;
        if (Transformed) { TransformBlocked(); return false; }
        if (Riding) { GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_NO_SKILL")); return false; }
        if (EffectsClient.Stunned) { GameSession.Chat.AddSystem(TKeys.Tr("STATUS_STUNNED")); return false; }
        if (skill.Placeholder) { GameSession.Chat.AddSystem(TKeys.Tr("SKILL_LV_PLACEHOLDER")); return false; }
        // The shield drops before the online branch, so it is lost online and offline alike, even
        // if the cast later fails for lack of SP.
        _shield = 0f; // Schild fällt beim Wirken weg
        if (Online.Active) return UseSkillOnline(skill);
        var stats = GameSession.Stats;
        // SP is spent before the cooldown starts, so a failed payment starts no cooldown and
        // resets no combat timer.
        if (!stats.TrySpendSp(skill.SpCostAt(level)))
        {
            CombatFx.FloatingText(this, TKeys.Tr("SKILL_NO_MANA"), new Color("6fb0ff"), 2.06f, 0.006f);
            return false;
        }
        // The cooldown depends on level and the total cast_speed gear bonus.
        GameSession.Cooldowns.Start(skill.Id, SkillRules.Cooldown(
            skill, GearBonus.Total("cast_speed"), level));
        _sinceCombat = 0f;
        Sfx.Play(SkillDatabase.ProjectileOf(skill.Id) != null ? "shot" : "cast", 1f, 0.06f);

        if (skill.Shape == SkillShape.Buff)
        {
            ApplyBuff(skill, level);
            if (!ShowSkill(skill)) CombatFx.SkillEffect(this, skill, GameBootstrap.ToGodot(skill.Color), 1.6f);
            return true;
        }

        // Line skills aim up to their own range, all others up to SkillAimReach, and both are
        // capped at SkillAimReach. A found monster becomes the facing and the selection.
        float castRange = skill.Shape == SkillShape.Line ? skill.Range : SkillAimReach;
        var target = NearestMonster(Mathf.Min(castRange, SkillAimReach));
        if (target != null) { FaceFlat(target.GlobalPosition); Target = target; }

        PlaySkillMotion(skill);
        float damage = SkillRules.DamageFactor(GameSession.AttackMultiplier, skill, level);

        // Geschosssprüche fliegen als Projektil; mit Verzögerung erst nach dem Ausholen.
        if (SkillDatabase.ProjectileOf(skill.Id) is var shot && shot != null)
        {
            // The projectile carries the computed damage. With a release delay, it launches only
            // if the hero is still alive when the timer fires.
            var spec = new ProjectileSpec(shot.Value.speed, skill.Range, damage, shot.Value.pierce, shot.Value.splash,
                                          GameBootstrap.ToGodot(skill.Color), AttackMoveFactor);
            if (_releaseDelay > 0f)
                GetTree().CreateTimer(_releaseDelay).Timeout += () => { if (!IsDead) Launch(spec); };
            else
                Launch(spec);
            return true;
        }

        // The visual radius is the full range for line skills and half the range for other shapes.
        CombatFx.SkillEffect(this, skill, GameBootstrap.ToGodot(skill.Color), skill.Shape == SkillShape.Line ? skill.Range : skill.Range * 0.5f);
        // Monster positions are turned into the hero's local frame, so the shape test follows his
        // facing.
        var inverse = GlobalTransform.AffineInverse();
        int dealt = 0;
        // Hits are gathered before any damage, so every monster is tested against the same state.
        var hit = new List<Monster>();
        foreach (var monster in Monster.All)
        {
            var local = inverse * monster.GlobalPosition;
            if (monster.IsAlive && HitShapes.InSkillShape(skill, local.X, local.Z, monster.HitRadius))
                hit.Add(monster);
        }
        foreach (var monster in hit) dealt += HitMonster(monster, damage, true);
        // Drain healing is based on the total damage dealt by this cast, and nothing is shown when
        // it is zero.
        int heal = SkillRules.DrainHeal(dealt, skill.Drain);
        if (heal > 0)
        {
            stats.Heal(heal);
            CombatFx.FloatingText(this, $"+{heal}", new Color("6fe06f"), 1.86f, 0.006f);
        }
        return true;
    }
}
