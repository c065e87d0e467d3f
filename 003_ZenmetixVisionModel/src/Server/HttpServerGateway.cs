/*
 * Talks HTTP to a web visualisation server. It pings and health-checks the state API, posts JSON
 * credentials to the discovery and main-backup endpoints, logs in with a form post to a device's
 * login page, and sends commands through command.asv URLs. Every request gets its client from
 * SetupClient, which passes the factory the cookie container taken from the credential provider at
 * construction. CheckHealthAsync records the server version in a static field and cancels the
 * login token source that LogInAsync replaces on each attempt. PostRequestAsync turns transport
 * failures and error status codes into ServerException reasons.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Devices;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using Newtonsoft.Json;

namespace Zenmetix.Vision.Model.Server;

public class HttpServerGateway : IServerGateway
{
    /// <summary>
    /// Minimum server version accepted by CheckHealthAsync; any lower or unparsable version yields
    /// VersionMismatch.
    /// </summary>
    private readonly Version _referenceVersion = new("4.1.1010");
    Version IServerGateway.ReferenceVersion => _referenceVersion;
    public Version VisuVersion => _visuVersion;
    private const string SetClientparamsCommand = "setclientparams";
    private const string PageUnloadCommand = "forcepageunload";
    /// <summary>
    /// Static, so every instance shares it; each CheckHealthAsync that gets a ServerState
    /// overwrites it, with 0.0 when the version string does not parse.
    /// </summary>
    private static Version _visuVersion;

    private readonly ILogger _logger;
    private readonly IVersionService _versionService;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Assigned once in the constructor and handed to every client built by SetupClient.
    /// </summary>
    public CookieContainer _cookieContainer;

    /// <summary>
    /// Replaced by each LogInAsync call and cancelled by CheckHealthAsync on a request failure or
    /// version mismatch, which stops a login post still waiting on the current instance.
    /// </summary>
    private CancellationTokenSource _loginCancellationTokenSource = new();

    public HttpServerGateway(ILogger<HttpServerGateway> logger, ICredentialProvider credentialProvider,
        IVersionService versionService, IHttpClientFactory httpClientFactory)
    {
        _logger = logger;
        _cookieContainer = credentialProvider.CookieContainer;
        _versionService = versionService;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Sends a GET to endpoint/visuapi/state/active and ignores the response; any exception reaches
    /// the caller.
    /// </summary>
    public async Task PingWebVisu(string endpoint, int timeout)
    {
        var url = BuildApiEndpoint(endpoint, "active");
        var client = SetupClient(timeout);
        await client.GetAsync(url);
    }

    public async Task<ServerHealthCheckService.HealthCheckResult> CheckHealthAsync(string sessionToken, string endpoint,
        int timeout, CancellationTokenSource cancellationTokenSource)
    {
        var url = BuildApiEndpoint(endpoint, "visustate");
        if (!string.IsNullOrEmpty(sessionToken))
            url = $"{url}?sesstok={sessionToken}";

        var loggedEndpoint = LogSanitizer.Url(url);
        _logger.LogTrace("Checking server health at {Endpoint}", loggedEndpoint);

        HttpResponseMessage response;
        try
        {
            var client = SetupClient(timeout);
            response = await client.GetAsync(url, cancellationTokenSource.Token);
        }
        catch (Exception exception)
        {
            // Any failure also cancels the pending login, so a login does not keep waiting on a
            // server that failed its health check.
            await _loginCancellationTokenSource.CancelAsync();

            // HttpClient timeouts surface as TaskCanceledException, which derives from
            // OperationCanceledException, so they are reported as ConnectionTimeout.
            if (exception.Message == "Canceled" || exception is WebException or OperationCanceledException)
            {
                _logger.LogTrace("Health check on {Endpoint} timed out", loggedEndpoint);
                return ServerHealthCheckService.HealthCheckResult.ConnectionTimeout;
            }

            if (exception is HttpRequestException)
            {
                _logger.LogTrace("Health check on {Endpoint} failed: {Reason}", loggedEndpoint, exception.Message);
                return ServerHealthCheckService.HealthCheckResult.GeneralError;
            }

            _logger.LogError(exception, "Unexpected error during health check on {Endpoint}", loggedEndpoint);
            return ServerHealthCheckService.HealthCheckResult.GeneralError;
        }

        // A non-success status throws HttpRequestException out of this method, because it is
        // outside the try block above.
        response.EnsureSuccessStatusCode();

        var responseContent = await response.Content.ReadAsStringAsync();
        var result = JsonConvert.DeserializeObject<ServerState>(responseContent);

        if (result == null) return ServerHealthCheckService.HealthCheckResult.GeneralError;

        // TryParse leaves serverVersion null on failure, so the fallback 0.0 always compares below
        // the reference. For example, 4.1.1009 gives VersionMismatch and 4.2.0 passes, since minor
        // 2 beats minor 1.
        var versionParsed = Version.TryParse(result.Version, out var serverVersion);
        _visuVersion = serverVersion ?? new Version();

        if (!versionParsed || _visuVersion.CompareTo(_referenceVersion) < 0)
        {
            _loginCancellationTokenSource?.Cancel();
            return ServerHealthCheckService.HealthCheckResult.VersionMismatch;
        }

        // Only a known, recent enough version reaches this point; the Active flag then picks
        // Healthy or ServerNotActive.
        return result.Active
            ? ServerHealthCheckService.HealthCheckResult.Healthy
            : ServerHealthCheckService.HealthCheckResult.ServerNotActive;
    }

    /// <summary>
    /// Posts the credentials as JSON to endpoint/visuapi/state/discovery; a null body becomes an
    /// empty list.
    /// </summary>
    public async Task<IEnumerable<string>> GetDevicesAsync(string endpoint, int timeout, string username,
        string password)
    {
        var discoveryEndpoint = BuildApiEndpoint(endpoint, "discovery");
        _logger.LogDebug("Get devices at {Endpoint}", LogSanitizer.Url(discoveryEndpoint));
        try
        {
            var devices =
                await PostRequestAsync<List<string>>(discoveryEndpoint, timeout, new Credentials(username, password)) ??
                [];

            // SPECIAL CASE (Whitespaces) Device Name must not have whitespaces
            return devices.Where(device => !device.Contains(' ')).ToList();
        }
        catch (ServerException exception)
        {
            _logger.LogWarning("Could not perform device discovery on [{Endpoint}]: {Reason}",
                LogSanitizer.Url(discoveryEndpoint), exception.Message);
            // A ServerException is rethrown unchanged so the caller keeps its reason; any other
            // exception becomes ServerExceptionReason.Unknown.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during device discovery on [{Endpoint}]",
                LogSanitizer.Url(discoveryEndpoint));
            throw new ServerException(ServerExceptionReason.Unknown);
        }
    }

    /// <summary>
    /// Posts the credentials to endpoint/visuapi/state/main-backup. A null result throws Unknown
    /// inside the try, so the ServerException handler logs it and rethrows; the method never
    /// returns null.
    /// </summary>
    public async Task<MainBackupConfig?> GetMainBackupConfigAsync(string endpoint, int timeout, string username,
        string password)
    {
        var discoveryEndpoint = BuildApiEndpoint(endpoint, "main-backup");
        _logger.LogDebug("Get main backup config at {Endpoint}", LogSanitizer.Url(discoveryEndpoint));
        try
        {
            var result =
                await PostRequestAsync<MainBackupConfig>(discoveryEndpoint, timeout,
                    new Credentials(username, password)) ??
                throw new ServerException(ServerExceptionReason.Unknown);

            return result;
        }
        catch (ServerException exception)
        {
            _logger.LogWarning("Could not get main backup config on [{Endpoint}]: {Reason}",
                LogSanitizer.Url(discoveryEndpoint), exception.Message);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error while getting main backup config on [{Endpoint}]",
                LogSanitizer.Url(discoveryEndpoint));
            throw new ServerException(ServerExceptionReason.Unknown);
        }
    }

    public async Task<LoginResult> LogInAsync(string endpoint, int timeout, string device, string username,
        string password, double width, double height)
    {
        // The device name forms the login path endpoint/device/login.html, so it is required.
        if (string.IsNullOrEmpty(device))
        {
            throw new ArgumentException("The device name cannot be null");
        }
        
        var loginEndpoint = $"{endpoint}/{device}/login.html";
        var loginResult = new LoginResult();

        // With no detected user agent no request is sent; only FailureReason is set on the result.
        if (_versionService.UserAgent == null)
        {
            loginResult.FailureReason = "the web view version is not detected yet";
            return loginResult;
        }

        try
        {
            _logger.LogDebug("Perform login at {Endpoint}", LogSanitizer.Url(loginEndpoint));
            // The form carries the standard client parameters plus username and password.
            var values = StandardParameters();
            values.Add("username", username);
            values.Add("password", password);

            // Width 390.5 and height 844 give addlogindata "clw:390.5;clh:844"; the invariant
            // culture keeps the dot as decimal separator. Zero or negative sizes omit the field.
            if (width > 0 && height > 0)
            {
                values.Add("addlogindata",
                    "clw:" + width.ToString(CultureInfo.InvariantCulture) + ";clh:" +
                    height.ToString(CultureInfo.InvariantCulture));
            }

            // This overload asks for no automatic redirect, so the login redirect itself arrives
            // here with its Location header.
            var client = SetupClient(timeout, "application/x-www-form-urlencoded");
            // A fresh source per login means an earlier cancellation does not abort this attempt,
            // while a later health check can still cancel it.
            _loginCancellationTokenSource = new();
            var response = await client.PostAsync(loginEndpoint, new FormUrlEncodedContent(values),
                _loginCancellationTokenSource.Token);
            var content = await response.Content.ReadAsStringAsync();

            // Login error messages are embedded in the response body.
            var match = Regex.Match(content, @"(?<=\{\""loginErrors\"":)(.*)(?=\};)");
            var errorResponse = JsonConvert.DeserializeObject<List<LoginError>>(match.Value);
            // Only errors whose errorKey names a ConnectionStatus member are kept; others drop
            // out.
            loginResult.LoginErrors = errorResponse?.Where(error => error.ConnectionStatus.HasValue)
                .Select(error => error.ConnectionStatus!.Value).ToList();

            // A successful login is recognised by the redirect target, not by the status code.
            var redirectLocation = response.Headers.Location;
            if (redirectLocation == null)
            {
                // No redirect - a rejected login answers with login errors in the body.
                if (loginResult.LoginErrors is { Count: > 0 })
                {
                    loginResult.Outcome = LoginOutcome.Rejected;
                    loginResult.WebViewTargetUrl = loginEndpoint;
                    return loginResult;
                }

                // For example, "the server answered with HTTP 200 instead of a redirect".
                loginResult.FailureReason = $"the server answered with HTTP {(int)response.StatusCode} instead of a redirect";
                return loginResult;
            }

            // Server is inconsistent. Sometimes responds a full qualified URI, sometime not.
            var redirectUrl = redirectLocation.OriginalString;

            // Server is inconsistent. Sometimes uses parts of the request, sometimes not.
            loginResult.WebViewTargetUrl = redirectLocation.IsAbsoluteUri
                ? redirectUrl
                : redirectUrl.ToLower().Contains(device.ToLower())
                    ? endpoint + "/" + redirectUrl
                    : $"{endpoint}/{device}/{redirectUrl}";

            // An absolute Location is kept as is. With device "dev", a relative "Dev/start.htm"
            // contains the device case-insensitively and becomes E/Dev/start.htm, while
            // "start.htm" becomes E/dev/start.htm. The standard parameters are then appended as
            // &clp=…&cla=1&touch=true.
            loginResult.WebViewTargetUrl += GetStandardQueryParams();
            loginResult.Outcome = LoginOutcome.Succeeded;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The login request to {Endpoint} raised an exception",
                LogSanitizer.Url(loginEndpoint));
            // Reads as a clause of a message, for example "of a HttpRequestException".
            loginResult.FailureReason = "of a " + ex.GetType().Name;
        }

        return loginResult;
    }

    /// <summary>
    /// Sends the setclientparams command with clw and clh as cmddata entries next to the standard
    /// parameters; the result is ExecuteCommand's success flag.
    /// </summary>
    public async Task<bool> UpdateClientParams(string endpoint, string device, string sessionToken, string viewId,
        int timeout, double width, double height)
    {
        var parameters = StandardParameters();
        parameters.Add("clw", width.ToString(CultureInfo.InvariantCulture));
        parameters.Add("clh", height.ToString(CultureInfo.InvariantCulture));

        var commandEndpoint =
            BuildCommandEndpoint(endpoint, device, sessionToken, viewId, SetClientparamsCommand, parameters);

        return await ExecuteCommand(commandEndpoint, timeout);
    }

    public async Task PageUnload(string endpoint, string device, string sessionToken, string viewId, int timeout)
    {
        // Sends forcepageunload with no extra data; ExecuteCommand's result is ignored.
        var commandEndpoint = BuildCommandEndpoint(endpoint, device, sessionToken, viewId, PageUnloadCommand);
        await ExecuteCommand(commandEndpoint, timeout);
    }

    /// <summary>
    /// Uses a fixed timeout of 30. A non-OK status yields an empty array, and request exceptions
    /// are logged and rethrown.
    /// </summary>
    public async Task<byte[]?> GetByodLogoAsync(string? byodLogoUrl)
    {
        _logger.LogDebug("Get ByodLogo at [{Url}]", LogSanitizer.Url(byodLogoUrl));
        try
        {
            var client = SetupClient(30);
            var response = await client.GetAsync(byodLogoUrl);
            return response.StatusCode == HttpStatusCode.OK ? await response.Content.ReadAsByteArrayAsync() : [];
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not get ByodLogo at [" + byodLogoUrl + "]");
            throw;
        }
    }

    public async Task<ConfigurationProfile?> GetProfileFromUrl(Uri url)
    {
        _logger.LogDebug("Get profile at [{Url}]", LogSanitizer.Url(url.ToString()));
        try
        {
            // This client allows automatic redirects; a 302 that still comes back is followed once
            // more by hand.
            var client = SetupClient(15, true);
            var response = await client.GetAsync(url);

            // Only a single extra hop is taken; a second 302 is not success, so the method returns
            // null.
            if (response.StatusCode == HttpStatusCode.Found)
                response = await client.GetAsync(response.Headers.Location);

            return response.IsSuccessStatusCode
                ? JsonConvert.DeserializeObject<ConfigurationProfile>(await response.Content.ReadAsStringAsync())
                : null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not get profile at [{Url}]", LogSanitizer.Url(url.ToString()));
            throw;
        }
    }

    /// <summary>
    /// These two overloads fill in the value not given: content type defaults to application/json
    /// and automatic redirects stay off unless requested.
    /// </summary>
    private HttpClient SetupClient(int timeout, string contentType = "application/json") =>
        SetupClient(timeout, contentType, false);

    private HttpClient SetupClient(int timeout, bool allowAutoRedirect) =>
        SetupClient(timeout, "application/json", allowAutoRedirect);
    
    public HttpClient SetupClient(int timeout, string contentType, bool allowAutoRedirect) =>
        _httpClientFactory.CreateHttpClient(_cookieContainer, contentType, allowAutoRedirect, timeout);

    /// <summary>
    /// Serialises postObject to JSON, posts it, and deserialises the body into T. Transport
    /// failures and non-success statuses become ServerException.
    /// </summary>
    public async Task<T?> PostRequestAsync<T>(string uri, int timeout, object postObject,
        string contentType = "application/json")
        where T : class
    {
        T? result = null;
        using var client = SetupClient(timeout);

        HttpResponseMessage response;
        try
        {
            var jsonString = JsonConvert.SerializeObject(postObject);
            response = await client.PostAsync(uri, new StringContent(jsonString, Encoding.UTF8, contentType))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // These exception kinds mean the server could not be reached; any other exception
            // becomes Unknown with the cause kept as inner exception.
            if (ex.Message == "Canceled" || ex is HttpRequestException or InvalidOperationException
                    or OperationCanceledException)
            {
                _logger.LogError(ex, "Server could not be reached");
                throw new ServerException(ServerExceptionReason.WebServerNotAvailable, ex,
                    "The Webserver could not be reached");
            }

            _logger.LogError(ex, "An unexpected error occurred");
            throw new ServerException(ServerExceptionReason.Unknown, ex, "See inner exception for details!");
        }

        if (!response.IsSuccessStatusCode)
        {
            // 400 maps to CredentialsInvalid, 503 to CoreServerNotAvailable, 404 to
            // WebServerNotAvailable, and every other error status to Unknown.
            switch (response.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                    throw new ServerException(ServerExceptionReason.CredentialsInvalid);
                case HttpStatusCode.ServiceUnavailable:
                    throw new ServerException(ServerExceptionReason.CoreServerNotAvailable);
                case HttpStatusCode.NotFound:
                    throw new ServerException(ServerExceptionReason.WebServerNotAvailable);
                default:
                    throw new ServerException(ServerExceptionReason.Unknown);
            }
        }

        // A failed read is rethrown as its AggregateException, which faults the continuation so
        // the await surfaces it; otherwise the body is deserialised into result.
        await response.Content.ReadAsStringAsync().ContinueWith(readTask =>
        {
            if (readTask is { IsFaulted: true, Exception: not null })
            {
                throw readTask.Exception;
            }

            result = JsonConvert.DeserializeObject<T>(readTask.Result);
        });

        return result;
    }

    /// <summary>
    /// Builds a new dictionary on each call, so callers can add keys without affecting others; clp
    /// differs on iOS.
    /// </summary>
    private Dictionary<string, string> StandardParameters() =>
        new()
        {
            {"clp", DeviceInfo.Platform == DevicePlatform.iOS ? "_nadj_" : "_nadj_-_csza_"},
            {"cla", "1"},
            {"touch", "true"}
        };

    /// <summary>
    /// Off iOS this yields "&amp;clp=_nadj_-_csza_&amp;cla=1&amp;touch=true"; every pair starts
    /// with an ampersand.
    /// </summary>
    private string GetStandardQueryParams()
    {
        var returnValue = "";
        var parameters = StandardParameters();
        foreach (var query in parameters) returnValue += "&" + query.Key + "=" + query.Value;
        return returnValue;
    }

    /// <summary>
    /// Request exceptions and non-success statuses become false with a log entry instead of an
    /// exception; only a success status returns true.
    /// </summary>
    private async Task<bool> ExecuteCommand(string commandEndpoint, int timeout)
    {
        using var client = SetupClient(timeout);

        HttpResponseMessage response;
        try
        {
            response = await client.GetAsync(commandEndpoint);
        }
        catch (TaskCanceledException exception)
        {
            // TaskCanceledException covers HttpClient timeouts, which are logged as a warning
            // rather than an error.
            _logger.LogWarning(exception, "Timeout on [{Endpoint}]", LogSanitizer.Url(commandEndpoint));
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "There was an error when calling endpoint [{Endpoint}]",
                LogSanitizer.Url(commandEndpoint));
            return false;
        }

        if (!response.IsSuccessStatusCode)
        {
            switch (response.StatusCode)
            {
                default:
                    _logger.LogWarning("Could not update client parameters on [{Endpoint}]: {StatusCode}",
                        LogSanitizer.Url(commandEndpoint), response.StatusCode);
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Endpoint E and path "active" give E/visuapi/state/active.
    /// </summary>
    private static string BuildApiEndpoint(string endpoint, string path) => endpoint + "/visuapi/state/" + path;

    private static string BuildCommandEndpoint(string endpoint, string device, string sessionToken, string viewId,
        string command, Dictionary<string, string>? parameters = null)
    {
        // Device dev, token t, view v, command setclientparams and parameter clw=390 give
        // E/dev/server/command.asv?sesstok=t&viewid=v&cmd=setclientparams&cmddata[clw]=390.
        var sb = new StringBuilder($"{endpoint}/{device}/server/command.asv?sesstok={sessionToken}" +
                                   $"&viewid={viewId}&cmd={command}");
        if (parameters != null)
        {
            foreach (var parameter in parameters)
            {
                sb.Append($"&cmddata[{parameter.Key}]={parameter.Value}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Error message representation from the web server
    /// </summary>
    private class LoginError
    {
        /// <summary>
        /// Setting the key also parses it case-insensitively into a ConnectionStatus and records
        /// whether that worked; as with any Enum.TryParse, a numeric string also parses.
        /// </summary>
        [JsonProperty("errorKey")]
        public string ErrorKey
        {
            get => _errorKey;
            set
            {
                _errorKey = value;
                _connectionStatusSet = Enum.TryParse(_errorKey, true, out _connectionStatus);
            }
        }
        
        /// <summary>
        /// Null when the key matched no member, so callers can filter on HasValue.
        /// </summary>
        public ConnectionStatus? ConnectionStatus => _connectionStatusSet ? _connectionStatus : null;

        private ConnectionStatus _connectionStatus;
        private bool _connectionStatusSet;
        private string _errorKey = string.Empty;
    }
}
