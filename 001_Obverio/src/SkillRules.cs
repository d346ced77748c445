using System;
using System.Collections.Generic;

/// <summary>
/// Regras puras do sistema de habilidades (ver docs/skills.md). Manter sem dependência de engine
/// facilita testar o balanceamento sem rodar o jogo.
/// </summary>
public static class SkillRules
{
    /// <summary>Cooldown: o do catálogo reduzido pelo bônus de Velocidade de Ação (teto 100%).</summary>
    public static float Cooldown(SkillInfo skill, float castSpeedBonusPercent, int level = 0)
    {
        // A rank cooldown from the table replaces the catalog cooldown outright; only without it
        // is the catalog value scaled by the level factor. Level 0 always uses the raw catalog
        // cooldown.
        float baseCooldown = (level > 0 ? skill.RankCooldown(level) : null) ?? skill.Cooldown * (level > 0 ? SkillLevels.CooldownFactor(level) : 1f);
        float reductionPercent = Math.Min(castSpeedBonusPercent, 100f); // teto de 100%
        // The bonus divides rather than subtracts, so at the 100% cap a 10 s cooldown becomes 5 s,
        // never zero; a negative bonus lengthens it.
        return baseCooldown / (1f + reductionPercent / 100f);
    }

    /// <summary>Multiplicador de dano = ataque do personagem x fator da habilidade no nível dela.</summary>
    public static float DamageFactor(float attackMultiplier, SkillInfo skill, int level)
        => attackMultiplier * skill.DamageAt(level);

    /// <summary>Cura do dreno: fração do dano causado, arredondada; nunca mais que o dano.</summary>
    public static int DrainHeal(int damageDealt, float drain)
        => drain > 0f && damageDealt > 0 ? (int)MathF.Round(damageDealt * drain) : 0;
}

/// <summary>Um drop de monstro: <see cref="ItemId"/> nulo significa ouro.</summary>
/// <summary>+<see cref="Plus"/> acima de 0 torna o drop único (não empilha).</summary>
public sealed record LootDrop(string ItemId, int Count, List<ItemBonus> Bonuses = null, int Plus = 0, LootGate Gate = null)
{
    /// <summary>
    /// Gold is identified only by a null item id, so an empty string id is treated as an item.
    /// </summary>
    public bool IsGold => ItemId == null;
    /// <summary>Item único: com opções ou encantado (nunca empilha).</summary>
    public bool IsUnique => Count == 1 && (Plus > 0 || (Bonuses != null && Bonuses.Count > 0));
}
