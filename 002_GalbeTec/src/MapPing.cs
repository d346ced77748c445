using System;
using Godot;

// Eine Markierung auf der Karte, für sich selbst oder für die Gruppe.
public static class MapPing
{
    /// Ab dieser Nähe gilt die Stelle als erreicht
    public const float ReachedDistance = 4f;

    /// <summary>
    /// There is only one marker at a time. Setting your own marker or receiving a group member's
    /// marker replaces the current one.
    /// </summary>
    public static bool Active { get; private set; }

    public static float X { get; private set; }

    public static float Z { get; private set; }

    public static int Level { get; private set; }

    /// Wer sie gesetzt hat; null für die eigene
    public static string Owner { get; private set; }

    public static event Action Changed;

    /// Die eigene Markierung setzen; in einer Gruppe geht sie an die anderen weiter.
    public static void Set(float x, float z)
    {
        // The marker is applied and announced locally before it is sent, so the group member who
        // set it sees it even without a network.
        Apply(x, z, GameSession.MapLevel, null);
        GameSession.Chat.AddSystem(TKeys.Tr("PING_SET"));
        if (GameSession.Party.InParty)
        {
            GameSession.PartyService.SendPing(x, z);
        }
    }

    /// Die eines Kameraden aufnehmen; andere Karten bleiben stumm.
    public static void Receive(string owner, float x, float z, int level)
    {
        // A marker from another map is still stored and replaces the current one, but it only
        // becomes visible on that map.
        Apply(x, z, level, owner);
        if (level == GameSession.MapLevel)
        {
            GameSession.Chat.AddSystem(owner + " " + TKeys.Tr("PING_GROUP"));
        }
    }

    /// Die Stelle wurde erreicht
    public static void Clear()
    {
        // Changed only fires when the marker was actually active, so calling Clear again does not
        // redraw anything.
        if (Active)
        {
            Active = false;
            Changed?.Invoke();
        }
    }

    /// Auf der eigenen Karte und unerreicht sichtbar
    public static bool Visible => Active && Level == GameSession.MapLevel;

    private static void Apply(float x, float z, int level, string owner)
    {
        Active = true;
        X = x;
        Z = z;
        Level = level;
        Owner = owner;
        Changed?.Invoke();
    }
}
