/*
 * Exposes the doctor.json settings as clamped values. The file is loaded lazily into _data on
 * first access and reused until Reload clears it or Override puts a given DoctorFile in its place.
 */
using System;

// Leitura do doctor.json com clamps.

public static class DoctorConfig
{
    private static DoctorFile _data;

    private static DoctorFile Data => _data ?? (_data = DataFiles.Read<DoctorFile>("doctor.json"));

    public static void Reload() => _data = null;

    public static void Override(DoctorFile data) => _data = data;

    public static int WaitHours => Math.Clamp(Data.WaitHours, 0, 2160);

    /// <summary>
    /// Derived from the clamped hours, so the 2160-hour maximum gives 7,776,000 seconds and the
    /// 24-hour default gives 86,400.
    /// </summary>
    public static long WaitSeconds => WaitHours * 3600L;

    public static int SuccessPercent => Math.Clamp(Data.SuccessPercent, 0, 100);

    /// <summary>
    /// At least one item is always required, even if the file asks for 0.
    /// </summary>
    public static int ItemCount => Math.Clamp(Data.ItemCount, 1, 999);

    public static string Item => Data.Item ?? "";

    public static bool ConsumeOnFail => Data.ConsumeOnFail;

    public static string ResetItem => Data.ResetItem ?? "";

    public static BoostKind BuffKind
    {
        get
        {
            BoostKind kind = DataFiles.ParseEnum(Data.BuffKind, BoostKind.Attack);
            // An enum that parses but isn't Attack, Defense or Intelligence falls back to Attack.
            return IsBuffKind(kind) ? kind : BoostKind.Attack;
        }
    }

    public static int BuffPercent => Math.Clamp(Data.BuffPercent, 0, 500);

    // Boosts de bónus aceites (ATQ/DEF/INT).
    public static bool IsBuffKind(BoostKind kind) =>
        kind == BoostKind.Attack || kind == BoostKind.Defense || kind == BoostKind.Intelligence;
}
