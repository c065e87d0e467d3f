// Stand-in for the visualisation web server and the profile (BYOD) server, for running and testing
// the client without the real server. Start: dotnet run --project stubs/VisuServer -- --urls http://127.0.0.1:5080
// [--data FILE] (or VISUSERVER_DATA=FILE); stops on Ctrl+C.

namespace VisuServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var server = await VisuServerHost.StartAsync(args);
        Console.WriteLine($"VisuServer listening on {server.Url}, data: {server.DataFile ?? (File.Exists(VisuData.DefaultDataFile) ? VisuData.DefaultDataFile : "embedded visudata.json")}");
        await server.App.WaitForShutdownAsync();
    }
}
