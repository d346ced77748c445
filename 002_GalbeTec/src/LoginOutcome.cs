/// <summary>
/// Possible results of a login attempt, from success through errors to no connection.
/// </summary>
public enum LoginOutcome
{
    Ok,
    WrongCredentials,
    Banned,
    TooMany,
    ServerError,
    NoConnection
}
