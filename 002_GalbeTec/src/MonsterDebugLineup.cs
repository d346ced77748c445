using System;
using System.Globalization;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Stellt die gewählten Monster (Schalter OBVERIO_LINEUP, kommagetrennt) in einer
/// Reihe beim Dorf auf, damit Größen und Animationen auf einen Blick
/// vergleichbar sind. OBVERIO_LINEUPGAP = Abstand in m.
/// </summary>
public static class MonsterDebugLineup
{
    public static void Place(Node3D root, Terrain3D terrain)
    {
        if (!OS.IsDebugBuild())
            return;
        string list = DebugEnv.Get("OBVERIO_LINEUP");
        if (string.IsNullOrEmpty(list))
            return;
        string[] ids = list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // An unparseable or missing gap falls back to 3.5 m; the invariant culture makes "2.5"
        // parse the same on every system locale.
        float gap = float.TryParse(DebugEnv.Get("OBVERIO_LINEUPGAP"),
            CultureInfo.InvariantCulture, out float value) ? value : 3.5f;
        // Centres the row on a point 2 m east of the town: with 3 ids and a 3.5 m gap, startX is
        // Town.X + 2 - 3.5, so the figures stand at Town.X - 1.5, + 2 and + 5.5.
        float startX = MapShape.Town.X + 2f - gap * (ids.Length - 1) * 0.5F;
        for (int i = 0; i < ids.Length; i++)
        {
            // An unknown or model-less id is skipped, but its slot stays empty so the others keep
            // their positions.
            MonsterInfo info = MonsterData.All.FirstOrDefault(m => m.Id == ids[i]);
            if (info == null || string.IsNullOrEmpty(info.ModelPath))
            {
                GD.Print("[Lineup] Unbekannte Monster-Id oder ohne Modell " + ids[i]);
                continue;
            }
            Vector3 pos = new(startX + gap * i, 0f, 16f);
            pos.Y = TerrainBuilder.HeightAt(terrain, pos);
            Monster monster = new() { Name = $"Lineup{i}_{info.Id}" };
            root.AddChild(monster);
            float walk = float.TryParse(DebugEnv.Get("OBVERIO_LINEUPWALK"),
                CultureInfo.InvariantCulture, out float v) ? v : 0f;
            // The seed is i + 1, so each slot gets the same seed on every run and is never zero.
            monster.Setup(terrain, info with { Aggressive = false }, walk, pos, (ulong)(i + 1));
            // Auf Wunsch zur Kamera drehen, damit Gesichter sichtbar sind.
            if (DebugEnv.Get("OBVERIO_LINEUPFACE") == "1")
                monster.RotationDegrees = new Vector3(0f, 180f, 0f);
        }
    }
}
