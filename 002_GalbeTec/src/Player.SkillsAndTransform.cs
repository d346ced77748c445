using Obverio;
using Obverio.Shared;
using Godot;

public partial class Player : CharacterBody3D
{
	/// <summary>A war objective to walk to and destroy, if any.</summary>
	public WarObjectiveNode ObjectiveTarget { get; private set; }

	/// <summary>
	/// A freed or hidden objective counts as gone, so the player stops walking to or hitting it.
	/// </summary>
	private bool ObjectiveTargetValid => ObjectiveTarget != null
		&& GodotObject.IsInstanceValid(ObjectiveTarget) && ObjectiveTarget.Visible;

	public void ClearObjectiveTarget() => ObjectiveTarget = null;

	private void BeginObjectiveAttack(WarObjectiveNode node)
	{
		// Banners cannot be attacked; offline there is no objective to attack at all.
		if (!Online.Active || IsDead || node == null || node.Type == WarObjectiveType.Flag)
			return;
		// Claiming the objective drops every other target, so only one pursuit drives movement at
		// a time.
		ObjectiveTarget = node;
		PvpTarget = null;
		_attackTarget = null;
		_pickupTarget = null;
		_npcTarget = null;
		_veinTarget = null;
		_target = null;
	}

	private void UpdateObjectiveTarget()
	{
		// Clears a stale reference before anything reads its position.
		if (ObjectiveTarget != null && !ObjectiveTargetValid)
			ObjectiveTarget = null;
		if (ObjectiveTarget == null || IsDead || HoldsRod)
			return;
		// Any key movement cancels the pursuit instead of fighting the player's input.
		if (_keyMoving)
		{
			ObjectiveTarget = null;
			return;
		}

		var delta = ObjectiveTarget.GlobalPosition - GlobalPosition;
		// Height is ignored so a raised objective still counts as in reach.
		delta.Y = 0;
		// Walks until within reach plus a 0.8 m margin; with a reach of 2 m the swing starts at
		// 2.8 m flat distance.
		if (delta.Length() > AttackReach + 0.8f)
		{
			_target = ObjectiveTarget.GlobalPosition;
			return;
		}
		_target = null;
		if (_attackCooldown <= 0)
		{
			FaceFlat(ObjectiveTarget.GlobalPosition);
			Swing();
		}
	}

	/// <summary>Uses a skill while online: starts its cooldown, shows it locally and sends it
	/// to the server, aimed at the nearest monster, comet or PvP target.</summary>
	private bool UseSkillOnline(SkillInfo skill)
	{
		if (skill.Shape == SkillShape.Buff)
		{
			if (!BuffRules.IsBuffSkill(skill))
				return false;
			if (GameSession.HasBonus(BuffBonusId(skill.Buff)))
			{
				GameSession.Chat.AddSystem(TKeys.Tr("BUFF_ACTIVE"));
				return false;
			}
			GameSession.Cooldowns.Start(skill.Id, SkillRules.Cooldown(skill, GearBonus.Total("cast_speed"),
				GameSession.Skills.Level(skill.Id)));
			_sinceCombat = 0;
			// The generic effect only plays when the model has no pose of its own for the skill.
			if (!ShowSkill(skill))
				CombatFx.SkillEffect(this, skill, skill.Color.ToGodot(), 1.6f);
			Sfx.Play("cast", 1f, 0.06f);
			Online.Send(new SkillMsg { Id = skill.Id, Yaw = Rotation.Y });
			return true;
		}

		GameSession.Cooldowns.Start(skill.Id, SkillRules.Cooldown(skill, GearBonus.Total("cast_speed"),
			GameSession.Skills.Level(skill.Id)));
		_sinceCombat = 0;
		Sfx.Play(SkillDatabase.ProjectileOf(skill.Id).HasValue ? "shot" : "cast", 1f, 0.06f);

		float reach = skill.Shape == SkillShape.Line ? skill.Range : SkillAimReach;
		// Auto-aim never looks further than 6 m, even for long projectile ranges.
		var monster = NearestMonster(Mathf.Min(reach, SkillAimReach));
		if (monster != null)
		{
			FaceFlat(monster.GlobalPosition);
			Target = monster;
		}
		PlaySkillMotion(skill);
		CombatFx.SkillEffect(this, skill, skill.Color.ToGodot(),
			skill.Shape == SkillShape.Circle ? skill.Range : skill.Range * 0.5f);

		// Only a remote monster has an id the server knows; a local one sends 0, which lets a
		// comet be tried next.
		int target = monster != null && monster.IsRemote ? monster.RemoteId : 0;
		if (target == 0)
		{
			var comet = CometForSwing(Mathf.Min(reach, SkillAimReach));
			if (comet != null)
			{
				FaceFlat(comet.GlobalPosition);
				target = comet.CometId;
			}
		}
		// A valid PvP target is applied last and overrides any monster or comet id.
		if (PvpTargetValid)
		{
			FaceFlat(PvpTarget.GlobalPosition);
			target = PvpTarget.PlayerId;
		}
		Online.Send(new SkillMsg { Id = skill.Id, Target = target, Yaw = Rotation.Y });
		return true;
	}

	/// <summary>Fires a projectile straight ahead from chest height.</summary>
	private void Launch(ProjectileSpec spec)
	{
		var forward = -GlobalTransform.Basis.Z;
		// The direction is flattened so shots fly level even when the body is tilted.
		forward.Y = 0;
		// Normalising after zeroing Y keeps the speed independent of any tilt.
		forward = forward.Normalized();
		Projectile.Launch(this, GlobalPosition + Vector3.Up * ProjectileHeight + forward * 0.8f, forward, spec);
	}

	/// <summary>The bonus id under which a buff kind is kept active.</summary>
	private static string BuffBonusId(BuffKind kind) => kind switch
	{
		BuffKind.Attack => "buff_attack",
		BuffKind.Speed => "buff_speed",
		BuffKind.Aura => "buff_aura",
		_ => "buff_defense",
	};

	private void ApplyBuff(SkillInfo skill, int level)
	{
		// One bonus id per buff kind, so a second buff of the same kind shares the id checked
		// before casting.
		string id = BuffBonusId(skill.Buff);
		GameSession.Bonuses.Add(new BonusEffect(id, skill.NameKey, skill.IconPath, skill.Color.ToGodot(),
			skill.BuffSecondsAt(level) + GameSession.Stats.LeadSkillSeconds, skill.BuffAt(level)));
	}

	/// <summary>The closest NPC within four metres, if any.</summary>
	private Npc NearestNpc()
	{
		Npc nearest = null;
		// Starts at 4 m so nothing farther is ever returned; null when no NPC is closer.
		float best = NpcKeyRange;
		foreach (var node in GetTree().GetNodesInGroup("npcs"))
		{
			if (node is not Npc npc)
				continue;
			float distance = (npc.GlobalPosition - GlobalPosition).Length();
			if (distance < best)
			{
				nearest = npc;
				best = distance;
			}
		}
		return nearest;
	}

	/// <summary>Forward speed of a skill dash while it lasts.</summary>
	private float TravelSpeed => _travelLeft > 0 ? _travelSpeed : 0;

	/// <summary>Triggers the skill's pose in the player model; <c>false</c> if the path to it
	/// is missing and the generic animation must help. Skills without their own motion show
	/// the action and the effect.</summary>
	private bool ShowSkill(SkillInfo skill)
	{
		// Reset first so a skill without a release pose never inherits the previous delay.
		_releaseDelay = 0;
		if (_animator == null)
			return false;
		// With a bow drawn, every skill but a buff is released as a shot.
		if (_animator.Stance == "Bow" && skill.Shape != SkillShape.Buff
			&& _animator.PlaySkill("Skill_Shot", true))
		{
			// Bow shots release after the draw, so the release delay is set before any early
			// return below.
			_releaseDelay = BowRelease;
			// Skills without a projectile of their own get an arrow effect.
			if (!SkillDatabase.ProjectileOf(skill.Id).HasValue)
				SkillFx.Arrow(this, skill.Color.ToGodot(), Mathf.Max(skill.Range, 4f), BowRelease, AttackMoveFactor);
			SkillFx.Orb(this, skill.Color.ToGodot(), new Vector3(0, 1.45f, -0.9f), MountAttackFactor,
				BowRelease, WhirlDelay);
			return true;
		}
		switch (skill.Id)
		{
			case "fireball":
			{
				// Returning false here lets the caller fall back to the generic effect.
				if (!_animator.PlaySkill("Skill_Bolt", false))
					return false;
				// The bolt releases 55 of 60 frames in, about 0.92 s.
				_releaseDelay = 55f / 60f;
				SkillFx.Orb(this, SkillFx.Teal, new Vector3(0.15f, 1.3f, -0.55f), 0.55f,
					WhirlDelay, WhirlSeconds);
				SkillFx.Orb(this, SkillFx.Blue, new Vector3(0, 1.3f, -1f), 1.3f, 55f/60f, AttackMoveFactor);
				return true;
			}
			case "frostnova":
			{
				if (!_animator.PlaySkill("Skill_Nova", false))
					return false;
				SkillFx.Pillar(this, SkillFx.Blue, 25f / 60f, 0.7f, 0.5f);
				SkillFx.Orb(this, SkillFx.Blue, new Vector3(0, MountAttackFactor, 0), skill.Range * FishWalkAwayDistance, 25f / 60f, 0.45f);
				SkillFx.Ring(this, SkillFx.Teal, skill.Range, 25f / 60f, 0.5f);
				SkillFx.Ring(this, SkillFx.Blue, skill.Range, 35f / 60f, MountAttackFactor);
				return true;
			}
			case "whirl":
			{
				if (!_animator.PlaySkill("Skill_Whirl", false))
					return false;
				SkillMotion.Spin(_model, WhirlDelay, WhirlSeconds, WhirlTurns,
					() => { _whirling = true; }, () => { _whirling = false; });
				SkillFx.Pillar(this, SkillFx.Blue, 12.5f/60f, 0.4f, 0.5f);
				SkillFx.Ring(this, SkillFx.Blue, skill.Range, WhirlDelay, 0.45f);
				SkillFx.Ring(this, SkillFx.Teal, skill.Range, 35f / 60f, 0.45f);
				return true;
			}
			case "aura":
			{
				if (!_animator.PlaySkill("Skill_Aura", false))
					return false;
				AddChild(WeaponFx.AuraBurst(new Color("ffb347"), new Color("ff5fa2")));
				return true;
			}
			case "warcry":
			{
				if (!_animator.PlaySkill("Skill_Rage", false))
					return false;
				SkillFx.Sparks(this, SkillFx.Blue, WhirlDelay, 1f, 0.9f);
				SkillFx.Orb(this, SkillFx.Blue, new Vector3(0, 1.2f, 0), 2.2f,70f/60f, 0.4f);
				SkillFx.Ring(this, SkillFx.Teal, 3f, 70f/60f, 0.5f);
				SkillFx.Pillar(this, SkillFx.Blue, 77.5f/60f, 0.8f, 0.75f);
				return true;
			}
			case "quake":
			{
				// Dash, then a ground effect at impact.
				if (!_animator.PlaySkill("Skill_Dash", false))
					return false;
				SkillFx.Orb(this, SkillFx.Blue, new Vector3(0, 2.1f, -0.2f), 0.7f, 0.75f, 1.5f);
				SkillFx.Streak(this, SkillFx.Blue, skill.Range, SlamDelay, 0.45f);
				SkillFx.Orb(this, SkillFx.Teal, new Vector3(0, AttackMoveFactor, -1f), 2f, SlamDelay, 0.4f);
				return true;
			}
			case "ambush":
			{
				// The body moves forward while striking.
				if (!_animator.PlaySkill("Skill_Ambush", true))
					return false;
				Travel(WhirlDelay, 0.125f, AmbushMeters);
				SkillFx.Orb(this, SkillFx.Green, new Vector3(0, 1, -1.3f), 1.6f, 0.375f, 0.35f);
				SkillFx.Ring(this, SkillFx.Green, MountSide, 0.375f, 0.35f);
				return true;
			}
			case "poison":
			{
				// The cloud rises at the release, 25 of 60 frames in.
				if (!_animator.PlaySkill("Skill_Cloud", true))
					return false;
				_releaseDelay = 25f / 60f;
				SkillFx.Cloud(this, SkillFx.Green, skill.Range * MountAttackFactor, 25f / 60f, 0.5f);
				return true;
			}
			default:
				// Skills without their own pose fall back to the generic effect.
				return false;
		}
	}

	private void Travel(float delay, float seconds, float meters)
	{
		// Offline only; a zero duration is skipped since it would divide by zero.
		if (Online.Active || seconds <= 0)
			return; // Online the server decides where the player stands.
		GetTree().CreateTimer(delay).Timeout += () =>
		{
			// A death during the delay cancels the dash.
			if (IsDead) return;
			// A 1.4 m dash over 0.125 s gives 11.2 m/s.
			_travelSpeed = meters / seconds;
			_travelLeft = seconds;
		};
	}

	private void UpdateTravel(float delta)
	{
		// Stops counting at zero or below; the dash speed then reads 0.
		if (_travelLeft > 0) _travelLeft -= delta;
	}

	// ── Transformation ────────────────────────────────────────────────
	/// <summary>Whether the body is currently in another monster's shape.</summary>
	public bool Transformed => _transformMonster.Length > 0;

	private void InitTransform()
	{
		GameSession.Transform.Changed += OnTransformChanged;
		// Called once directly so a transformation already active at start is applied.
		OnTransformChanged();

		// Test and debug: jump straight to the transformation rank.
		string rank = DebugEnv.Get("OBVERIO_TRANSFORMRANK");
		// Every rank whose label matches is set, so the last match wins.
		if (rank.Length > 0)
			for (int i = 1; i <= Transformations.MaxRank; i++)
				if (Transformations.Label(i) == rank)
					GameSession.Transform.Set(i);
		if (double.TryParse(DebugEnv.Get("OBVERIO_TRANSFORMEND"),
			System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out double untilSeconds))
			GetTree().CreateTimer(untilSeconds).Timeout += () =>
				TransformActions.TryCommand("/untransform");

		// Test and debug: begin the transformation after one second.
		string monster = DebugEnv.Get("OBVERIO_TRANSFORM");
		if (monster.Length > 0 && MonsterData.Get(monster) != null)
			GetTree().CreateTimer(1.0).Timeout += () =>
			{
				GameSession.Transform.Begin(monster, Transformations.Seconds(GameSession.Transform.Rank));
				// Duration is logged in minutes, e.g. 900 s prints as 15 min.
				GD.Print($"[TRANSFORM] {monster} Rang {GameSession.Transform.Label} Dauer "
					+ $"{GameSession.Transform.Seconds / 60.0:0.#} min Zusatzschaden "
					+ $"{GameSession.Transform.DamagePercent:0.#} %");
			};
	}

	/// <summary>Unsubscribes from the transformation feed.</summary>
	private void StopTransform()
	{
		// Must pair with the subscription in InitTransform so a freed player is not called back.
		GameSession.Transform.Changed -= OnTransformChanged;
	}

	/// <summary>Swaps its body for the other monster's <c>.glb</c>; back to the player
	/// with a null or empty monster.</summary>
	private void OnTransformChanged()
	{
		// An inactive transformation maps to the empty monster, which means the player body.
		string monster = GameSession.Transform.Active ? GameSession.Transform.Monster : "";
		// Nothing happens without a model or when the shape is unchanged, so repeated events do
		// not rebuild the body.
		if (_model == null || monster == _transformMonster)
			return;
		_transformMonster = monster;

		if (Riding)
			ToggleRide(); // Shape-shifting dismounts first.
		// Gear hangs on the old model and is detached before it is freed; the trail goes with it.
		HeroGear.Detach(_gearWeapon);
		HeroGear.Detach(_gearOffhand);
		_gearWeapon = null;
		_gearOffhand = null;
		_trail = null;

		var old = _model;
		// The facing is kept so the new body looks the same way as the old one.
		var rotation = old.Rotation;
		// Removed right away so the new model does not coexist with the old one until the queued
		// free runs.
		RemoveChild(old);
		old.QueueFree();

		if (monster != "" && MonsterData.Get(monster) is MonsterInfo m)
		{
			var instance = CharacterModel.Create(this, m.ModelPath, m.Height, false, null);
			_animator = instance.Animator;
			_model = instance.Root;
			// Monsters without a tint use white, which leaves the graded colour unchanged.
			var color = m.Tint?.ToGodot() ?? Colors.White;
			FigureStyle.Apply(_model, color * GroundContact.MonsterGrade, false, m.Detail);
			// The monster's own scale and rotation become the base values other code offsets from.
			_modelScale = _model.Scale;
			_modelRotation = _model.Rotation;
			_model.Rotation = rotation;
			_animator.SetMoving(false, false);
			Sfx.Play("boost", 1.2f, 0.06f); // The change of shape has its own sound.
			return;
		}

		// Back to the player: the plain or equipment model.
		BuildModel(WantedModelPath());
		_model.Rotation = rotation;
		_animator.SetMoving(false, false);
		RefreshGear();
		// A dead player without a death animation is laid flat by a quarter turn about X.
		if (IsDead && !_animator.PlayDeath())
			_model.Rotation = _modelRotation + new Vector3(Mathf.Pi * 0.5f, 0, 0);
	}

	/// <summary>Chat feedback for violated transformation conditions.</summary>
	private static void TransformBlocked()
	{
		TransformActions.Report("transform_blocked");
	}
}
