namespace Obverio.Shared;

/// Wynik rozmowy z doktorem.
public enum DoctorResult
{
    Given, Failed, Reset, AlreadyDone, Waiting, NoItem, NoRecipe, NotWaiting, NotConfigured,
}

/// Miejsce doktora.
public static class DoctorSite
{
    /// <summary>
    /// Fixed placement of the doctor: map level and X/Z coordinates.
    /// </summary>
    public const int Level = 2;
    public const float X = 4f;
    public const float Z = -4f;
}
