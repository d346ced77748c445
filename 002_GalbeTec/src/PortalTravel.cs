/*
 * Switches maps through portals. Use checks the index and passes online play to RequestOnline.
 * Offline, it throttles the chat message for closed portals; for an open portal it computes the
 * arrival point, writes the session and save data, stops the music, and hands off to ChangeMap,
 * which shows the loading overlay before loading the new scene. The _traveling flag blocks every
 * later offline trip until Reset is called. One shared timestamp throttles both closed-portal
 * messages and online requests.
 */
using Godot;

/// <summary>
/// Portalnutzung: der Screen blendet um, die laufende Session speichert ihren neuen
/// Standort selbst, bevor die neue Karte aus diesem Moment heraus startet.
/// </summary>
public static class PortalTravel
{
    private const ulong ClosedMessageIntervalMs = 4000; // gedrückt halten soll nicht spammen

    /// <summary>
    /// Set when a local map change starts and cleared only by Reset, so a trigger firing again
    /// during the transition does nothing.
    /// </summary>
    private static bool _traveling;
    /// <summary>
    /// Tick time in milliseconds before which no closed-portal message and no online portal request
    /// is sent.
    /// </summary>
    private static ulong _nextClosedMessage;

    public static void Reset()
    {
        _traveling = false;
    }

    /// <summary>Lokaler Sprung an eine Zielposition.</summary>
    public static void TravelTo(int level, Vector3 arrival)
    {
        SceneTree tree = Engine.GetMainLoop() as SceneTree;
        // Also refuses when the main loop is not a SceneTree, because there would be no way to
        // change the scene.
        if (_traveling || tree == null) return;

        _traveling = true;
        GameSession.VisitKingdom = null; // ein Reiseportal nimmt die normale Route
        GameSession.MapLevel = level;
        GameSession.SavedPosition = arrival;
        SaveGame.Save(arrival);
        Sfx.StopMusic();
        ChangeMap(tree);
    }

    /// <summary>Online-Sprünge entscheidet der Server nach Kartenbedingungen.</summary>
    public static void RequestOnline(int portalIndex)
    {
        ulong now = Time.GetTicksMsec();
        if (portalIndex >= 0 && now >= _nextClosedMessage)
        {
            // Online requests are throttled to one every 3000 ms: a request at 10000 ms blocks
            // further ones until 13000 ms; _traveling is not set here.
            _nextClosedMessage = now + 3000;
            Online.Send(new PortalMsg { Index = portalIndex });
            LoadingOverlay.ShowWaiting();
        }
    }

    public static void Use(int portalIndex)
    {
        if (_traveling || portalIndex < 0 || portalIndex >= MapShape.Portals.Count) return;
        PortalInfo info = MapShape.Portals[portalIndex];

        if (Online.Active)
        {
            RequestOnline(portalIndex);
            return;
        }

        if (info.TargetLevel <= 0)
        {
            ulong now = Time.GetTicksMsec();
            if (now >= _nextClosedMessage)
            {
                // Example: a message at 5000 ms suppresses the next one until 9000 ms, even while
                // the player stays inside the trigger.
                _nextClosedMessage = now + ClosedMessageIntervalMs;
                GameSession.Chat.AddSystem(TKeys.Tr("PORTAL_CLOSED"));
            }
            return;
        }

        SceneTree tree = Engine.GetMainLoop() as SceneTree;
        if (tree == null) return;
        // The flag is set before any session state changes, so a second Use during the same
        // transition returns early at the first check.
        _traveling = true;

        KingdomId? nextVisit = PortalData.VisitAfter(GameSession.Kingdom,
            GameSession.MapKingdom, GameSession.MapLevel,
            info.TargetLevel, info.TargetKingdom);
        // Without a visit kingdom, the player arrives in their own kingdom.
        KingdomId arrivalKingdom = nextVisit ?? GameSession.Kingdom;
        Vector3 arrival = MapShape.ArrivalPosition(
            arrivalKingdom, info.TargetLevel, info.TargetPortal);
        GameSession.VisitKingdom = nextVisit;

        // Level, position and save are written before the scene changes, so the new map starts
        // from this state.
        GameSession.MapLevel = info.TargetLevel;
        GameSession.SavedPosition = arrival;
        SaveGame.Save(arrival);
        Sfx.StopMusic();
        ChangeMap(tree);
    }

    private static async void ChangeMap(SceneTree tree)
    {
        // The overlay finishes showing before ChangeSceneToFile, which reads MapScenePath after
        // MapLevel has already been updated.
        await LoadingOverlay.ShowAndFlush(true);
        tree.ChangeSceneToFile(GameSession.MapScenePath);
    }
}
