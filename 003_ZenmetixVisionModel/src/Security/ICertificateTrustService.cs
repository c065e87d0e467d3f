using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Security;

/// <summary>
/// Decides whether a server certificate is trusted for a host.
/// </summary>
public interface ICertificateTrustService
{
    Task<bool> ValidateAsync(string host, string fingerPrint);

    /// <summary>
    /// Synchronous form for TLS callbacks that cannot await.
    /// </summary>
    bool ValidateSync(string host, X509Certificate2 certificate);

    void ClearPendingDecisions();

    /// <summary>
    /// Allows a trust prompt for the host while the returned handle is alive; dispose it to end the
    /// window.
    /// </summary>
    IDisposable EnableInteractivePrompt(string host);

    /// <summary>
    /// Arms a single prompt for the host, used at most once until disarmed.
    /// </summary>
    void ArmOneShotPrompt(string host);

    void DisarmOneShotPrompt();

    bool IsHostRejected(string host);
}
