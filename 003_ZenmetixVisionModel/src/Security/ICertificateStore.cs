/*
 * Checks whether a host has a saved fingerprint or a matching one, saves new ones, clears them
 * all, and computes a fingerprint from an untyped certificate object.
 */
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Security;

/// <summary>
/// Persists certificate fingerprints per host.
/// </summary>
public interface ICertificateStore
{
    Task RemoveCertificates();

    Task<bool> CertificateExists(string host);

    Task<bool> CertificateIsValid(string host, string fingerPrint);

    Task SaveCertificate(string host, string fingerPrint);

    string GetFingerPrint(object certificate);
}
