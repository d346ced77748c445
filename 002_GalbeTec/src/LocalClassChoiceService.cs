/// <summary>Offline-Wahl: wird lokal entschieden.</summary>
public sealed class LocalClassChoiceService : IClassChoiceService
{
    /// <summary>
    /// Works on a copy of the branch and writes it back only on Ok. Every outcome, including
    /// success, returns through ErrorCode.
    /// </summary>
    public string Choose(string branchId)
    {
        string branch = GameSession.ClassBranch;
        ClassChoiceResult result = ClassBranches.Choose(GameSession.Class, GameSession.Stats, ref branch, branchId);
        if (result == ClassChoiceResult.Ok) GameSession.ClassBranch = branch;
        return ClassBranches.ErrorCode(result);
    }
}
