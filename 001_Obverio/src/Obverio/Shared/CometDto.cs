using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>
/// One kind of comet: its body, the wave of monsters it carries (<see cref="Waves"/>), and its
/// reward roll.
/// </summary>
public sealed class CometDto
{
    /// <summary>Unique id.</summary>
    public string Id { get; set; } = "";

    /// <summary>Localization key naming this comet.</summary>
    public string NameKey { get; set; } = "";

    /// <summary>GLB model path, e.g. "/assets/mmo-models/comet-blue-star.glb".</summary>
    public string Model { get; set; } = "";

    /// <summary>True when the comet can be called.</summary>
    public bool Released { get; set; }

    /// <summary>Comet level. Default 1.</summary>
    public int Level { get; set; } = 1;

    /// <summary>Monster rank. Default 5.</summary>
    public int Rank { get; set; } = 5;
    /// <summary>
    /// Wave steps are percentages of this value: a step of 10 on 5000 hp is every 500 damage.
    /// </summary>
    public int MaxHp { get; set; }

    /// <summary>Physical defense against hero damage; null when not set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Defense { get; set; }
    /// <summary>
    /// Kill experience and the gold range rewarded by this comet.
    /// </summary>
    public int Exp { get; set; }
    public int GoldMin { get; set; }
    public int GoldMax { get; set; }

    /// <summary>Metres the body floats above its base position.</summary>
    public float Height { get; set; } = 2.4f;

    /// <summary>Seconds before the comet respawns. Default 120.</summary>
    public float RespawnSeconds { get; set; } = 120f;

    /// <summary>Hex body tint, e.g. "#5bd8ff"; "" to leave the model as authored.</summary>
    public string Tint { get; set; } = "";

    /// <summary>Hex glow color, e.g. "#ffffff". Default "#ffffff".</summary>
    public string Glow { get; set; } = "#ffffff";

    /// <summary>Percent of <see cref="MaxHp"/> per wave step. Default 10.</summary>
    public float WaveStepPercent { get; set; } = 10f;

    /// <summary>True spawns the first wave on the very first hit instead of waiting for the first step. Default true.</summary>
    public bool WaveOnFirstHit { get; set; } = true;

    /// <summary>Hard ceiling on waves per comet, also capping how high <see cref="CometWaveDto.Wave"/> can usefully go. Default 10.</summary>
    public int MaxWaves { get; set; } = 10;

    /// <summary>Most waves a single hit may bring. Default 3.</summary>
    public int MaxWavesPerHit { get; set; } = 3;

    /// <summary>Comma-separated group sequence for the waves. Default "1,1,2,2,2,2,3,3,3,3".</summary>
    public string WaveGroups { get; set; } = "1,1,2,2,2,2,3,3,3,3";

    /// <summary>Inner bound of a group's ring, world units from the hit point. Default 3.</summary>
    public float WaveMinDistance { get; set; } = 3f;

    /// <summary>Outer bound of a group's ring, world units from the hit point. Default 7.</summary>
    public float WaveMaxDistance { get; set; } = 7f;

    /// <summary>Monsters spawn aggressive. Default true.</summary>
    public bool WaveAggressive { get; set; } = true;

    /// <summary>
    /// Each wave row is keyed by its Wave step number. Default empty.
    /// </summary>
    public List<CometWaveDto> Waves { get; set; } = new();

    /// <summary>Everything one killing blow can drop: a list of independent chances. Default empty.</summary>
    public List<DropDto> Drops { get; set; } = new();
}

/// <summary>
/// One wave of a comet: which monster and how many spawn together.
/// </summary>
public sealed class CometWaveDto
{
    /// <summary>Wave step, 1..<see cref="CometDto.MaxWaves"/>. Default 1.</summary>
    public int Wave { get; set; } = 1;

    /// <summary>Monster id. Empty when <see cref="Placeholder"/> is true.</summary>
    public string Monster { get; set; } = "";

    /// <summary>How many monsters this wave releases. Default 1.</summary>
    public int Count { get; set; } = 1;

    /// <summary>True = this wave's monster hasn't been authored yet.</summary>
    public bool Placeholder { get; set; }
}
