/// <summary>Bir krallığın bulunulan odaya göre konumu: oda bir krallığa ait değil /
/// kendi krallığı / başka krallık.</summary>
public enum Territory { Unknown, Own, Enemy }

/// <summary>Bir karakterin PvP fotoğrafı (o anda ne olduğu: seviyesi, krallığı,
/// hayatta mı, güvenli bölgede mi).</summary>
public readonly record struct PvpFighter(int Level, KingdomId Kingdom, bool Dead, bool InSafeZone);

/// <summary>Saldırgan ve hedef arasındaki ilişki. RoomKingdom: odanın krallığı
/// (null = krallık alanı dışında). WarOpponents: savaşta karşı taraflar; aynı krallık
/// yasağı kalkar.</summary>
public readonly record struct PvpContext(KingdomId? RoomKingdom, bool SameParty, bool SameGuild, DuelRelation Duel, bool WarOpponents = false);

/// <summary>Karar + ret kodu (istemciye dönen yayın kodu). İzinliyse Code boş ve
/// Reason izin nedenidir; retse Reason None.</summary>
public readonly record struct PvpVerdict(bool Allowed, string Code, PvpReason Reason)
{
  /// <summary>
  /// Allowed verdicts carry an empty code, never null.
  /// </summary>
  public static PvpVerdict Yes(PvpReason reason) => new() { Allowed = true, Code = "", Reason = reason };
  /// <summary>
  /// Refusals always carry Reason None; callers read the code instead.
  /// </summary>
  public static PvpVerdict No(string code) => new() { Code = code, Reason = PvpReason.None };
}

/// <summary>
/// PvP'nin saf kuralı (sunucu + istemci ortak, spec: PvP Kuralları).
/// </summary>
public static class PvpRules
{
  /// <summary>Krallığın, odanın krallığına göre konumu.</summary>
  public static Territory TerritoryFor(KingdomId kingdom, KingdomId? roomKingdom)
  {
    // A room with no kingdom is never Own, so the newbie protection below does not apply there.
    if (roomKingdom is null) return Territory.Unknown;
    return roomKingdom == kingdom ? Territory.Own : Territory.Enemy;
  }

  /// <summary>
  /// Saldırgan hedefe saldırabilir mi: ölü ya da güvenli bölgedeki taraf, düello durumu,
  /// aynı grup/lonca, aynı krallık (savaş dışında) ve kendi topraklarındaki yeni oyuncu
  /// koruması sırayla denetlenir.
  /// </summary>
  public static PvpVerdict CanAttack(in PvpFighter attacker, in PvpFighter target, in PvpContext context)
  {
    if (attacker.Dead || target.Dead) return PvpVerdict.No("pvp_dead");
    if (attacker.InSafeZone || target.InSafeZone) return PvpVerdict.No("pvp_safe_zone");

    // Duel state overrides every later rule: fighting duelists may hit each other even as allies
    // or the same kingdom.
    switch (context.Duel)
    {
      case DuelRelation.Fighting: return PvpVerdict.Yes(PvpReason.Duel);
      case DuelRelation.Countdown: return PvpVerdict.No("pvp_duel_wait");
      case DuelRelation.Other: return PvpVerdict.No("pvp_duel_other");
    }

    // Party and guild refusal is checked before war, so war opponents in the same guild are still
    // refused.
    if (context.SameParty || context.SameGuild) return PvpVerdict.No("pvp_ally");

    bool war = context.WarOpponents;
    if (attacker.Kingdom == target.Kingdom && !war) return PvpVerdict.No("pvp_same_kingdom"); // savaşta aynı krallığa da saldırılabilir.

    int min = PvpConfig.MinPvpLevel; // yeni oyuncu kendi topraklarında korunur.
    // A low-level attacker in their own kingdom's room may not start fights at all.
    if (attacker.Level < min && TerritoryFor(attacker.Kingdom, context.RoomKingdom) == Territory.Own)
      return PvpVerdict.No("pvp_newbie_self");
    // A protected target can still be attacked by someone of equal or lower level.
    if (target.Level < min && TerritoryFor(target.Kingdom, context.RoomKingdom) == Territory.Own && attacker.Level > target.Level)
      return PvpVerdict.No("pvp_newbie_target");

    // Warring is reported only when war lifted the same-kingdom ban.
    return PvpVerdict.Yes(war && attacker.Kingdom == target.Kingdom ? PvpReason.War : PvpReason.Kingdom);
  }
}
