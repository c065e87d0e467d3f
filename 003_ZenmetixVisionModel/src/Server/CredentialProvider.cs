/*
 * Holds one cookie container, created on first read and then reused, so repeated reads return the
 * same instance until the setter replaces it.
 */
using System.Net;

namespace Zenmetix.Vision.Model.Server;

public class CredentialProvider : ICredentialProvider
{
    private CookieContainer? _cookieContainer;
    public CookieContainer CookieContainer
    {
        get
        {
            if (_cookieContainer == null)
            {
                _cookieContainer = new();
            }

            return _cookieContainer;
        }
        set => _cookieContainer = value;
    }
}
