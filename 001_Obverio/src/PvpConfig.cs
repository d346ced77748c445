using System;
using System.Text.Json.Serialization;

/// <summary>pvp.json ham görünümü (<see cref="PvpConfig"/> ile aynı alanlar).</summary>
public sealed class PvpFile
{
  /// <summary>
  /// Defaults apply when a key is missing from pvp.json; out-of-range values are clamped by
  /// PvpConfig, not here.
  /// </summary>
  public int MinPvpLevel { get; set; } = 15;

  // Düello davetinin geçerlilik süresi, saniye.
  public int DuelRequestSeconds { get; set; } = 30;

  /// <summary>
  /// Countdown before a duel starts, in seconds.
  /// </summary>
  public int DuelStartSeconds { get; set; } = 3;

  // Düello başlatmak için taraflar arasındaki en büyük mesafe.
  public int DuelMaxDistance { get; set; } = 60;

  // Kaybedenin inmeyeceği HP taban oranı, yüzde.
  public int DuelLoserHpPercent { get; set; } = 20;

  /// <summary>
  /// Percent values here are turned into caps or fractions by the matching PvpConfig property.
  /// </summary>
  public int ResistCapPercent { get; set; } = 60;

  public int BlockCapPercent { get; set; } = 50;

  public int ArrowDodgeCapPercent { get; set; } = 60;

  public int StatusResistCapPercent { get; set; } = 75;

  public double StunSeconds { get; set; } = 1.5;

  public double StunImmunitySeconds { get; set; } = 3.0;

  public double SlowSeconds { get; set; } = 4.0;

  public int SlowSpeedPercent { get; set; } = 50;

  public double PoisonSeconds { get; set; } = 6.0;

  public double BleedSeconds { get; set; } = 4.0;

  public int ReflectCapPercent { get; set; } = 30;

  public int SpAbsorbCapPercent { get; set; } = 50;
}

/// <summary>
/// PvP ayarları (data-driven): Data/pvp.json, yoksa varsayılanlar — kurallar
/// dosyaya bağımlı test edilirken Override ile enjekte edilir (Professions.Reset
/// deseni). Geçersiz değerler okunduğu yerde aralığa sıkıştırılır.
/// </summary>
public static class PvpConfig
{
  static PvpFile _data;

  /// <summary>
  /// Read once on first access; Reload clears it and Override swaps in data directly, for example
  /// in tests.
  /// </summary>
  static PvpFile Data => _data ?? (_data = DataFiles.Read<PvpFile>("pvp.json"));

  /// <summary>Ayarları bir sonraki erişimde dosyadan yeniden okutur.</summary>
  public static void Reload() => _data = null;

  /// <summary>
  /// Passing null behaves like Reload: the next access reads the file again.
  /// </summary>
  public static void Override(PvpFile data) => _data = data;

  /// <summary>PvP ve düello için en düşük seviye (0..100).</summary>
  public static int MinPvpLevel => Math.Clamp(Data.MinPvpLevel, 0, 100);

  /// <summary>
  /// Integer settings are clamped and returned as float, so 30 becomes 30f.
  /// </summary>
  public static float DuelRequestSeconds => Math.Clamp(Data.DuelRequestSeconds, 5, 300);

  public static float DuelStartSeconds => Math.Clamp(Data.DuelStartSeconds, 0, 30);

  public static float DuelMaxDistance => Math.Clamp(Data.DuelMaxDistance, 10, 300);

  /// <summary>
  /// 20 percent becomes 0.2; the floor of 1 means the fraction is never 0.
  /// </summary>
  public static float DuelLoserHpFraction => Math.Clamp(Data.DuelLoserHpPercent, 1, 100) / 100f;

  public static float ResistCap => Math.Clamp(Data.ResistCapPercent, 0, 95);

  public static float BlockCap => Math.Clamp(Data.BlockCapPercent, 0, 100);

  public static float ArrowDodgeCap => Math.Clamp(Data.ArrowDodgeCapPercent, 0, 100);

  public static float StatusResistCap => Math.Clamp(Data.StatusResistCapPercent, 0, 100);

  public static float StunSeconds => (float)Math.Clamp(Data.StunSeconds, 0.1, 30.0);

  public static float StunImmunitySeconds => (float)Math.Clamp(Data.StunImmunitySeconds, 0, 60.0);

  public static float SlowSeconds => (float)Math.Clamp(Data.SlowSeconds, 0.1, 60.0);

  /// <summary>
  /// 50 percent becomes a 0.5 speed factor; at least 0.1, so a slow never fully stops movement.
  /// </summary>
  public static float SlowFactor => Math.Clamp(Data.SlowSpeedPercent, 10, 100) / 100f;

  public static float PoisonSeconds => (float)Math.Clamp(Data.PoisonSeconds, 0.1, 60.0);

  public static float BleedSeconds => (float)Math.Clamp(Data.BleedSeconds, 0.1, 60.0);

  public static float ReflectCap => Math.Clamp(Data.ReflectCapPercent, 0, 100);

  public static float SpAbsorbCap => Math.Clamp(Data.SpAbsorbCapPercent, 0, 100);
}
