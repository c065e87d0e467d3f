/*
 * Computes certificate fingerprints on Windows from WebView2 certificate objects. Each one is
 * exported as PEM and loaded into an X509Certificate2, and that certificate's SHA-1 thumbprint is
 * returned. Any other object, an empty PEM or any exception gives an empty string.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.WebView2.Core;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Security;
namespace Zenmetix.Vision.Model.Platforms.Windows.Security;

public class CertificateStore : DefaultCertificateStore {
    public CertificateStore(IDataContext dataContext) : base(dataContext) {
    }

    public override string GetFingerPrint(object certificate) {
        // Windows: delegate to CoreWebView2Certificate.ToPemEncoding and parse with CreateFromPem
        if (certificate is not CoreWebView2Certificate webCert) {
            return string.Empty;
        }

        try {
            var pem = webCert.ToPemEncoding();
            if (string.IsNullOrWhiteSpace(pem)) {
                return string.Empty;
            }

            // The loaded certificate is disposed on return, and only its thumbprint string is
            // kept.
            using var cert = X509Certificate2.CreateFromPem(pem.AsSpan());
            return cert.Thumbprint;
        }
        catch {
            return string.Empty;
        }
    }
}
