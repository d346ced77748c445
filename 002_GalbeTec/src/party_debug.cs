/*
 * Runs party actions locally without a network and parses slash commands typed into chat.
 * LocalPartyService implements IPartyService on top of GameSession.Party, with test players acting
 * as the other side: invitations go to TestPlayers, and accepting one builds a party from the
 * inviter and the own character. ChatCommands.TryRun is the entry point for chat input. It returns
 * false only for text without a leading slash; otherwise it consumes the line and dispatches on
 * the first word to the party service, the guild service, admin commands or local world settings.
 * Unknown words print the party help.
 */
using System.Linq;
using Godot;

// Lokaler Stellvertreter der Gruppe: dieselben Zustände wie später der Server,
// ohne Netz. Einladungen an lokale Testspieler, Mitglieder zum Probieren.
public sealed class LocalPartyService : IPartyService
{
    /// <summary>
    /// Each access reads the current GameSession.Party.
    /// </summary>
    private static PartyData Party => GameSession.Party;

    public void Invite(string name)
    {
        // Someone outside a party may always invite; inside a party only the leader may.
        if (Party.InParty && !Party.IsLeader)
        {
            Say("PARTY_LEADER_ONLY");
            return;
        }
        if (Party.IsFull)
        {
            Say("PARTY_FULL");
            return;
        }
        RemotePlayer target = TestPlayers.Find(name);
        // Only local test players can be found. An invited test player answers through its own
        // AcceptPartyLater, not through AcceptInvite.
        if (target != null)
        {
            GameSession.Chat.AddSystem($"{TKeys.Tr("PARTY_INVITE_SENT")} {target.Name}");
            target.AcceptPartyLater();
        }
        else
        {
            GameSession.Chat.AddSystem(TKeys.Tr("PARTY_NOT_FOUND") + ": " + name);
        }
    }

    // Ohne Netz gibt es niemanden, an den die Markierung ginge.
    public void SendPing(float x, float z)
    {
    }

    public static void ReceiveInvite(string from, string fromId)
    {
        // The invite is ignored when the sender is blocked, another invite is already pending, or
        // the sender is already a member, so at most one invite waits at a time.
        if (PlayerBlocks.IsBlocked(from) || Party.PendingInvite != null || Party.Contains(from))
        {
            return;
        }
        Party.SetInvite(new PartyInvite(from, fromId));
    }

    public void AcceptInvite()
    {
        PartyInvite invite = Party.PendingInvite;
        // Does nothing without a pending invite.
        if (invite == null)
        {
            return;
        }
        // The invite is cleared before the party check, so accepting while already in a party just
        // consumes the invite.
        Party.SetInvite(null);
        if (Party.InParty)
        {
            return;
        }
        CharacterStats stats = GameSession.Stats;
        // An empty character name becomes "Held".
        string ownName = string.IsNullOrEmpty(GameSession.CharacterName) ? "Held" : GameSession.CharacterName;
        // The inviter is added first with fixed values (level 1, 100 of 100 HP, Scout). The own
        // character follows with id "self" and its real stats, in the same argument positions.
        Party.Add(new PartyMember(invite.FromId, invite.From, 1, 100, 100, ClassId.Scout, false, true));
        Party.Add(new PartyMember("self", ownName, stats.Level, stats.Hp, stats.MaxHp, GameSession.Class, true, true));
        GameSession.Chat.AddSystem(invite.From + " " + TKeys.Tr("PARTY_JOINED"));
    }

    public void DeclineInvite()
    {
        Party.SetInvite(null);
    }

    public void Leave()
    {
        if (!Party.InParty)
        {
            Say("PARTY_NOT_IN");
            return;
        }
        Party.Clear();
        Say("PARTY_LEFT");
    }

    public void Kick(string name)
    {
        if (!Party.InParty)
        {
            Say("PARTY_NOT_IN");
            return;
        }
        if (!Party.IsLeader)
        {
            Say("PARTY_LEADER_ONLY");
            return;
        }
        PartyMember target = Party.Find(name);
        // The own entry cannot be kicked; asking for it reports not found, the same as an unknown
        // name.
        if (target != null && !target.IsSelf)
        {
            Party.Remove(target.Id);
            GameSession.Chat.AddSystem(target.Name + " " + TKeys.Tr("PARTY_KICKED"));
        }
        else
        {
            GameSession.Chat.AddSystem(TKeys.Tr("PARTY_NOT_FOUND") + ": " + name);
        }
    }

    public static void AddTestMember(string name, int level, ClassId classId, bool hasBranch = true)
    {
        // Does nothing when the party is full. Otherwise the own character is added first if it is
        // missing, so test members never stand in a party without it.
        if (Party.IsFull)
        {
            return;
        }
        if (!Party.Members.Any(member => member.IsSelf))
        {
            CharacterStats stats = GameSession.Stats;
            string ownName = string.IsNullOrEmpty(GameSession.CharacterName) ? "Held" : GameSession.CharacterName;
            Party.Add(new PartyMember("self", ownName, stats.Level, stats.Hp, stats.MaxHp, GameSession.Class, true, true));
        }
        // The id is "test_" plus the name, the same form RunPartyTest gives the sender of a test
        // invite.
        Party.Add(new PartyMember("test_" + name, name, level, 100, 100, classId, false, hasBranch));
        GameSession.Chat.AddSystem(name + " " + TKeys.Tr("PARTY_JOINED"));
    }

    private static void Say(string key)
    {
        GameSession.Chat.AddSystem(TKeys.Tr(key));
    }
}

// Schrägstrich-Befehle im Chat: Gruppe, Gilde, Flüstern, Welt und Testbefehle
public static class ChatCommands
{
    public static bool TryRun(string text)
    {
        // This is the only path that returns false; every slash line is handled, even if only by
        // printing help.
        if (!text.StartsWith('/'))
        {
            return false;
        }
        // The line is split at the first space with a limit of 2, removing empty entries and
        // trimming both parts. "/w Anna hi there" gives the keyword "w" and the argument "Anna hi
        // there".
        string[] parts = text[1..].Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // The keyword is lower-cased so "/INVITE" works; the argument keeps its case.
        string keyword = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        string argument = parts.Length > 1 ? parts[1] : "";
        IPartyService party = GameSession.PartyService;
        switch (keyword)
        {
            // A guarded case whose condition fails drops to default and prints the party help,
            // e.g. "/invite" on its own.
            case "invite" when argument.Length > 0:
                party.Invite(argument);
                break;
            case "leave":
                party.Leave();
                break;
            case "kick" when argument.Length > 0:
                party.Kick(argument);
                break;
            case "party":
                ListParty();
                break;
            // A whisper needs both a name and a text, so the argument must contain a space.
            case "w" when argument.Contains(' '):
                RunWhisper(argument);
                break;
            case "ptest" when argument.Length > 0:
                RunPartyTest(argument);
                break;
            case "gcreate" when argument.Length > 0:
                GameSession.GuildService.Create(argument);
                break;
            case "ginvite" when argument.Length > 0:
                GameSession.GuildService.Invite(argument);
                break;
            case "gaccept":
                GameSession.GuildService.AcceptInvite();
                break;
            case "gdecline":
                GameSession.GuildService.DeclineInvite();
                break;
            case "gleave":
                GameSession.GuildService.Leave();
                break;
            case "gkick" when argument.Length > 0:
                GameSession.GuildService.Kick(argument);
                break;
            // A rank change needs exactly two words: a name and a number.
            case "grank" when argument.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Length == 2:
                RunGuildRank(argument);
                break;
            case "gnotice":
                GameSession.GuildService.SetNotice(argument);
                break;
            case "gdisband":
                GameSession.Chat.AddSystem(TKeys.Tr("GUILD_DISBAND_AT_GUARD"));
                break;
            case "gtest" when argument.Length > 0:
                RunGuildTest(argument);
                break;
            case "item":
            case "monster":
                AdminCommands.Run(keyword, argument);
                break;
            case "ghelp":
                GameSession.Chat.AddSystem(TKeys.Tr("GUILD_HELP"));
                break;
            case "editor":
                if (GameSession.IsAdmin)
                {
                    // The editor toggle is deferred to idle time with CallDeferred instead of
                    // running inside chat input handling.
                    Callable.From(() => MapEditor.Toggle(WorldMap.Current)).CallDeferred();
                }
                else
                {
                    GameSession.Chat.AddSystem(TKeys.Tr("ADMIN_ONLY"));
                }
                break;
            // Six world words share one handler, which checks admin rights itself.
            case "storm" or "rain" or "snow" or "night" or "clear" or "day":
                RunAdminWorld(keyword);
                break;
            default:
                GameSession.Chat.AddSystem(TKeys.Tr("PARTY_HELP"));
                break;
        }
        return true;
    }

    /// <summary>
    /// Only test players are found. The line is added to the own chat with "-&gt; " and the
    /// target's name.
    /// </summary>
    private static void RunWhisper(string argument)
    {
        string[] parts = argument.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (parts.Length == 2)
        {
            RemotePlayer target = TestPlayers.Find(parts[0]);
            if (target != null)
            {
                GameSession.Chat.Add(new ChatMessage(ChatKind.Normal, "-> " + target.PlayerName, parts[1]));
                return;
            }
        }
        GameSession.Chat.AddSystem(TKeys.Tr("PARTY_NOT_FOUND") + ": " + parts[0]);
    }

    private static void RunPartyTest(string argument)
    {
        if (!GameSession.IsAdmin)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("ADMIN_ONLY"));
            return;
        }
        string[] parts = argument.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            return;
        }
        if (parts[0] == "player")
        {
            TestPlayers.Spawn(parts[1]);
            return;
        }
        if (parts[0] == "invite")
        {
            LocalPartyService.ReceiveInvite(parts[1], "test_" + parts[1]);
            return;
        }
        if (parts[0] == "member")
        {
            string[] tokens = parts[1].Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // Takes a name and an optional "nobranch"; level 10 and Warrior are fixed. For
            // example, "/ptest member Kai nobranch" adds Kai without a branch.
            LocalPartyService.AddTestMember(tokens[0], 10, ClassId.Warrior, tokens.Length < 2 || tokens[1] != "nobranch");
        }
    }

    private static void RunGuildRank(string argument)
    {
        string[] parts = argument.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // Ranks are typed as 1 to 15 and passed on as 0 to 14, so "/grank Kai 3" sets rank 2.
        if (int.TryParse(parts[1], out int number) && number >= 1 && number <= 15)
        {
            GameSession.GuildService.SetMemberRank(parts[0], number - 1);
        }
        else
        {
            GameSession.Chat.AddSystem(TKeys.Tr("GUILD_HELP"));
        }
    }

    private static void RunGuildTest(string argument)
    {
        if (!GameSession.IsAdmin)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("ADMIN_ONLY"));
            return;
        }
        string[] parts = argument.Split(' ', 2, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 2 && parts[0] == "add")
        {
            string[] tokens = parts[1].Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // The rank defaults to 5 when it is missing or not a number.
            LocalGuildService.AddTestMember(tokens[0], tokens.Length > 1 && int.TryParse(tokens[1], out int rank) ? rank : 5);
        }
        else if (parts.Length == 2 && parts[0] == "invite")
        {
            LocalGuildService.SimulateInvite(parts[1], "Testmeister");
        }
    }

    // Tageszeit und Wetter lokal setzen
    private static void RunAdminWorld(string command)
    {
        if (!GameSession.IsAdmin)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("ADMIN_ONLY"));
            return;
        }
        string key;
        switch (command)
        {
            case "day":
                DayNight.SetNight(false);
                key = "TIME_DAY_SET";
                break;
            case "night":
                DayNight.SetNight(true);
                key = "TIME_NIGHT_SET";
                break;
            case "rain":
                DayNight.SetWeather(WeatherKind.Rain);
                key = "WEATHER_RAIN_SET";
                break;
            case "storm":
                DayNight.SetWeather(WeatherKind.Storm);
                key = "WEATHER_STORM_SET";
                break;
            case "snow":
                DayNight.SetWeather(WeatherKind.Snow);
                key = "WEATHER_SNOW_SET";
                break;
            // Only "clear" reaches this branch, since TryRun passes just the six world words here.
            default: // clear
                DayNight.SetWeather(WeatherKind.Clear);
                key = "WEATHER_CLEAR_SET";
                break;
        }
        GameSession.Chat.AddSystem(TKeys.Tr(key));
    }

    private static void ListParty()
    {
        PartyData party = GameSession.Party;
        if (!party.InParty)
        {
            GameSession.Chat.AddSystem(TKeys.Tr("PARTY_NOT_IN"));
            return;
        }
        foreach (PartyMember member in party.Members)
        {
            // The leader is marked with "* ".
            string marker = member.Id == party.LeaderId ? "* " : "";
            GameSession.Chat.AddSystem($"{marker}{member.Name}  {TKeys.Tr("HUD_LEVEL")} {member.Level}");
        }
    }
}
