/*
 * Abstracts the random source behind Range for integers and Next for floats.
 */
namespace Obverio.Shared;

/// Źródło losowości.
public interface IRandom
{
    int Range(int min, int max);
    float Next();
}
