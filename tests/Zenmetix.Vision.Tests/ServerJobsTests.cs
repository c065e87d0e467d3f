/*
 * Integration tests that run the model's server jobs against a server started in-process for each
 * test and disposed through await using. Tests switch flags on server.Data (Active, Version,
 * Answering) between calls and check what the model reports. Device discovery, login and session
 * calls, and loading a profile from an access key link are checked the same way. Services come
 * from the app shared through TestApp.Get, so the last test restores the profile server and leaves
 * guest mode before it ends.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using VisuServer;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;
using static Zenmetix.Vision.Model.Services.ServerHealthCheckService.HealthCheckResult;

namespace Zenmetix.Vision.Tests;

/// <summary>The model's server jobs against the server stand-in, started in-process on a free loopback port.</summary>
public class ServerJobsTests
{
    private static ConfigurationProfile Profile(string url, string password = "op-1234")
    {
        var uri = new Uri(url);
        return new ConfigurationProfile
        {
            Name = "Line 1", MainServerHost = uri.Host, MainServerPort = uri.Port, MainServerTimeout = 1,
            DeviceName = "Line1", DeviceUsername = "operator", DevicePassword = password,
        };
    }

    [Fact]
    public async Task ServerAndHealthChecksFollowTheServerState()
    {
        await using var server = await VisuServerHost.StartAsync();
        var url = server.Url;
        var gateway = (await TestApp.Get()).Get<IServerGateway>();
        // Every check passes the same arguments, so only the server state set between calls
        // changes the result.
        Task<ServerHealthCheckService.HealthCheckResult> Health() => gateway.CheckHealthAsync("", url, 1, new());

        await gateway.PingWebVisu(url, 5);
        Assert.Equal(Healthy, await Health());
        // Each step changes one flag from a healthy state, so each result has a single cause.
        // Active is set back before the version changes, so only the version differs from the
        // healthy case.
        server.Data.Active = false;
        Assert.Equal(ServerNotActive, await Health());
        server.Data.Active = true;
        server.Data.Version = "4.1.1009";
        Assert.Equal(VersionMismatch, await Health());
        // The version mismatch is still set, yet no answer is reported as ConnectionTimeout.
        server.Data.Answering = false;
        Assert.Equal(ConnectionTimeout, await Health());

        // A stopped server refuses the connection: the ping throws, and the health check reports
        // GeneralError rather than ConnectionTimeout.
        await server.StopAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => gateway.PingWebVisu(url, 5));
        Assert.Equal(GeneralError, await Health());
    }

    [Fact]
    public async Task HealthCheckSwitchesToTheBackupWhenTheMainServerStopsAnswering()
    {
        await using var main = await VisuServerHost.StartAsync();
        await using var backup = await VisuServerHost.StartAsync();
        // A new instance built from the app's services, so its ActiveServerType starts fresh in
        // this test.
        var healthCheck = ActivatorUtilities.CreateInstance<ServerHealthCheckService>((await TestApp.Get()).Services);
        var profile = Profile(main.Url);
        profile.IsBackupServerEnabled = true;
        profile.BackupServerHost = new Uri(backup.Url).Host;
        profile.BackupServerPort = new Uri(backup.Url).Port;
        profile.BackupServerTimeout = 1;
        // The callbacks write events in arrival order, and TryWrite never fails on an unbounded
        // channel. Next waits at most 30 seconds, so a missing event fails the test instead of
        // hanging it.
        var events = Channel.CreateUnbounded<string>();
        async Task<string> Next() => await events.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));

        healthCheck.StartHealthCheck(profile, ServerType.MainServer, () => events.Writer.TryWrite("healthy"),
            failed => events.Writer.TryWrite("unhealthy " + failed));
        try
        {
            Assert.Equal("healthy", await Next());
            main.Data.Answering = false;
            // Once the main server stops answering, the failure is reported for the main server,
            // then the check reports healthy on the backup.
            Assert.Equal("unhealthy MainServer", await Next());
            Assert.Equal("healthy", await Next());
            Assert.Equal(ServerType.BackupServer, healthCheck.ActiveServerType);
        }
        finally
        {
            // Runs even when an assertion fails, so checking stops before the servers are disposed
            // at the end of the method.
            await healthCheck.StopHealthCheckAsync();
        }
    }

    [Fact]
    public async Task DeviceDiscoveryAndMainBackupConfigurationNeedTheDeviceCredentials()
    {
        await using var server = await VisuServerHost.StartAsync();
        var gateway = (await TestApp.Get()).Get<IServerGateway>();

        Assert.Equal(["Line1", "Line2"], await gateway.GetDevicesAsync(server.Url, 5, "admin", "visu-admin"));
        var config = await gateway.GetMainBackupConfigAsync(server.Url, 5, "admin", "visu-admin");
        Assert.Equal((true, "127.0.0.1", "127.0.0.2"), (config.RedundancyEnabled, config.MainServerIp, config.BackupServerIp));

        // A wrong password gives a ServerException with CredentialsInvalid, not an empty device
        // list.
        var error = await Assert.ThrowsAsync<ServerException>(() => gateway.GetDevicesAsync(server.Url, 5, "admin", "wrong"));
        Assert.Equal(ServerExceptionReason.CredentialsInvalid, error.Reason);
    }

    [Fact]
    public async Task LoginGivesASessionThatReceivesClientParametersAndPageUnloads()
    {
        await using var server = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        var auth = ActivatorUtilities.CreateInstance<AuthenticationService>(app.Services);
        var gateway = app.Get<IServerGateway>();

        var rejected = await auth.PerformLoginAsync(Profile(server.Url, "wrong"), ServerType.MainServer, 1280, 720);
        Assert.Equal(LoginOutcome.Rejected, rejected.Outcome);
        Assert.Equal([ConnectionStatus.CredentialError], rejected.LoginErrors);
        // A rejected login leaves no session on the server.
        Assert.Empty(server.Sessions);

        var result = await auth.PerformLoginAsync(Profile(server.Url), ServerType.MainServer, 1280, 720);
        Assert.Equal(LoginOutcome.Succeeded, result.Outcome);
        var session = Assert.Single(server.Sessions.Values);
        Assert.Equal(session.Token, auth.SessionToken);
        // The target URL carries the device path and the session token, followed by further query
        // parameters after the "&".
        Assert.StartsWith($"{server.Url}/Line1/visu.html?sesstok={session.Token}&", result.WebViewTargetUrl);
        Assert.Contains("Line 1 - Filling", await gateway.SetupClient(5, "text/html", true).GetStringAsync(result.WebViewTargetUrl));

        // A server that answers the login with a fully qualified location: the web view goes there.
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, which is read back through Urls.First().
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        await using var redirecting = builder.Build();
        // Results.Redirect answers the login post with a redirect whose location is an absolute
        // URL on the first server.
        redirecting.MapPost("/Line1/login.html", () => Results.Redirect($"{server.Url}/Line1/visu.html?sesstok={session.Token}"));
        await redirecting.StartAsync();
        var full = await gateway.LogInAsync(redirecting.Urls.First(), 5, "Line1", "operator", "op-1234", 1280, 720);
        Assert.StartsWith($"{server.Url}/Line1/visu.html?sesstok={session.Token}&", full.WebViewTargetUrl);

        Assert.True(await gateway.UpdateClientParams(server.Url, "Line1", auth.SessionToken, "Main", 5, 1024, 768));
        // The server keeps the size it received as strings.
        Assert.Equal(("1024", "768"), session.ClientSize);
        await gateway.PageUnload(server.Url, "Line1", auth.SessionToken, "View2", 5);
        Assert.Equal(["View2"], session.PageUnloads);
    }

    [Fact]
    public async Task ProfileIsLoadedFromAnAccessKeyLinkWithItsLogo()
    {
        await using var server = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        app.UseProfileServer(server.Url);
        var byod = app.Get<ByodService>();

        var profile = await byod.LoadProfileFromQrCode(new Uri($"{server.Url}/?accessKey=LINE1-GUEST&env=dev"));

        Assert.Equal(("Line 1 (guest)", "LINE1-GUEST", new Uri(server.Url).Port), (profile.Name, profile.AccessKey, profile.MainServerPort));
        // The loaded profile object itself becomes the current profile.
        Assert.Same(profile, app.Get<Model.Configuration.IConfigurationProfileProvider>().GetCurrent());
        await byod.GetSplashImageSource();
        // GetSplashImageSource stores the downloaded logo bytes on the profile, which must equal
        // the server's base64 image after decoding.
        Assert.Equal(Convert.FromBase64String(server.Data.Images["logo.png"]), profile.ByodLogo);
        app.UseProfileServer(app.Server.Url);
        // Out of the guest (BYOD) mode again, as the app leaves it, for the tests that follow.
        await app.OnUi(app.Get<VisuService>().ResetByodMode);
    }
}
