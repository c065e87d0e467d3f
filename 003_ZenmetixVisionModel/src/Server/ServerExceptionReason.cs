/*
 * Failure causes: web or core server unreachable, bad credentials, unknown.
 */
namespace Zenmetix.Vision.Model.Server;

public enum ServerExceptionReason
{
    WebServerNotAvailable,

    CoreServerNotAvailable,

    CredentialsInvalid,

    Unknown
}
