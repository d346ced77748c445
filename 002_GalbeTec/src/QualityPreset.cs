/// <summary>
/// Quality presets: three fixed levels from Low to High, plus Custom.
/// </summary>
public enum QualityPreset
{
    Low,
    Medium,
    High,
    Custom
}
