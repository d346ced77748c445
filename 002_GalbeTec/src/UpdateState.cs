/// <summary>
/// States an update check can report, from checking through done to failure cases.
/// </summary>
public enum UpdateState
{
    Checking,
    NothingToDo,
    Downloading,
    Done,
    NoConnection,
    AppTooOld,
    Failed
}
