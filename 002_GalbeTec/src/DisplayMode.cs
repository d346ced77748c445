/// <summary>
/// Chooses between fullscreen and windowed display; Fullscreen, being value zero, is the default.
/// </summary>
public enum DisplayMode
{
    Fullscreen,
    Window
}
