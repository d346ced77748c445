namespace Obverio.Server.Games;

/// <summary>Rust-style fishing minigame: wait for a bite, then track the cursor inside the zone until progress fills or empties.</summary>
public sealed class FishingGame
{
	public const float MinBiteSeconds = 3f;
	public const float MaxBiteSeconds = 8f;
	public const float BiteWindowSeconds = 2f;
	const float ZoneRetargetMin = 0.7f;
	const float ZoneRetargetMax = 1.8f;
	public const float StartProgress = 0.3f;
	IRandom _random = null!;
	FishingDifficulty _difficulty = null!;
	float _timer;
	float _zoneTarget;
	float _zoneTimer;
	bool _wasHolding;

	/// <summary>Cursor position on the bar, 0 (bottom) to 1 (top).</summary>
	public float Cursor { get; private set; }

	/// <summary>Center of the catch zone, 0 (bottom) to 1 (top).</summary>
	public float ZoneCenter { get; private set; }

	/// <summary>Catch zone height as a fraction of the bar.</summary>
	public float ZoneSize => _difficulty?.ZoneSize ?? 0.3f;

	/// <summary>Catch progress, 0 to 1; reaching 1 catches the fish.</summary>
	public float Progress { get; private set; }

	/// <summary>Time spent reeling.</summary>
	public float Elapsed { get; private set; }

	/// <summary>True when the angler pulled before a bite.</summary>
	public bool EarlyPull { get; private set; }

	/// <summary>Seconds left to hook a shown bite (Bite phase only).</summary>
	public float BiteTimeLeft => Phase == FishingPhase.Bite ? _timer : 0f;

	/// <summary>The current phase.</summary>
	public FishingPhase Phase { get; private set; } = FishingPhase.Idle;

	/// <summary>True once caught or escaped.</summary>
	public bool Finished => Phase is FishingPhase.Caught or FishingPhase.Escaped or FishingPhase.TooLate;

	/// <summary>True while a game is running.</summary>
	public bool Active => Phase is FishingPhase.Waiting or FishingPhase.Bite or FishingPhase.Reeling;

	/// <summary>Random wait, Rust-ish: 3 to 8 seconds before a bite shows.</summary>
	public static float RollBiteDelay(IRandom random) => MinBiteSeconds + random.Next() * (MaxBiteSeconds - MinBiteSeconds);

	/// <summary>Starts the wait-for-bite phase; give a fixed delay in tests.</summary>
	public void Start(IRandom random, FishingDifficulty difficulty, float? biteSeconds = null)
	{
		_shownCursorTarget = 0.15f;
		_shownZoneTarget = 0.55f;
		_random = random;
		_difficulty = difficulty;
		// A fixed delay skips the random roll, so a test can reach the bite at a known time.
		_timer = biteSeconds ?? RollBiteDelay(random);
		Phase = FishingPhase.Waiting;
		Cursor = 0.15f;
		ZoneCenter = 0.55f;
		_zoneTarget = ZoneCenter;
		_zoneTimer = 0f;
		Progress = StartProgress;
		Elapsed = 0f;
		EarlyPull = false;
		// Starting as held means the press that cast the line is not read as an early pull on the
		// first frame.
		_wasHolding = true;
	}

	/// <summary>Stops the game.</summary>
	public void Cancel() => Phase = FishingPhase.Idle;

	float _shownCursorTarget;
	float _shownZoneTarget;

	/// <summary>Applies the host's simulated state (cursor eases toward it). Clients use this instead of simulating.</summary>
	public void ApplyState(FishingPhase phase, float cursor, float zone, float progress, float biteLeft)
	{
		// Only when the host first switches to reeling does the shown state snap to the target;
		// after that Follow eases toward it.
		bool entering = phase == FishingPhase.Reeling && Phase != FishingPhase.Reeling;
		Phase = phase;
		Progress = Math.Clamp(progress, 0f, 1f);
		// The bite countdown is taken from the host only in the bite phase; in other phases the
		// local timer keeps its value.
		_timer = phase == FishingPhase.Bite ? Math.Max(0f, biteLeft) : _timer;
		_shownCursorTarget = Math.Clamp(cursor, 0f, 1f);
		_shownZoneTarget = Math.Clamp(zone, 0f, 1f);
		if (entering) { Cursor = _shownCursorTarget; ZoneCenter = _shownZoneTarget; }
	}

	/// <summary>Client-side smoothing: eases the shown cursor toward the host's target.</summary>
	public void Follow(float seconds)
	{
		// The bite timer still counts down between host updates so the shown countdown keeps
		// moving.
		if (Phase == FishingPhase.Bite) _timer = Math.Max(0f, _timer - seconds);
		if (Phase != FishingPhase.Reeling) return;
		Elapsed += seconds;
		const float speed = 4f;
		float step = speed * seconds;
		// Moves at most 4 units per second, so at 60 fps each frame closes up to about 0.067 of
		// the bar.
		Cursor += Math.Clamp(_shownCursorTarget - Cursor, -step, step);
		ZoneCenter += Math.Clamp(_shownZoneTarget - ZoneCenter, -step, step);
	}

	/// <summary>Host-decided result (catch, escape, early pull, too late).</summary>
	public void Finish(FishingPhase phase, bool early)
	{
		Phase = phase;
		EarlyPull = early;
		if (phase == FishingPhase.Caught) Progress = 1f;
	}

	/// <summary>Advances one frame. <paramref name="holding"/> is attack pressed (pull / reel).</summary>
	public void Update(float seconds, bool holding)
	{
		// Edge detection: a pull counts only on the frame the button goes down, so holding through
		// the wait or bite does not trigger it.
		bool pressed = holding && !_wasHolding;
		_wasHolding = holding;

		switch (Phase)
		{
			case FishingPhase.Waiting:
				if (pressed)
				{
					EarlyPull = true;
					Phase = FishingPhase.Escaped;
				}
				else
				{
					_timer -= seconds;
					// Leftover time past zero is dropped; the bite window always starts at the
					// full two seconds.
					if (_timer <= 0f) { Phase = FishingPhase.Bite; _timer = BiteWindowSeconds; }
				}
				break;

			case FishingPhase.Bite:
				if (pressed)
				{
					Phase = FishingPhase.Reeling;
					// Raising the cursor to at least 0.2 keeps reeling from starting at the very
					// bottom of the bar.
					Cursor = Math.Max(Cursor, 0.2f);
				}
				else
				{
					_timer -= seconds;
					if (_timer <= 0f) Phase = FishingPhase.TooLate;
				}
				break;

			case FishingPhase.Reeling:
				Reel(seconds, holding);
				break;
		}
	}

	void Reel(float seconds, bool holding)
	{
		Elapsed += seconds;
		var d = _difficulty;
		Cursor = Math.Clamp(Cursor + (holding ? d.CursorRise : -d.CursorFall) * seconds, 0f, 1f);

		_zoneTimer -= seconds;
		if (_zoneTimer <= 0f)
		{
			// A new zone target is picked every 0.7 to 1.8 seconds.
			_zoneTimer = ZoneRetargetMin + _random.Next() * (ZoneRetargetMax - ZoneRetargetMin);
			float half = ZoneSize / 2f;
			// Keeps the whole zone on the bar: with size 0.3 the center lands between 0.15 and
			// 0.85.
			_zoneTarget = half + _random.Next() * (1f - ZoneSize);
		}
		float step = d.ZoneSpeed * seconds;
		ZoneCenter += Math.Clamp(_zoneTarget - ZoneCenter, -step, step);

		// The cursor counts as inside when it is within half the zone size of the center, edges
		// included.
		bool inZone = Math.Abs(Cursor - ZoneCenter) <= ZoneSize / 2f;
		Progress = Math.Clamp(Progress + (inZone ? d.ProgressGain : -d.ProgressLoss) * seconds, 0f, 1f);

		// A catch is checked first, so filling progress on the last allowed second still wins over
		// the time limit.
		if (Progress >= 1f) Phase = FishingPhase.Caught;
		else if (Progress <= 0f || Elapsed >= d.MaxSeconds) Phase = FishingPhase.Escaped;
	}
}

/// <summary>Kill/grill actions on the fishing prep bench.</summary>
public static class FishPrepRules
{
	/// <summary>True when the item is one of the camp's cooking fires.</summary>
	public static bool IsCampfire(string itemId) => ItemDatabase.Get(itemId)?.Use == ItemUse.Campfire;

	/// <summary>Kills one live fish in a slot — dead, escape, or bait.</summary>
	public static FishKillResult Kill(Inventory inventory, int index, IRandom rng, out string resultItem)
	{
		resultItem = "";
		var stack = index is >= 0 and < Inventory.Size ? inventory[index] : null;
		var (fish, state) = FishingData.FishOf(stack?.ItemId);
		if (fish == null || state != FishState.Live) return FishKillResult.NotLive;

		var kill = FishingData.File.Kill;
		// A bait outcome is only possible when the bait item exists; otherwise its weight is zero.
		float baitWeight = ItemDatabase.Get(kill.BaitItem) is not null ? kill.Bait : 0f;
		float total = kill.Dead + kill.Escape + baitWeight;
		// If every weight is zero, the roll spans 0 to 1 and gives bait, because neither dead nor
		// escape can match.
		float roll = rng.Next() * (total > 0f ? total : 1f);
		var outcome = roll < kill.Dead ? FishKillResult.Dead
			: roll < kill.Dead + kill.Escape ? FishKillResult.Escaped
			: FishKillResult.Bait;
		// The fish leaves its slot either way — dying is what was asked for.
		var taken = inventory.Take(index);
		if (outcome == FishKillResult.Escaped) return outcome;

		resultItem = outcome == FishKillResult.Dead ? fish.Dead : kill.BaitItem;
		// A positive return is taken as items left over; the fish goes back to its slot and the
		// result is reported as full.
		if (inventory.Add(resultItem) > 0)
		{
			inventory.Set(index, taken);
			resultItem = "";
			return FishKillResult.Full;
		}
		return outcome;
	}

	/// <summary>Uses the slot's fire and grills one fish in it for its grill-line result.</summary>
	public static FishGrillResult Grill(Inventory inventory, int fishIndex, int fireIndex, out string grilledId)
	{
		grilledId = "";
		var fish = fishIndex is >= 0 and < Inventory.Size ? inventory[fishIndex] : null;
		var fire = fireIndex is >= 0 and < Inventory.Size ? inventory[fireIndex] : null;
		if (!IsGrillable(fish?.ItemId)) return FishGrillResult.NotFish;
		var item = ItemDatabase.Get(fire?.ItemId);
		if (item?.Use != ItemUse.Campfire) return FishGrillResult.NoFire;

		var result = GrillFish(inventory, fishIndex, out grilledId);
		if (result != FishGrillResult.Ok) return result;
		// The fire uses up one charge for each fish grilled and runs out when charges reach its
		// use amount, which is never below 1.
		fire!.Charge++;
		if (fire.Charge >= Math.Max(1, item.UseAmount))
		{
			inventory.RemoveOne(fireIndex);
			return FishGrillResult.FireOut;
		}
		// The changed stack is written back to the slot so the new charge is stored.
		inventory.Set(fireIndex, fire);
		return FishGrillResult.Ok;
	}

	/// <summary>True when the item is a dead-or-live cook-line fish.</summary>
	public static bool IsGrillable(string itemId)
	{
		var (fish, state) = FishingData.FishOf(itemId);
		return fish != null && (state == FishState.Live || state == FishState.Dead)
			&& ItemDatabase.Get(fish.Grilled) is not null;
	}

	/// <summary>Cooks one fish in a slot for its grill-line result.</summary>
	public static FishGrillResult GrillFish(Inventory inventory, int fishIndex, out string grilledId)
	{
		grilledId = "";
		var stack = fishIndex is >= 0 and < Inventory.Size ? inventory[fishIndex] : null;
		if (!IsGrillable(stack?.ItemId)) return FishGrillResult.NotFish;

		var fish = FishingData.FishOf(stack!.ItemId).Fish!;
		string fishId = stack.ItemId;
		// Removing the fish before adding can free the slot, so the grilled item can go there.
		inventory.RemoveOne(fishIndex);
		if (inventory.Add(fish.Grilled) > 0)
		{
			// If the grill result does not fit, the fish is put back, either as a new stack or by
			// raising the count of the stack still there.
			if (inventory[fishIndex] == null) inventory.Set(fishIndex, new ItemStack(fishId));
			else inventory[fishIndex]!.Count++;
			return FishGrillResult.Full;
		}
		grilledId = fish.Grilled;
		return FishGrillResult.Ok;
	}

	/// <summary>Locale code for a kill result.</summary>
	public static string Code(FishKillResult result) => result switch
	{
		FishKillResult.Dead => "fish_killed",
		FishKillResult.Escaped => "fish_kill_escaped",
		FishKillResult.Bait => "fish_kill_bait",
		FishKillResult.Full => "inventory_full",
		_ => "",
	};

	/// <summary>Locale code for a grill result.</summary>
	public static string Code(FishGrillResult result) => result switch
	{
		FishGrillResult.Ok => "fish_grilled",
		FishGrillResult.FireOut => "fish_fire_out",
		FishGrillResult.Full => "inventory_full",
		FishGrillResult.TooFar => "fish_fire_far",
		_ => "",
	};
}

/// <summary>A pending friendship invite: the inviter's identity and how long it stays open.</summary>
public sealed class FriendRequest
{
	public string FromKey { get; init; } = "";
	public string FromName { get; init; } = "";
	public KingdomId FromKingdom { get; init; }
	public float Left { get; set; }
}
