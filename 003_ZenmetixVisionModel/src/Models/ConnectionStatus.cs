/*
 * Connection and loading states, from connecting to the main or backup server through login, SSL,
 * licence and credential errors to profile loading done or failed.
 */
namespace Zenmetix.Vision.Model.Models;

public enum ConnectionStatus
{
    ConnectingMainServer,

    ConnectingBackupServer,

    ReconnectingMainServer,

    ReconnectingBackupServer,

    LogIn,

    SslError,

    SslErrorWithClearOption,

    Initializing,

    DeviceAvailability,

    NoProfiles,

    VersionNotSupported,

    LoadingProfile,

    LoadingDone,

    LicenseExceeded,

    CredentialError,

    ClientNotAllowed,

    ClientAlreadyLoggedOn,

    CheckOut,

    CheckingIn,

    ProfileLoadError
}
