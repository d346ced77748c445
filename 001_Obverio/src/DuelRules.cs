/// <summary>
/// Düello davetinin başlayabilir olup olmadığı; sunucu ve istemci aynı kuralı kullanır.
/// </summary>
public static class DuelRules
{
  /// <summary>null = başlayabilir; yoksa yayın kodu.</summary>
  public static string CanStart(in PvpFighter challenger, in PvpFighter target, float distance,
    bool eitherInDuel, bool eitherBusy)
  {
    if (challenger.Dead || target.Dead) return "pvp_dead";
    if (challenger.InSafeZone || target.InSafeZone) return "pvp_safe_zone";
    int min = PvpConfig.MinPvpLevel;
    // Unlike open PvP, duels need both sides at the minimum level regardless of territory.
    if (challenger.Level < min || target.Level < min) return "duel_level";
    if (eitherInDuel) return "duel_busy";
    if (eitherBusy) return "duel_locked";
    // Distance is checked last, so busy or level refusals take precedence over duel_far.
    if (distance > PvpConfig.DuelMaxDistance) return "duel_far";
    return null;
  }
}
