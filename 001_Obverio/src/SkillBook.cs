using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Treino persistente de uma habilidade passiva no cooldown de realidade.</summary>
public sealed class SkillTrainingSave
{
    public string Skill { get; set; } = "";
    public int Done { get; set; }
    public long NextRead { get; set; }
}

/// <summary>
/// Habilidades que o personagem possui e por qual lado investiu seus pulsos — quatro linhas
/// independentes (ver docs/branches.md). Módulo puro; a integração fica em
/// client/SkillBookController.cs.
/// </summary>
public sealed class SkillBook
{
    /// <summary>Treinamento ativo desta sessão, separado dos pontos/rank persistidos.</summary>
    public bool FocusReady { get; private set; }

    /// <summary>Treinos cumpridos de uma habilidade passiva, mesmo fora do nível exigido.</summary>
    public int TrainingDone(string id) => _training.TryGetValue(id, out var s) ? s.Done : 0;

    /// <summary>Timestamp Unix da próxima leitura daquela habilidade, ou 0 quando está pronta.</summary>
    public long NextRead(string id) => _training.TryGetValue(id, out var s) ? s.NextRead : 0;

    /// <summary>
    /// Creates and stores the entry on first touch, so admin setters work on skills with no
    /// training yet.
    /// </summary>
    private SkillTrainingSave StateOf(string id)
    {
        if (!_training.TryGetValue(id, out var state))
        {
            state = new SkillTrainingSave { Skill = id };
            _training[id] = state;
        }
        return state;
    }

    /// <summary>Administração: define o treino sem avançar nível automaticamente.</summary>
    public void SetTrainingDone(string id, int done)
    {
        // Negative values are clamped to zero; reaching any count here never changes the skill's
        // level.
        StateOf(id).Done = Math.Max(0, done);
        Changed?.Invoke();
    }

    /// <summary>Administração: timestamp Unix; zero libera agora.</summary>
    public void SetNextRead(string id, long unixSeconds)
    {
        // A negative timestamp is stored as 0, which reads as ready now.
        StateOf(id).NextRead = Math.Max(0, unixSeconds);
        Changed?.Invoke();
    }

    /// <summary>Remove esperas sem apagar o progresso parcial dos pulsos.</summary>
    public void ClearWaits()
    {
        // Only the waits are reset; completed training counts stay.
        foreach (var state in _training.Values) state.NextRead = 0;
        Changed?.Invoke();
    }

    /// <summary>Concentração concedida por um pulso perfeito; consumida no próximo nível resultante.</summary>
    public void SetFocus(bool ready)
    {
        FocusReady = ready;
        Changed?.Invoke();
    }

    /// <summary>
    /// Entries with no progress and no wait are dropped, so untouched states created by StateOf are
    /// not saved. Copies are returned so callers cannot alter live state.
    /// </summary>
    public List<SkillTrainingSave> ExportTraining()
        => _training.Values
            .Where(s => s.Done > 0 || s.NextRead > 0)
            .Select(s => new SkillTrainingSave { Skill = s.Skill, Done = s.Done, NextRead = s.NextRead })
            .ToList();

    /// <summary>
    /// Replaces all training state; a null list imports nothing, and null entries or skills missing
    /// from the current catalog are discarded.
    /// </summary>
    public void ImportTraining(List<SkillTrainingSave> saved, bool focus)
    {
        _training.Clear();
        foreach (var state in saved ?? new List<SkillTrainingSave>())
        {
            // A duplicate skill id in the saved list overwrites the earlier entry, so the last one
            // wins.
            if (state != null && SkillDatabase.Get(state.Skill) != null)
                _training[state.Skill] = new SkillTrainingSave
                {
                    Skill = state.Skill,
                    Done = Math.Max(0, state.Done),
                    NextRead = Math.Max(0, state.NextRead),
                };
        }
        // Focus is restored from the save even when the training list is empty.
        FocusReady = focus;
        Changed?.Invoke();
    }

    /// <summary>Disparado toda vez que o treinamento local treina ou limpa o jogo.</summary>
    public event Action Changed;

    /// <summary>Habilidades atribuídas na criação — ponto de partida de cada classe.</summary>
    public static string[] StarterSkills(ClassId classId) => classId switch
    {
        // Guerreiro: pancada direcionada forte e rodopio de curta distância para grupos.
        ClassId.Warrior => new[] { "whirl", "aura" },
        _ => Array.Empty<string>(),
    };

    /// <summary>Id → nível (1–MaxLevel). Ausente = não possui.</summary>
    private readonly Dictionary<string, int> _levels = new Dictionary<string, int>();
    /// <summary>Progresso persistente dos treinos passivos; a usabilidade vem do nível dela.</summary>
    private readonly Dictionary<string, SkillTrainingSave> _training = new Dictionary<string, SkillTrainingSave>();

    /// <summary>
    /// Missing ids read as level 0, meaning the skill is not owned.
    /// </summary>
    public int Level(string id) => _levels.GetValueOrDefault(id);

    /// <summary>Concede as skills iniciais (nível 1) — só nas que ainda não possui.</summary>
    public void GrantStarters(ClassId classId)
    {
        // Changed fires only if at least one starter was actually added, so repeated calls are
        // silent.
        bool changed = false;
        foreach (var id in StarterSkills(classId))
            if (Level(id) == 0 && SkillDatabase.Get(id) != null) { _levels[id] = 1; changed = true; }
        if (changed) Changed?.Invoke();
    }

    /// <summary>Zera ao trocar de personagem.</summary>
    public void Clear()
    {
        // Levels, training and focus are all reset together so nothing carries over to the next
        // character.
        _levels.Clear();
        _training.Clear();
        FocusReady = false;
        Changed?.Invoke();
    }

    /// <summary>Instantâneo id → nível para persistir.</summary>
    public Dictionary<string, int> Export() => new Dictionary<string, int>(_levels);

    /// <summary>Restaura do personagem; ids fora do catálogo atual são ignorados.</summary>
    public void Import(Dictionary<string, int> levels)
    {
        _levels.Clear();
        // A level of 0 is still stored here, unlike SetLevel which removes the entry.
        foreach (var (id, level) in levels)
            if (SkillDatabase.Get(id) != null) _levels[id] = Math.Clamp(level, 0, SkillInfo.MaxLevel);
        Changed?.Invoke();
    }

    /// <summary>
    /// Gasta 1 ponto para subir a skill: precisa possuí-la (<paramref name="branch"/> opcional
    /// restringe ao lado já escolhido; nunca à skill de acertar o alvo da outra), estar abaixo do
    /// máximo, o personagem ter o nível exigido (as duras de nível 30) e pontos disponíveis.
    /// </summary>
    public bool CanLevelUp(SkillInfo skill, CharacterStats stats, string branch = null)
    {
        // The branch filter applies only when both a branch is asked for and the skill has one;
        // skills with no branch pass any branch.
        if (branch != null && !string.IsNullOrEmpty(skill.Branch) && skill.Branch != branch) return false;
        // The cap here is the points cap, which may be lower than MaxLevel reachable through
        // SetLevel. Ownership is not checked, so a level-0 skill can be raised to 1.
        return Level(skill.Id) < SkillLevels.PointsMaxRank && stats.Level >= skill.RequiredLevel && stats.SkillPoints > 0;
    }

    /// <summary>
    /// Ajuste de Administração do rank da habilidade (0 remove a skill). Não mexe nos pontos de
    /// skill; quem chama é responsável por ter sido autorizado e por ressincronizar a UI.
    /// </summary>
    public void SetLevel(string id, int level)
    {
        level = Math.Clamp(level, 0, SkillInfo.MaxLevel);
        // Zero removes the entry so the skill reads as not owned.
        if (level == 0) _levels.Remove(id); else _levels[id] = level;
        Changed?.Invoke();
    }

    /// <summary>Sobe o rank e gasta o ponto; true se subiu.</summary>
    public bool LevelUp(SkillInfo skill, CharacterStats stats, string branch = null)
    {
        // The point is spent only after every check passes; if spending fails the rank stays
        // unchanged.
        if (!CanLevelUp(skill, stats, branch) || !stats.SpendSkillPoint()) return false;
        _levels[skill.Id] = Level(skill.Id) + 1;
        Changed?.Invoke();
        return true;
    }
}
