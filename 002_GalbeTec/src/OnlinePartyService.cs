using Godot;

/// <summary>
/// Every party action goes to the server, which alone decides; the roster it
/// pushes is the truth the panel shows.
/// </summary>
public sealed class OnlinePartyService : IPartyService
{
    public void Invite(string name)
    {
        Online.Send(new PartyInviteMsg { Name = name });
        // The confirmation is shown as soon as the request goes out, not when the server accepts
        // it.
        GameSession.Chat.AddSystem(TKeys.Tr("PARTY_INVITE_SENT") + " " + name);
    }
    public void Leave() => Online.Send(new PartyLeaveMsg());
    public void Kick(string name) => Online.Send(new PartyKickMsg { Name = name });
    public void SendPing(float x, float z) => Online.Send(new PartyPingMsg { X = x, Z = z });

    public void AcceptInvite()
    {
        // The invite is cleared locally first, so the prompt disappears before the server answers.
        GameSession.Party.SetInvite(null);
        Online.Send(new PartyAnswerMsg { Accept = true });
    }

    public void DeclineInvite()
    {
        GameSession.Party.SetInvite(null);
        Online.Send(new PartyAnswerMsg { Accept = false });
    }
}
