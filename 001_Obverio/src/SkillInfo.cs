using System;

/// <summary>
/// Uma habilidade ativa com vinculação rápida <c>F1</c>–<c>F4</c> (ver docs/skills.md). O dano
/// é multiplicado pelo ataque de quem conjura; a linha visual é fixada pelo <see cref="Color"/>
/// da skill (o personagem não tem linha individual). A âncora é o conjurador, o alvo
/// congelado ou o próprio jogador, conforme o <see cref="Shape"/>. Nomes ainda provisórios.
/// Cada uma das <see cref="MaxLevel"/> ranks custa 1 ponto e aumenta <see cref="Damage"/>;
/// o cooldown cai via Velocidade de Ação.
/// </summary>
public record SkillInfo(string Id, string NameKey, ClassId Class, SkillShape Shape,
    float Range, float Width, float Damage, int SpCost, float Cooldown, BuffKind Buff,
    float BuffAmount, float BuffSeconds, float Drain, string IconPath, Rgb Color, int RequiredLevel, string Branch = "", bool Placeholder = false, SkillRanks Ranks = null)
{
    /// <summary>Tabela de rank importada do arquivo JSON, se esta skill a possui.</summary>
    public SkillRanks RankTable => Ranks ?? SkillRanks.Empty;

    /// <summary>
    /// Levels below 1 are read as rank 1, so level 0 gets the first rank's values.
    /// </summary>
    private float? RankValue(SkillRankValue value, int level) => RankTable.At(value, Math.Max(1, level));

    /// <summary>
    /// A table value is rounded to the nearest integer; without one the flat catalog cost applies.
    /// </summary>
    public int SpCostAt(int level) => RankValue(SkillRankValue.SpCost, level) is { } c ? (int)MathF.Round(c) : SpCost;

    /// <summary>Duração predefinida antes de efeitos universais (gelo 50%, etc.).</summary>
    public float BuffSecondsAt(int level) => RankValue(SkillRankValue.Seconds, level) ?? BuffSeconds;

    /// <summary>Cooldown direto da PDF (98-90%...); <c>null</c> usa a fórmula de cooldown.</summary>
    public float? RankCooldown(int level) => RankValue(SkillRankValue.Cooldown, level);

    /// <summary>Chance de atordoar; 0 quando o rank não informa (só <see cref="SkillShape.StunStrike"/>).</summary>
    public float StunChanceAt(int level) => RankValue(SkillRankValue.StunChance, level) ?? 0;

    /// <summary>Ataque/Defesa/Vel. de ataque/Vel. de movimento/Vulnerabilidade do blessing (PDF Velocidade B); zero fora dessa forma.</summary>
    public SkillBuffValues BuffValuesAt(int level) => Shape != SkillShape.Buff ? default : new SkillBuffValues(
        RankValue(SkillRankValue.Attack, level) ?? 0, RankValue(SkillRankValue.Defense, level) ?? 0,
        RankValue(SkillRankValue.AttackSpeed, level) ?? 0, RankValue(SkillRankValue.MoveSpeed, level) ?? 0,
        RankValue(SkillRankValue.Vulnerability, level) ?? 0);

    /// <summary>Registro salvo sem <c>Branch</c> (e o item <c>null</c> do JSON antigo) vale para qualquer lado.</summary>
    public string Branch { get; init; } = Branch;

    /// <summary>
    /// An empty or null branch on the skill matches every branch.
    /// </summary>
    public bool InBranch(string branch) => string.IsNullOrEmpty(Branch) || Branch == branch;

    public bool IsDormant => Branch == DormantBranch;

    /// <summary>Ramo passivo que o personagem possui sem estar na classe da habilidade.</summary>
    public const string DormantBranch = "dormant";

    /// <summary>Ranks idênticos em todas as habilidades — lidos do JSON por <see cref="SkillDatabase"/>.</summary>
    public static int MaxLevel => SkillLevels.MaxRank;

    /// <summary>
    /// Dano da habilidade no rank cumulativo atual. Quando o arquivo traz os dados de recomenda-
    /// ção da PDF (rank 1 → levelA, e este é levelA+ = N%+pontos), o fator é essa proporção dos
    /// valores de Ataque (inteiros arredondados, para bater com a PDF); ausente (Dor Terrível/
    /// Ataque Congelado, com buff em vez de ataque) vale a fórmula mantida de +3%/ponto.
    /// </summary>
    public float DamageAt(int level)
    {
        // Damage follows the table's attack ratio to rank 1, e.g. Damage 2 with attack 100 at rank
        // 1 and 130 at this rank gives 2.6. Buff skills and tables without a positive rank-1
        // attack fall back to the level power formula.
        if (Shape != SkillShape.Buff && RankValue(SkillRankValue.Attack, 1) is { } attackAtRank1 && attackAtRank1 > 0
            && RankValue(SkillRankValue.Attack, level) is { } attackAtLevel)
            return Damage * attackAtLevel / attackAtRank1;
        // Fallback also covers a table with rank-1 attack but no value at this level.
        return Damage * SkillLevels.Power(level);
    }

    /// <summary>Força do blessing no nível; <see cref="Damage"/> fica como escala base do personagem.</summary>
    public float BuffAt(int level) => BuffAmount * SkillLevels.BuffPower(level);
}
