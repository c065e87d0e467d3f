/*
 * Base store for certificate pins, each pairing a host with a fingerprint and kept as a
 * CertificatePin record in the data context. A host counts as known once it has any pin. A
 * fingerprint is valid only when a pin has exactly that host and fingerprint. Both checks fetch
 * every pin and compare case-sensitively. Subclasses turn platform certificate objects into
 * fingerprints.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Services;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Zenmetix.Vision.Model.Security;

public abstract class DefaultCertificateStore : ICertificateStore {
    protected readonly ILogger Logger;

    protected readonly IDataContext DataContext;

    protected DefaultCertificateStore(IDataContext dataContext) {
        DataContext = dataContext;
        // Falls back to a logger that discards output when the service locator returns no logger.
        Logger = ServiceHelper.GetService<ILogger<DefaultCertificateStore>>() ?? NullLogger<DefaultCertificateStore>.Instance;
    }

    public abstract string GetFingerPrint(object certificate);

    public async Task SaveCertificate(string host, string fingerPrint) {
        // Earlier pins for the host are kept, so one host can have several valid fingerprints.
        await DataContext.Add(new CertificatePin(host, fingerPrint));
    }

    public async Task<bool> CertificateExists(string host) {
        var certs = await DataContext.Fetch<CertificatePin>();
        return certs.Any(pin => pin.Host == host);
    }

    public async Task<bool> CertificateIsValid(string host, string fingerPrint) {
        var certs = await DataContext.Fetch<CertificatePin>();
        return certs.Any(pin => pin.Host == host && pin.FingerPrint == fingerPrint);
    }

    public async Task RemoveCertificates() {
        try {
            var certsToDelete = await DataContext.Fetch<CertificatePin>();
            // Pins are deleted one at a time. A failure is logged and ends the loop, and the
            // remaining pins stay stored.
            foreach (var cert in certsToDelete) {
                await DataContext.Delete(cert);
            }
        } catch (Exception e) {
            Logger.LogError(e, "Unable to remove certificate pins");
        }
    }

    /// <summary>
    /// Gives the thumbprint of an encoded certificate in the same form the Windows subclass
    /// returns.
    /// </summary>
    public string GetFingerPrint(byte[] bytes) {
        var cert = X509CertificateLoader.LoadCertificate(bytes);
        return cert.Thumbprint;
    }
}
