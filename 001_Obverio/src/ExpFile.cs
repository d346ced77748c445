using System.Collections.Generic;

/// <summary>The runtime copy of config/exp.json.</summary>
public sealed class ExpFile
{
    /// <summary>
    /// These defaults stand when the file leaves a key out. Curve starts empty.
    /// </summary>
    public int MaxLevel { get; set; } = 100;
    public long Level0Exp { get; set; } = 150;
    public int KillCapPercent { get; set; } = 20;
    public double DeathExpCityPercent { get; set; } = 0.0;
    public double DeathExpMinPercent { get; set; } = 0.5;
    public double DeathExpMaxPercent { get; set; } = 1.5;
    public int FreeMinLevel { get; set; } = 1;
    public long[] Curve { get; set; } = System.Array.Empty<long>();
    public List<ExpFactorDto> Relative { get; set; } = new();
}

/// <summary>The wire shape of one relative-diff factor: defender at Diff levels below the attacker.</summary>
public sealed class ExpFactorDto
{
    public int Diff { get; set; }
    /// <summary>
    /// A factor without a Percent counts at 100.
    /// </summary>
    public int Percent { get; set; } = 100;
}
