/*
 * Runs a debug-only camera that either saves a list of still images or flies once over a smoothed
 * route, then quits the game. RunIfRequested attaches the node to the map. _Process keeps hiding
 * UI, waits until half a second has passed and a Player exists, then calls Setup once. Setup
 * creates the camera, pushes the fog back, and either parses the shot list or builds the route
 * arrays. From then on each frame calls Shoot or Fly; a non-empty shot list wins because it
 * returns before a route exists.
 */
using Godot;

/// <summary>
/// Medien-Bilder und Rundflug: OBVERIO_MEDIASHOTS="name:x,y,z,lx,ly,lz,fov|…" und/oder OBVERIO_FLYTHROUGH=1.
/// Rundflug: OBVERIO_FLYSECONDS.
/// </summary>
public partial class MediaCamera : Node3D
{
    /// <summary>
    /// Pos.Y and Look.Y are heights above the terrain; Shoot adds the ground height at each X/Z.
    /// </summary>
    private readonly System.Collections.Generic.List<(string Name, Vector3 Pos, Vector3 Look, float Fov)> _shots = new();
    private float _routeSeconds = 90f;
    /// <summary>
    /// _cometNext is the route index of the next comet spot, so the first spot is 90 points in;
    /// _cometCount picks the side and the comet round-robin.
    /// </summary>
    private int _cometNext = 90, _cometCount;
    /// <summary>
    /// Acts only in debug builds with at least one of the two variables set; ProcessModeEnum.Always
    /// keeps _Process running even when the tree is paused.
    /// </summary>
    public static void RunIfRequested(Node map, GalbeTec.Terrain3D terrain)
    {
        if (!OS.IsDebugBuild() || (DebugEnv.Get("OBVERIO_MEDIASHOTS").Length == 0
                                   && DebugEnv.Get("OBVERIO_FLYTHROUGH") != "1")) return;
        map.AddChild(new MediaCamera { Name = "MediaCamera", _terrain = terrain,
                ProcessMode = ProcessModeEnum.Always });
    }

    /// <summary>
    /// Number of frames a shot holds still before its image is saved.
    /// </summary>
    private const int SettleFrames = 30;
    /// <summary>
    /// Used as the height of the second route waypoint.
    /// </summary>
    private const float ShiftAhead = 16f;
    /// <summary>
    /// Spacing between comet spots, in route points.
    /// </summary>
    private const int CometEvery = 70;
    /// <summary>
    /// How many route points ahead of the camera comets may be placed.
    /// </summary>
    private const int CometAhead = 48;
    private GalbeTec.Terrain3D _terrain;
    private Camera3D _camera;
    private int _frames;
    private bool _placed;
    private float _age;
    private int _shotIndex, _shotWait;
    private bool _saving;
    /// <summary>
    /// Parallel arrays of equal length; they are non-null only in fly mode, which is how _Process
    /// chooses Fly.
    /// </summary>
    private Vector3[] _route, _look;

    public override void _Process(double delta)
    {
        _frames++;
        _age += (float)delta;
        // UI in den ersten Frames und danach regelmäßig ausblenden – sonst fotografiert der Shot den Übergang mit
        if (_frames < 12 || _frames % (_frames < 200 ? 6 : 90) == 0)
            HideUi(GetTree().Root);
        if (!_placed)
        {
            // Setup runs exactly once, after the world has had time to load.
            if (_age > 0.5f && Player.Current != null)
            {
                _placed = true;
                Setup();
            }

            return;
        }

        if (_route != null)
            Fly();
        else
            Shoot();
    }

    /// <summary>
    /// Hides every CanvasLayer and every Label3D whose direct parent is not a Player, recursing
    /// through the whole subtree.
    /// </summary>
    private static void HideUi(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            bool inPlayer = child.GetParent() is Player;
            switch (child)
            {
                case CanvasLayer cl: cl.Visible = false; break;
                case Label3D l3 when !inPlayer: l3.Visible = false; break;
            }

            HideUi(child);
        }
    }
    private void Setup()
    {
        _camera = new Camera3D { Fov = 60f, Far = 4000f, Current = true };
        AddChild(_camera);
        _camera.MakeCurrent();
        WidenView();
        string shots = DebugEnv.Get("OBVERIO_MEDIASHOTS");
        if (shots.Length > 0)
        {
            foreach (string def in shots.Split('|', System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Text before the first colon is the file name. Missing numbers default to 0, and
                // to 60 for the FOV: "a:1,2,3" gives Pos (1,2,3), Look (0,0,0), FOV 60.
                int sep = def.IndexOf(':');
                string[] parts = def.Substring(sep + 1).Split(',');
                var f = new float[7];
                for (int k = 0; k < 7; k++)
                    f[k] = k < parts.Length
                        ? float.Parse(parts[k], System.Globalization.CultureInfo.InvariantCulture)
                        : k == 6 ? 60f : 0f;
                _shots.Add((def[..sep],
                    new Vector3(f[0], f[1], f[2]),
                    new Vector3(f[3], f[4], f[5]),
                    f[6]));
            }

            // Returning here leaves _route null, so only shots are taken.
            return;
        }

        // The default of 90 seconds stays unless the value parses.
        if (float.TryParse(DebugEnv.Get("OBVERIO_FLYSECONDS"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float sec))
            _routeSeconds = sec;
        BuildRoute();
    }

    private void WidenView()
    {
        // Sichtweite für Rundflug und Aufnahmen: Nebel weit nach hinten schieben
        float view = float.TryParse(DebugEnv.Get("OBVERIO_MEDIAVIEW"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 900f;
        // If the Sky3D node or its sky is missing, the fog is left unchanged.
        var env = WorldMap.Current?.GetNodeOrNull<WorldEnvironment>("Sky3D");
        var sky = env?.Get("sky").As<GodotObject>();
        if (sky != null)
        {
            sky.Set("fog_start", view * WorldMood.FogStartFactor);
            sky.Set("fog_end", view);
            sky.Set("fog_density", WorldMood.FogStrength / view);
        }
    }
    private float Ground(float x, float z) => TerrainBuilder.HeightAt(_terrain, new Vector3(x, 0, z));

    private void Shoot()
    {
        // After the last shot, print the end marker and quit.
        if (_shotIndex >= _shots.Count)
        {
            GD.Print("[MEDIA] FERTIG");
            GetTree().Quit();
            SetProcess(false);
            return;
        }

        // While a save is pending, Shoot neither moves the camera nor counts frames.
        if (_saving) return;
        var shot = _shots[_shotIndex];
        // The camera is placed only on the first frame of each shot and then left to settle.
        if (_shotWait == 0)
        {
            var pos = new Vector3(shot.Pos.X, Ground(shot.Pos.X, shot.Pos.Z) + shot.Pos.Y, shot.Pos.Z);
            var look = new Vector3(shot.Look.X, Ground(shot.Look.X, shot.Look.Z) + shot.Look.Y, shot.Look.Z);
            _camera.Fov = shot.Fov;
            _camera.GlobalPosition = pos;
            _camera.LookAt(look, Vector3.Up);
        }

        _shotWait++;
        // On the 30th call the save starts; it is not awaited, and _saving blocks further calls
        // until it finishes.
        if (_shotWait >= SettleFrames)
        {
            _saving = true;
            SaveAsync(shot.Name);
        }
    }

    private async System.Threading.Tasks.Task SaveAsync(string name)
    {
        // Waits until the frame has been drawn so the viewport image holds the finished frame.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        string outDir = DebugEnv.Get("OBVERIO_MEDIAOUT");
        // Writes to the output directory if one is set, otherwise the working directory.
        string path = System.IO.Path.Combine(outDir.Length > 0 ? outDir : ".", name + ".png");
        Error err = GetViewport().GetTexture().GetImage().SavePng(path);
        GD.Print($"[MEDIA] {name}: {err} {path}");
        // Advances only after saving, so the next frame places the next shot.
        _shotIndex++;
        _shotWait = 0;
        _saving = false;
    }

    private void BuildRoute()
    {
        // Kapsel: einmal von oben um die Stelennadel herum, dann wieder hinunter – alle Stelen aus der Luft gesehen
        var wp = new System.Collections.Generic.List<Vector3>();
        // Waypoint Y values are heights above the ground, not absolute heights.
        wp.Add(new Vector3(0f, 32f, 95f));
        wp.Add(new Vector3(0f, ShiftAhead, 40f));
        wp.Add(new Vector3(0f, 10f, 5f));
        // Both paths are turned so that index 0 is the end nearer the origin.
        var op = Oriented(MapShape.Paths[0]);
        var on = Oriented(MapShape.Paths[^1]);
        Vector2 tip = op[^1];
        foreach (Vector2 p in Every(op, 3)) // hoch auf der Insel, Kante gegen den Luftsog
            wp.Add(new Vector3(p.X, 8f, p.Y));
        // The direction comes from the sixth-to-last and last points, so the first path needs at
        // least six points.
        Vector2 dir = (op[^1] - op[^6]).Normalized();
        Vector2 sideway = new(-dir.Y, dir.X);
        Vector2 hill = tip - dir * 7f;
        // A half circle of radius 7 that starts at the tip (a = 0 gives hill + 7·dir) and ends 14
        // m back from it. The height goes 9, 11, 9 across the arc.
        for (int i = 1; i <= 8; i++) // Bogen über den High-Five-Hügel, Kopf geradeaus
        {
            float a = i / 8f * Mathf.Pi;
            Vector2 p = hill + dir * (7f * Mathf.Cos(a)) + sideway * (7f * Mathf.Sin(a));
            wp.Add(new Vector3(p.X, 9f + 2f * Mathf.Sin(a), p.Y));
        }

        // Returns along the first path in reverse, taking every third point.
        for (int i = op.Count - 1; i >= 0; i -= 3)
            wp.Add(new Vector3(op[i].X, 8f, op[i].Y));
        wp.Add(new Vector3(0f, 10f, 0f));
        var onR = Every(on, 3);
        for (int i = 0; i < onR.Count; i++) // Anstieg zur Waldtreppe
        {
            // t runs from 0 to 1, so the height climbs from 8 to 22, steeper near the end. Max(1,
            // …) avoids dividing by zero when there is only one point.
            float t = i / (float)System.Math.Max(1, onR.Count - 1);
            wp.Add(new Vector3(onR[i].X, 8f + 14f * t * t, onR[i].Y));
        }

        Vector2 gate = MapShape.TempleCenter;
        wp.Add(new Vector3(gate.X - 18f, 24f, gate.Y + 14f)); // Ehrentor von Nordwesten, von oben

        // in 1-m-Schritte zerlegen
        var dense = new System.Collections.Generic.List<Vector3>();
        // Each segment is split into ceil(horizontal length) steps, at least one; a 2.4 m segment
        // gives 3 points at k/3. The segment end is left out and the final waypoint is added once
        // afterwards.
        for (int i = 0; i + 1 < wp.Count; i++)
        {
            Vector3 a = wp[i], b = wp[i + 1];
            float len = new Vector2(b.X - a.X, b.Z - a.Z).Length();
            int seg = Mathf.Max(1, Mathf.CeilToInt(len));
            for (int k = 0; k < seg; k++) dense.Add(a.Lerp(b, k / (float)seg));
        }

        dense.Add(wp[^1]);
        var raw = new Vector3[dense.Count];
        var hRaw = new float[dense.Count];
        for (int i = 0; i < dense.Count; i++)
        {
            raw[i] = dense[i];
            hRaw[i] = dense[i].Y;
        }

        // Three passes of a 29-point box average on the positions.
        raw = Smooth(raw, 14, 3); // Kurspunkt-Rauschen weg
        var gRaw = new float[raw.Length];
        // Absolute target heights: the ground plus the offset, then smoothed along the route.
        for (int i = 0; i < raw.Length; i++) gRaw[i] = Ground(raw[i].X, raw[i].Z) + raw[i].Y;
        gRaw = Smooth(gRaw, 12, 2); // auch das Boden-Übergewicht auf Kursbreite glätten

        // die Flughöhe folgt dem geglätteten Gelände, Kamera bleibt 3 m darüber
        _route = new Vector3[raw.Length];
        _look = new Vector3[raw.Length];
        for (int i = 0; i < raw.Length; i++)
        {
            // Smoothing can pull the height below ridges; the floor keeps the camera at least 3 m
            // above the ground directly below it.
            float floor = Ground(raw[i].X, raw[i].Z) + 3f;
            _route[i] = new Vector3(raw[i].X, Mathf.Max(gRaw[i], floor), raw[i].Z);
        }

        for (int i = 0; i < raw.Length; i++)
        {
            // Looks 16 points ahead, 2 m above the ground there. The last 16 points all look at
            // the final point.
            Vector3 ahead = _route[Mathf.Min(raw.Length - 1, i + 16)];
            _look[i] = new Vector3(ahead.X, Ground(ahead.X, ahead.Z) + 2f, ahead.Z);
        }

        _look = Smooth(_look, 6, 2);
        _camera.Fov = 62f;
        GD.Print($"[MEDIA] Überflug: {_route.Length} m, {_routeSeconds:0} s");
    }

    // vom Höhenpunkt weg, egal welche Enden der Autor anlegt
    private static System.Collections.Generic.List<Vector2> Oriented(System.Collections.Generic.IReadOnlyList<Vector2> path)
    {
        var p = new System.Collections.Generic.List<Vector2>(path);
        if (p[0].LengthSquared() > p[^1].LengthSquared()) p.Reverse();
        return p;
    }

    /// <summary>
    /// Takes every step-th point and always appends the last one; 7 points with step 3 give indices
    /// 0, 3, 6, 6.
    /// </summary>
    private static System.Collections.Generic.List<Vector2> Every(System.Collections.Generic.List<Vector2> list,
        int step)
    {
        var r = new System.Collections.Generic.List<Vector2>();
        for (int i = 0; i < list.Count; i += step) r.Add(list[i]);
        r.Add(list[^1]);
        return r;
    }
    /// <summary>
    /// Box average over 2·radius+1 neighbours with indices clamped at the ends, so the ends repeat;
    /// each pass feeds the next one.
    /// </summary>
    private static Vector3[] Smooth(Vector3[] data, int radius, int passes)
    {
        var a = data;
        for (int p = 0; p < passes; p++)
        {
            var b = new Vector3[a.Length];
            for (int i = 0; i < a.Length; i++)
            {
                var sum = Vector3.Zero;
                int n = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    int j = Mathf.Clamp(i + k, 0, a.Length - 1);
                    sum += a[j];
                    n++;
                }

                b[i] = sum / n;
            }

            a = b;
        }

        return a;
    }
    /// <summary>
    /// Reuses the vector version by storing each value in X.
    /// </summary>
    private static float[] Smooth(float[] data, int radius, int passes)
    {
        var v = new Vector3[data.Length];
        for (int i = 0; i < data.Length; i++) v[i] = new Vector3(data[i], 0, 0);
        var r = Smooth(v, radius, passes);
        var o = new float[data.Length];
        for (int i = 0; i < data.Length; i++) o[i] = r[i].X;
        return o;
    }

    // Kometen wachsen unterwegs aus dem Boden – genau wie im Spiel, wo sie nie vom Himmel fallen
    private void GrowComets(int index)
    {
        var field = CometLayer.Current?.Field;
        if (field == null) return;
        // Places spots up to CometAhead points ahead of the camera, but never in the last 50 route
        // points.
        while (_cometNext <= index + CometAhead && _cometNext < _route.Length - 50)
        {
            Vector3 p = _route[_cometNext];
            Vector3 fwd = _route[Mathf.Min(_route.Length - 1, _cometNext + 6)] -
                          _route[Mathf.Max(0, _cometNext - 6)];
            // 9 m to the side of the local heading, alternating left and right. The side switches
            // only when a comet is actually placed.
            Vector2 side = new Vector2(-fwd.Z, fwd.X).Normalized() * (_cometCount % 2 == 0 ? 9f : -9f);
            float x = p.X + side.X, z = p.Z + side.Y;
            // Advancing before the checks means skipped spots are never tried again.
            _cometNext += CometEvery;
            // Skips spots inside the 50 m square around the origin or within 45 of the temple.
            if (Mathf.Abs(x) < 50f && Mathf.Abs(z) < 50f || MapShape.TempleDistance(x, z) < 45f) continue;
            // Rundflug: nur freigegebene Kometen zeigen
            var released = new System.Collections.Generic.List<CometInfo>(CometData.All);
            released.RemoveAll(c => !c.Dto.Released);
            // With no released comets, nothing is placed this frame; the index has already moved
            // on.
            if (released.Count == 0) return;
            CometInfo pick = released[_cometCount % released.Count];
            _cometCount++;
            field.AddCalled(pick, x, z, "");
            GD.Print($"[MEDIA] Komet {pick.Id} bei {x:0}/{z:0}");
        }
    }

    private void Fly()
    {
        float t = Mathf.Clamp(_age / _routeSeconds, 0f, 1f);
        // Blends 35 % smoothstep with 65 % linear. t = 0.5 stays 0.5, while t = 0.1 becomes about
        // 0.075.
        t = (t * t * (3f - 2f * t)) * 0.35f + t * 0.65f; // Anfang und Ende gemächlich
        // u is a fractional route index; i and n are the neighbouring points and f the blend
        // between them.
        float u = t * (_route.Length - 1);
        int i = Mathf.Clamp(Mathf.FloorToInt(u), 0, _route.Length - 1);
        int n = Mathf.Min(i + 1, _route.Length - 1);
        float f = u - i;
        // Comets are grown ahead of the current position before the camera moves.
        GrowComets(i);
        _camera.GlobalPosition = _route[i].Lerp(_route[n], f);
        _camera.LookAt(_look[i].Lerp(_look[n], f), Vector3.Up);
        // The camera stays at the final point for one second, then the game quits.
        if (_age > _routeSeconds + 1f)
        {
            GD.Print("[MEDIA] FERTIG");
            GetTree().Quit();
            SetProcess(false);
        }
    }

}
