using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;

// Debug-Hilfe: läuft OBVERIO_ROUTE eine Wegpunktfolge — jeweils bis auf einen Meter heran, mit dem
// Punkt in der Bewegung neu angesteuert — und meldet, wo sie war, wenn sie hängt.
public partial class DebugRoute : Node
{
    private const float ReachDistance = 1.0f;
    private const float StuckSeconds = 3.0f;

    public static void RunIfRequested(Node map)
    {
        string spec = DebugEnv.Get("OBVERIO_ROUTE");
        if (spec.Length == 0)
            return;
        var route = new DebugRoute { Name = "DebugRoute" };
        // TrimEnd strips every trailing '!', so "summit!" and "summit!!" both select the summit
        // route; the portal flag is read from spec itself further down.
        string kind = spec.TrimEnd('!');
        // Benannte Strecken kommen aus der Karte: arena, adventure, guildland, summit und abyss;
        // alles andere ist eine Liste "x,z;x,z;...".
        if (kind == "arena")
        {
            // Die Stationen der Arena dieser Karte.
            if (!GuildArenaSite.Is(GameSession.MapLevel))
            {
                GD.Print($"[ROUTE] Karte {GameSession.MapLevel}: Route arena gilt nur auf den Karten {GuildArenaSite.FirstLevel} bis {GuildArenaSite.LastLevel}");
                return;
            }
            foreach (var (x, z) in GuildArenaSite.Route(GameSession.MapLevel))
                route._points.Add(new Vector2(x, z));
            map.AddChild(route);
            return;
        }
        if (kind == "adventure")
        {
            // Nur auf den Abenteuer-Karten.
            if (!AdventureMaps.Is(GameSession.MapLevel))
            {
                GD.Print($"[ROUTE] Karte {GameSession.MapLevel}: Route adventure gilt nur auf den Karten {AdventureMaps.FirstLevel} bis {AdventureMaps.LastLevel}");
                return;
            }
            route._adventure = true;   // ausgelegt wird erst, wenn das Wegraster fertig ist
            map.AddChild(route);
            return;
        }
        if (kind == "guildland")
        {
            // Die Strecke durch das Gildenland des aktuellen Königreichs.
            if (!GuildLandSite.Is(GameSession.MapLevel))
            {
                GD.Print($"[ROUTE] Karte {GameSession.MapLevel}: Route guildland gilt nur auf Karte {GuildLandSite.Level}");
                return;
            }
            foreach (var (x, z) in GuildLandSite.Route(MapShape.CurrentKingdom))
                route._points.Add(new Vector2(x, z));
            map.AddChild(route);
            return;
        }
        if (kind == "summit" || kind == "abyss")
        {
            // Nach oben ("summit") bzw. nach unten ("abyss").
            if (!SummitAbyssSite.Is(GameSession.MapLevel))
            {
                GD.Print($"[ROUTE] Karte {GameSession.MapLevel}: Route {spec} gilt nur auf Karte {SummitAbyssSite.Level}");
                return;
            }
            foreach (var (x, z) in SummitAbyssSite.Route(kind == "summit", 6f))
                route._points.Add(new Vector2(x, z));
            // Mit "!" wird zuletzt noch das Portal oben bzw. unten angesteuert.
            if (spec.EndsWith('!'))
            {
                var (portalX, portalZ) = kind == "summit" ? SummitAbyssSite.SummitPortal : SummitAbyssSite.BottomPortal;
                route._points.Add(new Vector2(portalX, portalZ));
            }
            map.AddChild(route);
            return;
        }
        // Empty entries are dropped, so "1,2;;3,4;" yields two points. A part without a comma or
        // with a non-number throws here before the node is ever added.
        foreach (var part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var xz = part.Split(',');
            // Invariant culture makes the dot the decimal separator whatever the machine locale,
            // so "12.5,-3" parses the same everywhere.
            route._points.Add(new Vector2(float.Parse(xz[0], CultureInfo.InvariantCulture), float.Parse(xz[1], CultureInfo.InvariantCulture)));
        }
        map.AddChild(route);
    }

    private readonly List<Vector2> _points = new();
    private int _index;
    private float _best = float.MaxValue;
    private float _sinceProgress;
    private float _elapsed;
    private bool _announced;
    private bool _adventure;

    /// <summary>
    /// Runs once the player exists: announces the start, then steers to one point per frame until
    /// all are reached or progress stalls, and quits the game either way.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        var player = Player.Current;
        _elapsed += (float)delta;
        // ReachDistance is 1.0, so nothing happens during the first second after the node is
        // added.
        if (player == null || _elapsed < ReachDistance)
            return;   // die Karte braucht einen Augenblick, bis sie steht
        if (!_announced)
        {
            _announced = true;
            if (_adventure)
            {
                // Mit Wegraster die darauf geprüfte Route, sonst nur nach den Regeln der Karte.
                var grid = WalkPrediction.Grid;
                // The adventure points are filled in here, not in RunIfRequested, so _points stays
                // empty until the first announced frame.
                var route = grid != null
                    ? AdventureMaps.RouteOnGrid(GameSession.MapLevel, grid)
                    : AdventureMaps.Route(GameSession.MapLevel);
                foreach (var (x, z) in route)
                    _points.Add(new Vector2(x, z));
                GD.Print($"[ROUTE] Abenteuer-Route mit {_points.Count} Punkten ({(grid != null ? "Raster" : "nur Regeln")})");
            }
            GD.Print($"[ROUTE] Start auf Karte {GameSession.MapLevel} bei {player.GlobalPosition.X:0.0} / {player.GlobalPosition.Z:0.0}, Höhe {player.GlobalPosition.Y:0.0}");
        }
        if (_index >= _points.Count)
        {
            GD.Print($"[ROUTE] FERTIG nach {_elapsed:0} s bei {player.GlobalPosition.X:0.0} / {player.GlobalPosition.Z:0.0}, Höhe {player.GlobalPosition.Y:0.0}");
            // Quit only takes effect at the end of the frame, so physics processing is switched
            // off as well to stop any further ticks from logging or quitting again.
            GetTree().Quit();
            SetPhysicsProcess(false);
            return;
        }
        Vector2 point = _points[_index];
        var from = new Vector2(player.GlobalPosition.X, player.GlobalPosition.Z);
        float distance = (from - point).Length();
        if (distance < ReachDistance)
        {
            GD.Print($"[ROUTE] {_index + 1} erreicht: {point.X:0} / {point.Y:0}, Höhe {player.GlobalPosition.Y:0.0}, {_elapsed:0} s");
            _index++;
            // Progress is measured afresh for each point; keeping the old best would count the
            // next, farther point as no progress.
            _best = float.MaxValue;
            _sinceProgress = 0;
            return;
        }
        // Jedes Bild neu angesteuert; ohne 0,2 m Fortschritt binnen drei Sekunden hängt die Route.
        player.WalkTo(new Vector3(point.X, player.GlobalPosition.Y, point.Y));
        // Only a gain of more than 0.2 m counts. With _best at 10.0, a distance of 9.9 adds time
        // while 9.7 resets it, so slow creeping or jitter still ends as stuck after StuckSeconds.
        if (distance < _best - 0.2f)
        {
            _best = distance;
            _sinceProgress = 0;
        }
        else
        {
            _sinceProgress += (float)delta;
            if (_sinceProgress > StuckSeconds)
            {
                GD.Print($"[ROUTE] HAENGT vor Punkt {_index + 1} ({point.X:0} / {point.Y:0}) bei {player.GlobalPosition.X:0.0} / {player.GlobalPosition.Z:0.0}, Höhe {player.GlobalPosition.Y:0.0}");
                GetTree().Quit();
                SetPhysicsProcess(false);
            }
        }
    }
}
