/*
 * Drives the guild-war UI on one machine by building fake war messages and passing them to
 * WarClient.Handle, as a server would. Start reads the mode, waits on a 1.4-second timer, then
 * branches on the mode. Unmatched modes open the guild-war debug view on every Hud and, after a
 * further 0.6 seconds, send an overview. The "objectives" mode builds arena objectives from the
 * current map level. Wherever a guild is shown, the guild view is set before the war messages that
 * depend on it.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Single-machine playtest scenario for the guild-war UI.
/// Dev-only: inert unless OBVERIO_WARDEMO is set; OBVERIO_TESTPLAYER names the decoy.
/// </summary>
public static class WarDemo
{
    /// <summary>
    /// Does nothing unless OBVERIO_WARDEMO is non-empty; its value picks which fake war messages are
    /// fed in, and an unknown value falls through to the war overview panel.
    /// </summary>
    public static void Start(SceneTree tree)
    {
        string mode = DebugEnv.Get("OBVERIO_WARDEMO");
        if (mode.Length == 0) return;
        string name = DebugEnv.Get("OBVERIO_TESTPLAYER");
        // With no OBVERIO_TESTPLAYER set, the decoy looked up in "hud" mode is the one named
        // "Carla".
        if (name.Length == 0) name = "Carla";

        // Yields every descendant of node depth-first, each parent before its children, but never
        // node itself; each level of depth adds one nested enumerator.
        static IEnumerable<Node> Walk(Node node)
        {
            foreach (Node child in node.GetChildren())
            {
                yield return child;
                foreach (Node c in Walk(child)) yield return c;
            }
        }

        // Godot's CreateTimer arguments are seconds, process-always, physics and
        // ignore-time-scale. Process-always keeps the timer running while the tree is paused.
        tree.CreateTimer(1.4, true, false, false).Timeout += () =>
        {
            // Each matched case returns, so only an unmatched mode reaches the Hud walk below.
            switch (mode)
            {
                case "invite":
                    WarClient.Handle(new WarInviteMsg { Id = 1, From = "Woelfe", Kind = WarKind.Field, Minutes = 30, PointLimit = 500, Seconds = 240f });
                    return;
                case "join":
                    // The join call and the announce share war Id 1 and go out in this order.
                    WarClient.Handle(new WarJoinCallMsg { Id = 1, Opponent = "Woelfe", Kind = WarKind.Field, Minutes = 30, Seconds = 25f });
                    WarClient.Handle(new WarAnnounceMsg { Id = 1, GuildA = "Drachen", GuildB = "Woelfe", Kind = WarKind.Field, SecondsLeft = 120 });
                    return;
                case "hud":
                    // Only what the overlay renders; the open shop/panel would
                    // hide the arena HUD behind their dim layer.
                    GameSession.Guild.Set(new GuildView
                    {
                        Name = "Drachen",
                        Members = { new GuildMemberView { Name = GameSession.CharacterName, Leader = true, Online = true } },
                    }, GameSession.CharacterName);
                    // Sent after the guild is set. It shows a running Field war at 65 to 40, with
                    // 3 own and 4 opposing fighters.
                    WarClient.Handle(new WarStateMsg
                    {
                        Id = 1, Phase = "running", Kind = WarKind.Field,
                        Opponent = "Woelfe", ScoreOwn = 65, ScoreOpp = 40,
                        SecondsLeft = 1234, PointLimit = 500,
                        Participating = true, OwnCount = 3, OppCount = 4,
                    });
                    WarClient.Handle(new WarBuffMsg { Skill = "g_attack", Kind = "Attack", Percent = 6, Seconds = 45 });
                    RemotePlayer decoy = TestPlayers.Find(name);
                    // Find may return null when no decoy has that name; the null-conditional call
                    // then skips SetWar.
                    decoy?.SetWar(2);
                    return;
                case "objectives":
                    ShowObjectives();
                    return;
            }

            // Calls the debug view on every Hud found under the root, not just the first.
            foreach (Node n in Walk(tree.Root))
                if (n is Hud hud) hud.ShowGuildWarDebug();
            // The second timer fires 0.6 seconds after the debug view opens, and the guild is set
            // before the overview arrives.
            tree.CreateTimer(0.6, true, false, false).Timeout += () =>
            {
                GameSession.Guild.Set(new GuildView
                {
                    Name = "Drachen",
                    MaxMembers = 30,
                    Skills = new GuildSkillsView { Level = 8, RankPoints = 23 },
                    Members = { new GuildMemberView { Name = GameSession.CharacterName, Leader = true, Online = true } },
                }, GameSession.CharacterName);
                WarClient.Handle(new WarOverviewMsg
                {
                    RankPoints = 23, MinFighters = 1, FighterCount = 2,
                    Kinds =
                    {
                        new WarKindView { Kind = WarKind.Field, Enabled = true, DefaultMinutes = 30, MinMinutes = 5, MaxMinutes = 120 },
                        new WarKindView { Kind = WarKind.Arena },
                        new WarKindView { Kind = WarKind.Flags },
                        new WarKindView { Kind = WarKind.Shield },
                        new WarKindView { Kind = WarKind.Annihilation },
                        new WarKindView { Kind = WarKind.TimeAttack },
                    },
                    Fighters =
                    {
                        new WarFighterView { Name = GameSession.CharacterName, Level = 40, Online = true, Leader = true },
                        new WarFighterView { Name = "Bernd", Level = 37, Online = true },
                        new WarFighterView { Name = "Dora", Level = 22 },
                    },
                    History =
                    {
                        new WarHistoryView { Opponent = "Woelfe", ScoreOwn = 120, ScoreOpp = 80, Result = "won", RankDelta = 10 },
                        new WarHistoryView { Opponent = "Baeren", ScoreOwn = 30, ScoreOpp = 75, Result = "lost", RankDelta = -5 },
                        new WarHistoryView { Opponent = "Raben", ScoreOwn = 0, ScoreOpp = 0, Result = "draw", RankDelta = 3 },
                    },
                });
            };
        };
    }

    private static void ShowObjectives()
    {
        // Only maps 11 to 14 add objectives. Any other map sends an empty objectives message but
        // still gets a state message.
        int map = GameSession.MapLevel;
        int id = 1;

        // id is captured and post-incremented, so objectives are numbered 1, 2, 3… in creation
        // order. Hp, MaxHp and Points default to 0.
        WarObjectiveView Obj(WarObjectiveType type, int side, float x, float z,
            int hp = 0, int max = 0, int points = 0, bool carried = false) => new()
        {
            Id = id++, Type = type, Side = side, X = x, Z = z,
            Hp = hp, MaxHp = max, Points = points, Carried = carried,
        };

        var objs = new WarObjectivesMsg { Id = 1, OwnSide = 0 };
        switch (map)
        {
            case 11: // one relic per side at its start point
            {
                var s0 = GuildArenaSite.StartPoint(map, 0);
                var s1 = GuildArenaSite.StartPoint(map, 1);
                // Relics sit at each start point's X with Z fixed at 0.
                objs.Items.Add(Obj(WarObjectiveType.Flag, 0, s0.X, 0f));
                objs.Items.Add(Obj(WarObjectiveType.Flag, 1, s1.X, 0f));
                break;
            }
            case 12:
            {
                // The shield is placed 14 units below side 1's start X and is owned by side 1.
                float base0 = GuildArenaSite.StartPoint(map, 1).X - 14f;
                objs.Items.Add(Obj(WarObjectiveType.Shield, 1, base0, 0f, 4200, 6000));
                break;
            }
            case 13:
            {
                var spots = GuildArenaSite.AnnihilationSpots(map);
                // Takes spots 0, 1 and 6, so the spot list must hold at least seven entries or
                // indexing throws. Side -1 marks them as unowned.
                foreach (var i in new[] { 0, 1, 6 })
                {
                    var spot = spots[i];
                    var type = WarArenaConfig.TypeForPoints(spot.Points);
                    // Hp is three quarters of the maximum using integer division: a max of 1001
                    // gives 3003 / 4 = 750.
                    objs.Items.Add(Obj(type, -1, spot.X, spot.Z, WarArenaConfig.HpFor(type) * 3 / 4, WarArenaConfig.HpFor(type), spot.Points));
                }
                break;
            }
            case 14: // each side's trade posts
                // Both sides get a tower at each of their spots, at 3333 of 5000 hp.
                for (int side = 0; side < 2; side++)
                    foreach (var spot in GuildArenaSite.TimeAttackSpots(map, side))
                        objs.Items.Add(Obj(WarObjectiveType.Tower, side, spot.X, spot.Z, 3333, 5000));
                break;
        }

        // Objectives go out before the guild view and the war state.
        WarClient.Handle(objs);
        GameSession.Guild.Set(new GuildView
        {
            Name = "Drachen",
            Members = { new GuildMemberView { Name = GameSession.CharacterName, Leader = true, Online = true } },
        }, GameSession.CharacterName);
        WarClient.Handle(new WarStateMsg
        {
            Id = 1, Phase = "running", Kind = map == 10 ? WarKind.Arena : map == 11 ? WarKind.Flags : map == 12 ? WarKind.Shield : map == 13 ? WarKind.Annihilation : WarKind.TimeAttack,
            Opponent = "Woelfe", ScoreOwn = 2, ScoreOpp = 1, SecondsLeft = 1200,
            Participating = true, MapLevel = map, Round = map == 12 ? 1 : 0, Rounds = map == 12 ? 2 : 0,
            Role = map == 12 ? "attack" : "",
        });
        // The round-start notice, value 1, is the last message sent.
        WarClient.Handle(new WarNoticeMsg { Id = 1, Code = "round_start", Value = 1 });
    }
}
