namespace Zenmetix.Vision.Model.Models;

/// <summary>
/// Result of presenting a session token; NoResponse is kept apart from Rejected so an unreachable
/// server is not treated as bad credentials.
/// </summary>
public enum LoginOutcome
{
    /// <summary>
    /// The server accepted the session token.
    /// </summary>
    Succeeded,

    /// <summary>
    /// The server rejected the session token.
    /// </summary>
    Rejected,

    /// <summary>
    /// The server could not be reached.
    /// </summary>
    NoResponse
}
