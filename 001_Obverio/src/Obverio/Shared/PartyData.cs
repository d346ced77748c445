/*
 * Holds the local view of one party: members, leader id, per-member roles, lead rank and a pending
 * invite. Every mutating method ends by raising Changed, so listeners redraw from the current
 * state. The local player is identified by the SelfId marker, which IsLeader compares against
 * LeaderId.
 */
namespace Obverio.Shared;

public sealed class PartyData
{
    public const int MaxMembers = 8;
    public const string SelfId = "self";
    public const float InviteSeconds = 30f;
    /// <summary>
    /// Not readonly because SetMembers swaps in a fresh copy rather than filling the old list.
    /// </summary>
    private List<PartyMember> _members = new();
    private readonly Dictionary<string, string> _roles = new();

    public IReadOnlyList<PartyMember> Members => _members;
    public string? LeaderId { get; private set; }
    /// <summary>
    /// A lone member does not count as a party; InParty needs at least two entries.
    /// </summary>
    public bool InParty => _members.Count > 1;
    public bool IsLeader => LeaderId == SelfId;
    public bool IsFull => _members.Count >= MaxMembers;

    /// <summary>Lead-Reichweite der Gruppe.</summary>
    public int LeaderRank { get; private set; }

    /// <summary>
    /// Members without a stored role yield an empty string, never null.
    /// </summary>
    public string RoleOf(string id) => _roles.GetValueOrDefault(id) ?? "";
    /// <summary>
    /// Edits made through this live dictionary raise no event; callers use NotifyRolesChanged
    /// afterwards.
    /// </summary>
    public IDictionary<string, string> Roles => _roles;

    /// <summary>Uebernimmt die Rollen je Gruppenmitglied (leere Rollen entfallen) und die Lead-Reichweite.</summary>
    public void SetRoles(IEnumerable<KeyValuePair<string, string>> roles, int leaderRank)
    {
        _roles.Clear();
        foreach (var (id, role) in roles)
            if (!string.IsNullOrEmpty(role)) _roles[id] = role;
        LeaderRank = leaderRank;
        Changed?.Invoke();
    }

    /// <summary>Lead-Reichweite allein.</summary>
    public void SetLeaderRank(int rank)
    {
        // An unchanged rank returns early, so no Changed event fires.
        if (LeaderRank == rank) return;
        LeaderRank = rank;
        Changed?.Invoke();
    }

    public void NotifyRolesChanged() => Changed?.Invoke();

    public PartyInvite? PendingInvite { get; private set; }

    public void SetInvite(PartyInvite invite)
    {
        PendingInvite = invite;
        Changed?.Invoke();
    }

    public event Action? Changed;

    public void SetMembers(IEnumerable<PartyMember> members, string? leaderId = null)
    {
        _members = new List<PartyMember>(members);
        // Without an explicit leader, the first member leads; an empty list leaves LeaderId null.
        LeaderId = leaderId ?? _members.FirstOrDefault()?.Id;
        Changed?.Invoke();
    }

    /// <summary>
    /// Name lookups ignore case, while Remove matches by exact id.
    /// </summary>
    public bool Contains(string name) => _members.Any(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));

    public PartyMember? Find(string name) => _members.FirstOrDefault(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Add(PartyMember member)
    {
        _members.Add(member);
        // Only the first added member becomes leader; later adds keep the existing leader.
        LeaderId ??= member.Id;
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        _members.RemoveAll(member => member.Id == id);
        _roles.Remove(id);
        // If one member or none remains, the party dissolves completely, clearing roles and
        // leader.
        if (_members.Count <= 1)
        {
            _members.Clear();
            _roles.Clear();
            LeaderId = null;
        }
        else if (LeaderId == id)
        {
            // When the leader leaves, the first remaining member takes over and all roles are
            // dropped.
            LeaderId = _members[0].Id;
            _roles.Clear();
        }
        Changed?.Invoke();
    }

    public void Clear()
    {
        _members.Clear();
        _roles.Clear();
        LeaderId = null;
        Changed?.Invoke();
    }
}
