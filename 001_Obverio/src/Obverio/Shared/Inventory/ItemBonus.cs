namespace Obverio.Shared;

/// <summary>
/// Ein Bonus, der auf einem Ausrüstungsstück sitzt. <see cref="Tier"/> ist
/// 0 = schlecht, 1 = mittel, 2 = gut und sagt, wie stark die Ziffern ausfallen.
/// </summary>
public sealed record ItemBonus(string Id, int Tier);
