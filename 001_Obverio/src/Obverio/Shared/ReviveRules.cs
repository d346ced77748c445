/*
 * Sets revive timing: reviving in place needs 10 seconds dead, reviving in the city needs 3, and
 * AutoCityDue turns true at 180. Wait returns the seconds remaining, never below zero.
 */
namespace Obverio.Shared;

public static class ReviveRules
{
    public const float HereDelay = 10, CityDelay = 3, AutoCityDelay = 180;

    public static bool AutoCityDue(float deadSeconds) => deadSeconds >= AutoCityDelay;
    public static float Delay(bool here) => here ? HereDelay : CityDelay;
    public static float Wait(bool here, float deadSeconds) => Math.Max(0, Delay(here) - deadSeconds);
    public static bool Allowed(bool here, float deadSeconds) => deadSeconds >= Delay(here);
}
