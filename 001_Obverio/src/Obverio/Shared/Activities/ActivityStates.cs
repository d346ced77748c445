namespace Obverio.Shared.Activities;

// A kingdom pioneer in the snapshot.
public sealed class PioneerState
{
    public int Id { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Yaw { get; set; }
    public int Mode { get; set; }   // PioneerMode as int
    public bool Post { get; set; }
}

// One member in PartyStateMsg.
public sealed class PartyMemberState
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public ClassId Class { get; set; }
    public string Role { get; set; } = "";
    public bool HasBranch { get; set; }
}
