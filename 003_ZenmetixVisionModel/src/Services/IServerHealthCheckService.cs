/*
 * Runs health checks for a profile's main or backup server, calling back when healthy or with the
 * server type when unhealthy; exposes the last result and running state, and stops asynchronously.
 */
using System;
using System.Threading.Tasks;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Services;

public interface IServerHealthCheckService
{
    bool IsServerHealthy { get; }

    ServerType ActiveServerType { get; }

    ServerHealthCheckService.HealthCheckResult LastHealthCheckResult { get; }

    bool InitialConnectionEstablished { get; }

    bool IsRunning { get; }

    void StartHealthCheck(
        ConfigurationProfile profile,
        ServerType serverType,
        Action onServerHealthy,
        Action<ServerType> onServerUnHealthy);

    void SetPollingMode(ServerHealthCheckService.PollingMode mode);

    Task StopHealthCheckAsync();
}
