/*
 * Logs a device in through the server gateway with the credentials of a configuration profile and
 * keeps the session token taken from the returned web view URL. The token stays in SessionToken
 * for later callers until a failed login or ResetSessionToken clears it.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;

namespace Zenmetix.Vision.Model.Services
{
  public class AuthenticationService : IAuthenticationService
  {
    private readonly IServerGateway _serverGateway;
    private ConfigurationProfile _selectedConfigurationProfile;

    public string SessionToken { get; private set; } = string.Empty;

    public AuthenticationService(IServerGateway serverGateway)
    {
      _serverGateway = serverGateway;
    }

    public async Task<LoginResult> PerformLoginAsync(
      ConfigurationProfile configurationProfile, 
      ServerType serverType, 
      int viewPortWidth, 
      int viewPortHeight)
    {
      // A null profile returns null at once, leaving the stored profile and the current token
      // untouched.
      if (configurationProfile == null)
      {
        return null;
      }

      _selectedConfigurationProfile = configurationProfile;
      var serverParameters = _selectedConfigurationProfile.GetServerParameters(serverType);
      // Only the device name is URL-encoded; the username and password are passed as given.
      var loginResult = await _serverGateway
        .LogInAsync(
          serverParameters.Endpoint,
          serverParameters.LoginTimeout,
          HttpUtility.UrlEncode(_selectedConfigurationProfile.DeviceName),
          _selectedConfigurationProfile.DeviceUsername,
          _selectedConfigurationProfile.DevicePassword,
          viewPortWidth, 
          viewPortHeight);

      // Any outcome other than Succeeded clears the token, so a previous session's token is not
      // reused.
      if (loginResult.Outcome == LoginOutcome.Succeeded)
      {
        RenewSessionToken(loginResult.WebViewTargetUrl);
      }
      else
      {
        ResetSessionToken();
      }

      return loginResult;
    }

    public void ResetSessionToken() => SessionToken = string.Empty;

    private void RenewSessionToken(string webViewTargetUrl)
    {
      if (Uri.TryCreate(webViewTargetUrl, UriKind.Absolute, out var uri))
      {
        var query = HttpUtility.ParseQueryString(uri.Query);
        var sessionTokenQueryParameter = query["sesstok"];
        SessionToken = sessionTokenQueryParameter ?? string.Empty;
      }
    }
  }
}
