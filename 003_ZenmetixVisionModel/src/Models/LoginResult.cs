/*
 * Result of a login attempt. Until it is filled in, it reports NoResponse with a matching failure
 * text, an empty URL and no errors.
 */
namespace Zenmetix.Vision.Model.Models;

public class LoginResult
{
    public string WebViewTargetUrl { get; set; } = string.Empty;
    public LoginOutcome Outcome { get; set; } = LoginOutcome.NoResponse;
    public string FailureReason { get; set; } = "the server did not answer";
    public List<ConnectionStatus> LoginErrors { get; set; }

    public LoginResult()
    {
        LoginErrors = [];
    }
}
