/// <summary>
/// Weather kinds: clear, rain, storm or snow; Clear is the default.
/// </summary>
public enum WeatherKind
{
    Clear,
    Rain,
    Storm,
    Snow
}
