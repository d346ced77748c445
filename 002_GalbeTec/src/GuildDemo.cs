/// <summary>Gildendemo-Daten für visuelle Proofs.</summary>
public static class GuildDemo
{
    /// <summary>
    /// Only "skills" and modes beginning with "demo" count as demo modes.
    /// </summary>
    public static bool IsDemo(string mode) =>
        mode.StartsWith("demo") || mode == "skills";

    public static void Apply(string mode, Hud hud)
    {
        // "Held" is used when the session has no character name.
        string self = string.IsNullOrEmpty(GameSession.CharacterName) ? "Held" : GameSession.CharacterName;
        var save = new GuildSave
        {
            Name = "Drachen",
            Notice = "Treffen heute um 20 Uhr am Marktplatz",
            NoticeBy = "Anna",
            Kingdom = GameSession.Kingdom,
            Members =
            {
                new GuildMemberSave { Name = self, Level = 48, Class = GameSession.Class, Rank = 0, IsLeader = true },
                new GuildMemberSave { Name = "Anna", Level = 52, Class = ClassId.Mage, Rank = 1 },
                new GuildMemberSave { Name = "Bernd", Level = 40, Class = ClassId.Warrior, Rank = 2 },
                new GuildMemberSave { Name = "Clara", Level = 17, Class = ClassId.Ninja, Rank = 14 }
            }
        };
        // This adds 15 rank entries. Only indices 1 and 2 get a name and permissions (63 and 3),
        // and every other entry stays empty with 0.
        for (int i = 0; i < 15; i++)
            save.Ranks.Add(new GuildRankSave
            {
                Name = i switch { 1 => "Offizier", 2 => "Wache", _ => "" },
                Permissions = i switch { 1 => 63, 2 => 3, _ => 0 }
            });
        // The guild is restored first, so the handover and the demo skills below apply to it.
        LocalGuildService.Restore(save);
        if (mode == "demoinvite") GameSession.Guild.SetHandover(new GuildInvite("Drachen", "Anna"));
        // "demoguard" stops here and opens no debug view.
        if (mode == "demoguard") return;

        if (mode == "skills")
        {
            LocalGuildService.SetDemoSkills(12, 600, new[] { ("g_attack", 7), ("g_defense", 3) });
            hud.ShowGuildSkillsDebug();
            return;
        }

        // Every other mode opens the guild debug view with flags set from the mode, and an
        // unmatched demo mode leaves all flags off.
        hud.ShowGuildDebug(
            debugRanks: mode == "demoranks",
            debugMember: mode == "demomember" ? "bernd" : null,
            debugPick: mode == "demopick");
    }
}
