namespace Obverio.Shared;

// One running buff in BuffStateMsg; Kind is the BuffKind name.
public sealed class BuffEntry
{
    public string Skill { get; set; } = "";
    public string Kind { get; set; } = "";
    public float Amount { get; set; }
    public float Seconds { get; set; }
}
