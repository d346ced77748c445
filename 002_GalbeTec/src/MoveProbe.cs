using Godot;

/// <summary>
/// Movement probe for test runs: once a second it prints the distance
/// walked, the steps sent, the corrections and their largest jump, and
/// the attack count.
/// OBVERIO_AUTOATTACK=click drives a loop on its own: attack the nearest
/// wanted monster, then walk to a random point; OBVERIO_PROBESKILL also
/// uses the quick slots on a timer.
/// OBVERIO_PROBESECONDS ends the probe with a summary and a clean quit.
/// </summary>
public static class MoveProbe
{
    static bool? _enabled;
    static float _clock;
    static float _secondTimer;
    static float _skillTimer;
    static float _phaseTimer;
    static bool _walkNext;
    static int _quickSlot;
    static int _sent;
    static int _corrections;
    static int _totalSent;
    static int _totalCorrections;
    static float _maxJump;
    static float _totalMaxJump;
    static int _attacks;
    static Vector3 _lastSecondPosition;
    static string[] _targets;

    public static bool Driving => DebugEnv.Get("OBVERIO_AUTOATTACK") == "click";

    /// <summary>
    /// Decided once and cached; a driven run always counts as enabled.
    /// </summary>
    public static bool Enabled =>
        _enabled ?? (bool)(_enabled = Driving || DebugEnv.Get("OBVERIO_MOVEPROBE").Length > 0);

    /// <summary>
    /// Counts even while disabled, since there is no Enabled check here.
    /// </summary>
    public static void OnSent() { _sent++; _totalSent++; }

    public static void OnCorrect(Vector3 before, float x, float z)
    {
        if (!Enabled) return;
        // Only the horizontal plane counts; height differences are ignored.
        float jump = new Vector2(before.X - x, before.Z - z).Length();
        _corrections++;
        _totalCorrections++;
        _maxJump = Mathf.Max(_maxJump, jump);
        _totalMaxJump = Mathf.Max(_totalMaxJump, jump);
        GD.Print($"[MOVE] KORREKTUR t={_clock:0.00} Spiel {before.X:0.00}/{before.Z:0.00}" +
                 $" -> Server {x:0.00}/{z:0.00} Sprung {jump:0.00} m");
    }

    public static void OnAttack() => _attacks++;

    public static void Tick(float step, Node tree)
    {
        if (!Enabled) return;
        var hero = Player.Current;
        if (hero == null) return;
        _clock += step;
        if (Driving && !hero.IsDead) Drive(step, hero);
        // Per-second counters are reset after each print, while the totals keep running for the
        // final summary.
        _secondTimer += step;
        if (_secondTimer >= 1f)
        {
            _secondTimer = 0f;
            var position = hero.GlobalPosition;
            float distance = new Vector2(position.X - _lastSecondPosition.X,
                                         position.Z - _lastSecondPosition.Z).Length();
            _lastSecondPosition = position;
            GD.Print($"[MOVE] t={_clock:0} Ort {position.X:0.0}/{position.Z:0.0}" +
                     $" Weg {distance:0.0} m Schritte {_sent} Korrekturen {_corrections}" +
                     $" (größter Sprung {_maxJump:0.00} m) Angriffe {_attacks}" +
                     $" Raster-Bremse {WalkPrediction.Blocks}" +
                     $" FPS {Engine.GetFramesPerSecond()}" +
                     $" Verbindung {(Online.Lost ? "WEG" : "ok")} Lag {OnlineLag.Millis} ms" +
                     $" | {hero.ProbeGoal} | {hero.ProbeState}");
            // Blocks is reset here, so the printed value is always per second.
            WalkPrediction.Blocks = 0;
            _sent = 0; _corrections = 0; _maxJump = 0;
        }
        // A missing or unreadable OBVERIO_PROBESECONDS gives 0, which means no time limit.
        float limit = float.TryParse(DebugEnv.Get("OBVERIO_PROBESECONDS"), out float seconds)
            ? seconds : 0f;
        if (limit > 0 && _clock >= limit)
        {
            GD.Print($"[MOVE] ENDE nach {_clock:0} s: Schritte {_totalSent}," +
                     $" Korrekturen {_totalCorrections}," +
                     $" größter Sprung {_totalMaxJump:0.00} m," +
                     $" Verbindung {(Online.Lost ? "WEG" : "ok")}");
            // Disabling stops further ticks from calling Quit again before the tree exits.
            _enabled = false;
            tree.GetTree().Quit();
        }
    }

    static void Drive(float step, Player hero)
    {
        _phaseTimer += step;
        if (DebugEnv.Get("OBVERIO_PROBESKILL").Length > 0)
        {
            _skillTimer += step;
            if (_skillTimer >= 4f)
            {
                _skillTimer = 0f;
                hero.UseQuickSlot(_quickSlot);
                // Cycles through quick slots 0 to 3, one every 4 seconds.
                _quickSlot = (_quickSlot + 1) % 4;
            }
        }
        // An active walk or attack goal is allowed at most 8 seconds before the next phase starts.
        if (hero.HasClickGoal && _phaseTimer < 8f) return;
        _phaseTimer = 0f;
        if (_walkNext)
        {
            _walkNext = false;
            WalkSomewhere(hero, 4f, 10f);
            return;
        }
        Monster target = null;
        // Only monsters closer than 30 m, with a clear straight line to them, are candidates.
        float best = 30f;
        foreach (var monster in Monster.All)
        {
            float distance = monster.GlobalPosition.DistanceTo(hero.GlobalPosition);
            if (monster.IsRemote && monster.IsAlive && distance < best &&
                Wanted(monster) && Clear(hero.GlobalPosition, monster.GlobalPosition))
            { target = monster; best = distance; }
        }
        if (target == null)
        {
            // Without a target it roams 12 to 25 m; with a target filter it heads outward to look
            // for wanted monsters.
            WalkSomewhere(hero, 12f, 25f, Targets.Length > 0);
            return;
        }
        // After each attack order, the next phase is a short walk of 4 to 10 m.
        _walkNext = true;
        hero.AttackMonster(target);
    }

    /// <summary>
    /// Whether every point along the straight line can be stood on; without
    /// a walk grid the way counts as clear.
    /// </summary>
    static bool Clear(Vector3 from, Vector3 to)
    {
        var grid = WalkPrediction.Grid;
        if (grid == null) return true;
        float length = new Vector2(to.X - from.X, to.Z - from.Z).Length();
        // Samples about every 0.4 m and at least once; for example, 2 m gives 5 checks, and the
        // last one is at the goal.
        int steps = Mathf.Max(1, (int)(length / 0.4f));
        for (int i = 1; i <= steps; i++)
        {
            float fraction = (float)i / steps;
            if (!grid.CanStand(Mathf.Lerp(from.X, to.X, fraction),
                               Mathf.Lerp(from.Z, to.Z, fraction)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Parts of monster ids the driver may attack (OBVERIO_PROBETARGET);
    /// empty means any monster.
    /// </summary>
    static string[] Targets =>
        _targets ?? (_targets = DebugEnv.Get("OBVERIO_PROBETARGET").Split(
            ',', System.StringSplitOptions.RemoveEmptyEntries));

    static bool Wanted(Monster monster) =>
        Targets.Length == 0 || System.Array.Exists(Targets, part => monster.Info.Id.Contains(part));

    static void WalkSomewhere(Player hero, float min, float max, bool outward = false)
    {
        var spawn = new Vector2(hero.GlobalPosition.X, hero.GlobalPosition.Z);
        // After 40 failed tries the hero simply stays put this phase.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            float angle = GD.Randf() * Mathf.Tau;
            float distance = min + GD.Randf() * (max - min);
            var goal = hero.GlobalPosition + new Vector3(Mathf.Cos(angle) * distance,
                0f, Mathf.Sin(angle) * distance);
            // For the first tries an outward walk must end clearly farther
            // from the origin than where it starts.
            if (outward && attempt <= 30 && new Vector2(goal.X, goal.Z).Length() <=
                spawn.Length() + distance * 0.5f) continue;
            if (!Clear(hero.GlobalPosition, goal)) continue;
            hero.WalkTo(goal);
            return;
        }
    }
}
