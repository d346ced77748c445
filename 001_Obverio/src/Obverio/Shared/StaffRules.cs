namespace Obverio.Shared;

/// <summary>
/// Who may act on whom in the staff tools. An Admin is out of reach of
/// everyone; only an Admin may act on a Game Master. Config admins are
/// reachable by no one.
/// </summary>
public static class StaffRules
{
    public static bool CanModerate(bool actorIsAdmin, string targetRole, bool targetIsConfigAdmin)
    {
        // Admin and config-admin targets are refused before the actor is looked at, so not even an
        // Admin can act on another Admin.
        if (targetIsConfigAdmin || targetRole == "admin") return false;
        // A non-admin actor reaches only players; any other role, such as a Game Master, needs an
        // Admin.
        return actorIsAdmin || targetRole == "player";
    }
}
