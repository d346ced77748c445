/*
 * Three client requests, select, ride and cage, each naming a mount by a string Id.
 */
namespace Obverio.Shared;

/// <summary>Choose the mount to ride.</summary>
public sealed class MountSelectMsg : ClientMsg
{ public string Id { get; set; } = ""; }

public sealed class MountRideMsg : ClientMsg
{ public string Id { get; set; } = ""; }

public sealed class MountCageMsg : ClientMsg
{ public string Id { get; set; } = ""; }
