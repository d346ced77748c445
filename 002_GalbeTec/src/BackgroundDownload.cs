using Godot;

/// <summary>
/// Hintergrund-Download auf Android: startet und beendet den Dienst per JavaClassWrapper.
/// Außerhalb von Android ohne Wirkung.
/// </summary>
public static class BackgroundDownload
{
    const string ServiceClass = "com.godot.game.DownloadService";

    static GodotObject _service;
    // Die Berechtigung wird nur einmal, beim ersten Start, angefragt.
    static bool _asked;

    public static void Start(string title, string text)
    {
        if (OS.GetName() != "Android") return;
        try
        {
            if (!_asked)
            {
                // Set before the request, so even a throwing request is not repeated.
                _asked = true;
                OS.RequestPermission("POST_NOTIFICATIONS");
            }
            // The wrapper is cached; if Wrap yields null, the call is skipped and the next Start
            // tries again.
            _service ??= JavaClassWrapper.Wrap(ServiceClass);
            _service?.Call("start", title, text);
        }
        catch (System.Exception e)
        {
            // Kein Grund, den Download abzubrechen.
            GD.PushWarning("Hintergrund-Download nicht möglich: " + e.Message);
        }
    }

    public static void Stop()
    {
        // Does nothing if Start never obtained the service.
        if (OS.GetName() != "Android" || _service == null) return;
        try { _service.Call("stop"); }
        catch (System.Exception e) { GD.PushWarning("Hintergrund-Download nicht beendet: " + e.Message); }
    }
}
