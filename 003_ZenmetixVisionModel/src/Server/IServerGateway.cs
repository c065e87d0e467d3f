/*
 * Contract for HTTP calls to the visualisation server: health checks with a session token,
 * pinging, device listing, login sized to the view port, client-parameter updates and page unload
 * per view, plus fetching a logo, the main/backup configuration and a profile from a URL. Apart
 * from SetupClient, each call returns a Task, and most take an endpoint and a timeout.
 */
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Server;

public interface IServerGateway
{
    Version ReferenceVersion { get; }

    Version VisuVersion { get; }

    HttpClient SetupClient(int timeout, string contentType, bool allowAutoRedirect);

    /// <summary>
    /// The caller passes its own cancellation token source, so it can cancel a pending check.
    /// </summary>
    Task<ServerHealthCheckService.HealthCheckResult> CheckHealthAsync(
        string sessionToken,
        string endpoint,
        int timeout,
        CancellationTokenSource cancellationTokenSource);

    Task PingWebVisu(string endpoint, int timeout);

    Task<IEnumerable<string>> GetDevicesAsync(string endpoint, int timeout, string username, string password);

    Task<LoginResult> LogInAsync(
        string endpoint,
        int timeout,
        string device,
        string username,
        string password,
        double width,
        double height);

    Task<bool> UpdateClientParams(
        string endpoint,
        string device,
        string sessionToken,
        string viewId,
        int timeout,
        double width,
        double height);

    Task PageUnload(string endpoint, string device, string sessionToken, string viewId, int timeout);

    Task<byte[]> GetByodLogoAsync(string byodLogoUrl);

    Task<MainBackupConfig> GetMainBackupConfigAsync(string endpoint, int timeout, string username, string password);

    Task<ConfigurationProfile> GetProfileFromUrl(Uri url);
}
