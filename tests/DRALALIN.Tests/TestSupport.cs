using System.Text.Json;
using DRALALIN.Engine;

// The data directory is a process-wide environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRALALIN.Tests;

internal static class TestSupport
{
    /// <summary>A new engine on a fresh data directory, initialized as the runtime host does.</summary>
    public static async Task<SessionEngine> StartEngineAsync(string? dataDirectory = null)
    {
        UseDataDirectory(dataDirectory ?? NewDirectory());
        var engine = new SessionEngine();
        await engine.InitializeAsync();
        return engine;
    }

    public static string UseDataDirectory(string directory)
    {
        Environment.SetEnvironmentVariable("SOLDEBEX_DRALALIN_DATA_DIRECTORY", directory);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(directory, "user"));
        return directory;
    }

    public static string NewDirectory() => Directory.CreateTempSubdirectory("dralalin-test-").FullName;

    /// <summary>Calls the engine as a front end does and gives the answer as it goes on the wire.</summary>
    public static async Task<JsonElement> CallAsync(this SessionEngine engine, string method, object? parameters = null, CancellationToken token = default)
    {
        var result = await engine.ExecuteAsync(method, JsonSerializer.SerializeToElement(parameters ?? new { }, DRALALINJson.Options), token);
        return JsonSerializer.SerializeToElement(result, DRALALINJson.Options);
    }

    public static async Task<EngineException> CallFailsAsync(this SessionEngine engine, string method, object? parameters = null)
        => await Assert.ThrowsAsync<EngineException>(() => engine.CallAsync(method, parameters));

    public static int FreeTcpPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The checkout's root folder, found from the test assembly upward.</summary>
    public static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "DRALALIN.sln"))) directory = directory.Parent;
            return directory?.FullName ?? throw new DirectoryNotFoundException("DRALALIN.sln not found above the test folder.");
        }
    }
}
