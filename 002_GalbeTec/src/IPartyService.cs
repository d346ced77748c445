/// <summary>
/// Party contract covering invites, leaving, kicking, and pinging an x, z position.
/// </summary>
public interface IPartyService
{
    void Invite(string name);
    void Leave();
    void Kick(string name);
    void SendPing(float x, float z);
    void AcceptInvite();
    void DeclineInvite();
}
