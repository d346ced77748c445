/// <summary>Whether the retreat across the Orc Valley riverbed is open; the riverbed is then
/// painted as rock instead of sand (see AdventureGround). Nothing in the client opens it yet.</summary>
public static class ZuberaRetreat
{
    public static bool Open { get; set; }
}
