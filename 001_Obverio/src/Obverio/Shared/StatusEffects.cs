/*
 * The server sends the active statuses as a list, each entry a status name with its seconds.
 */
namespace Obverio.Shared;

public sealed class StatusEntry
{
    public string Status { get; set; } = "";
    public float Seconds { get; set; }
}

public sealed class StatusStateMsg : ServerMsg
{
    public List<StatusEntry> Statuses { get; set; } = new();
}
