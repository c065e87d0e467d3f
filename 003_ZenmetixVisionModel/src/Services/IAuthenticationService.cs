/*
 * Logs in with a profile to the main or backup server at a given view-port size, and exposes a
 * session token that can be reset.
 */
using System.Threading.Tasks;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Services;

public interface IAuthenticationService
{
    string SessionToken { get; }

    Task<LoginResult> PerformLoginAsync(
        ConfigurationProfile configurationProfile,
        ServerType serverType,
        int viewPortWidth,
        int viewPortHeight);

    void ResetSessionToken();
}
