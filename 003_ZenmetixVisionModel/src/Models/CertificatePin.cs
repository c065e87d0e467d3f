/*
 * SQLite row pairing a host with a fingerprint string. The parameterless constructor satisfies the
 * new() constraint used when rows are read back.
 */
using SQLite;

namespace Zenmetix.Vision.Model.Models;

[Table("CertificatePin")]
public class CertificatePin : IdentifiableObject
{
    public string Host { get; set; } = string.Empty;
    public string FingerPrint { get; set; } = string.Empty;

    public CertificatePin()
    {
    }

    public CertificatePin(string host, string fingerPrint)
    {
        Host = host;
        FingerPrint = fingerPrint;
    }
}
