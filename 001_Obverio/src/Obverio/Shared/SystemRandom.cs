namespace Obverio.Shared;

/// <summary>IRandom auf Basis von System.Random.</summary>
public sealed class SystemRandom : IRandom
{
    private readonly Random _random;

    public SystemRandom() => _random = new Random();
    public SystemRandom(int seed) => _random = new Random(seed);

    /// <summary>Ganzzahl von min bis einschliesslich max.</summary>
    public int Range(int min, int max) => _random.Next(min, max + 1);
    /// <summary>
    /// Returns a value in [0, 1).
    /// </summary>
    public float Next() => (float)_random.NextDouble();
}
