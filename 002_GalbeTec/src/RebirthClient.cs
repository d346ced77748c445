using System.Collections.Generic;
using Obverio.Shared;
using Godot;

/// <summary>
/// The client's side of the level-cap rebirth: the request, the confirmation,
/// and the character card's lines about it.
/// Online the server decides; the offline run computes on this client.
/// </summary>
public static class RebirthClient
{
    /// <summary>
    /// Only one rebirth per character: once Reborn is set, the request is never offered again.
    /// </summary>
    public static bool CanAsk(CharacterStats stats)
        => RebirthConfig.Enabled && !stats.Reborn && stats.Level >= RebirthConfig.MinLevel;

    /// <summary>Asks for the rebirth - behind the irreversible warning.</summary>
    public static void Ask()
    {
        // The check repeats here so that a stale button cannot open the confirmation.
        if (!CanAsk(GameSession.Stats)) return;
        EffectItemPrompt.Confirm(
            string.Format(
                TKeys.Tr("REBIRTH_CONFIRM"), RebirthConfig.ResetLevel,
                RebirthConfig.MalusUntilLevel, RebirthConfig.ExpMalusPercent, RebirthConfig.LootMalusPercent),
            Send);
    }

    private static void Send()
    {
        // Online only the request goes out; the server's reply decides the outcome and sends the
        // message.
        if (Online.Active)
        {
            Online.Send(new RebirthDoMsg());
            return;
        }
        // Offline the same run happens here.
        var outcome = RebirthRules.Perform(
            GameSession.Stats, GameSession.Quests,
            System.DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // A failure is shown through its code upper-cased as the key, following the same
        // convention as ErrorText.
        GameSession.Chat.AddSystem(TKeys.Tr(outcome == RebirthResult.Ok ? "REBIRTH_OK" : RebirthRules.Code(outcome).ToUpperInvariant()));
    }

    public static void SpendPoint(StatAttribute attribute)
    {
        if (Online.Active)
        {
            // Online, the point count is checked on the client before sending; offline,
            // SpendStatPoint handles it.
            if (GameSession.Stats.StatPoints > 0)
                Online.Send(new StatSpendMsg { Attribute = attribute });
            return;
        }
        GameSession.Stats.SpendStatPoint(attribute);
    }

    /// <summary>
    /// The translated text for a rebirth rejection, or null for other codes.
    /// </summary>
    public static string ErrorText(string code)
        => code != null && code.StartsWith("rebirth_", System.StringComparison.Ordinal) ? TKeys.Tr(code.ToUpperInvariant()) : null;

    /// <summary>
    /// The character card's lines after a rebirth: the rank, the carried
    /// bonuses and the malus while it runs. Empty without a rebirth.
    /// </summary>
    public static string[] InfoLines(CharacterStats stats)
    {
        // A character without a rebirth gets an empty array, not null, so callers can iterate it
        // straight away.
        if (!stats.Reborn) return System.Array.Empty<string>();
        List<string> lines =
        [
            TKeys.Tr("REBIRTH_RANK"),
            string.Format(
                TKeys.Tr("REBIRTH_BONUS"), stats.RebirthAttack, stats.RebirthDefense, stats.RebirthMaxHp,
                stats.RebirthAttackSpeed, stats.RebirthCastSpeed, stats.RebirthLifesteal),
        ];
        // The malus line shows only while InMalus holds, and uses the configured end level and
        // percentages.
        if (stats.InMalus)
        {
            lines.Add(string.Format(
                TKeys.Tr("REBIRTH_MALUS"), RebirthConfig.MalusUntilLevel,
                RebirthConfig.ExpMalusPercent, RebirthConfig.LootMalusPercent));
        }
        return [.. lines];
    }
}
