/// <summary>
/// Outcomes of a resume check; None is the default zero value.
/// </summary>
public enum ResumeOutcome
{
    None,
    Valid,
    Invalid,
    NoConnection
}
