/*
 * Holds an endpoint URL and two timeouts. One constructor takes a ready endpoint; the other builds
 * it from a TLS flag, a host and a port.
 */
namespace Zenmetix.Vision.Model.Models;

public class ServerParameters
{
    public string Endpoint { get; }
    public int Timeout { get; }
    public int LoginTimeout { get; set; }

    public ServerParameters(string endpoint, int timeout, int loginTimeout)
    {
        Endpoint = endpoint;
        Timeout = timeout;
        LoginTimeout = loginTimeout;
    }
    
    public ServerParameters(bool isTlsEnabled, string host, int port, int timeout, int loginTimeout)
    {
        // Only a null or empty host and port 0 are rejected. A negative port or a host containing
        // spaces passes straight into the URL.
        if (string.IsNullOrEmpty(host) || port == 0)
        {
            throw new ArgumentException();
        }

        Endpoint = $"{(isTlsEnabled ? "https" : "http")}://{host}:{port}";
        Timeout = timeout;
        LoginTimeout = loginTimeout;
    }
}
