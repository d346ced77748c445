/// <summary>
/// Contract that maps a branch id to a string choice made by the implementation.
/// </summary>
public interface IClassChoiceService
{
    string Choose(string branchId);
}
