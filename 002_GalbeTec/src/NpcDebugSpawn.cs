using System;
using Godot;
using GalbeTec;

// Debug: setzt den in OBVERIO_SPAWNNPC genannten NPC neben die Stadt, zum Pruefen
// von Modell und Animation. Nur in Debug-Builds.
public static class NpcDebugSpawn
{
    public static void Place(Node3D root, Terrain3D terrain)
    {
        // Release builds skip this entirely, whatever the environment holds.
        if (!OS.IsDebugBuild()) return;
        string kind = DebugEnv.Get("OBVERIO_SPAWNNPC");
        if (kind is not { Length: > 0 }) return;
        // Parse ignores case; an unknown name places nothing.
        if (!Enum.TryParse(kind, true, out NpcKind npcKind)) return;

        // Height 0 is only a placeholder; Create sets the terrain height.
        Vector3 spot = new(MapShape.Town.X + 2f, 0f, 18f);
        Npc.Create(root, terrain, spot, Mathf.Pi, npcKind, DialogWindow.NpcNameKey(npcKind),
            new Color("8fa8c8"));
    }
}
