// Doutor defaults: a cada 24 horas, 70% de acerto, 10 frascos vermelhos, falha consome.
// Os numeros podem mudar sem recompilar (doctor.json).

public sealed class DoctorFile
{
    /// <summary>
    /// DoctorConfig clamps this to 0..2160 hours (90 days).
    /// </summary>
    public int WaitHours { get; set; } = 24;

    /// <summary>
    /// Clamped to 0..100 when read.
    /// </summary>
    public int SuccessPercent { get; set; } = 70;

    public int ItemCount { get; set; } = 10;

    /// <summary>
    /// Must be an item id; a null value is read as an empty string.
    /// </summary>
    public string Item { get; set; } = "potion_red";

    public bool ConsumeOnFail { get; set; } = true;

    public string ResetItem { get; set; } = "doctor_recipe";

    // Buff dado quando a inspecao passa (BoostKind), por defeito Attack a 10%.
    public string BuffKind { get; set; } = "Attack";

    /// <summary>
    /// Clamped to 0..500.
    /// </summary>
    public int BuffPercent { get; set; } = 10;
}
