/*
 * Runs OPC_UA sessions end to end through SessionEngine calls and checks the state and error codes
 * the engine returns. The constructor points the device worker at the first python3 found on PATH
 * and at the repository's stubs folder. Dispose then restores the two variables as they were
 * before the test. CreateSessionAsync builds a non-persisted session on a given loopback port,
 * with a writable Double node, a read-only Int32 node and a method aimed at the Double node, and
 * returns its id. Each test then connects, reads, writes or probes through that engine.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Tests;

/// <summary>
/// OPC_UA sessions run the embedded asyncua worker on python3 from PATH, with the asyncua stand-in
/// of stubs/ on PYTHONPATH.
/// </summary>
public sealed class OpcUaTests : IDisposable
{
    private const string Level = "ns=2;s=Tank.Level", Count = "ns=2;s=Tank.Count";
    /// <summary>
    /// Field initializers run before the constructor body, so these capture the variables before
    /// the constructor overwrites them. A null here makes Dispose remove the variable again.
    /// </summary>
    private readonly string? _python = Environment.GetEnvironmentVariable("DRALALIN_DEVICE_PYTHON"), _pythonPath = Environment.GetEnvironmentVariable("PYTHONPATH");

    public OpcUaTests()
    {
        // Checks each PATH folder in order and takes the first one that holds a file named exactly
        // python3. If none does, the test class cannot be constructed.
        var python = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(folder => Path.Combine(folder, "python3")).FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("python3 is not on PATH.");
        Environment.SetEnvironmentVariable("DRALALIN_DEVICE_PYTHON", python);
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(TestSupport.RepositoryRoot, "stubs"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DRALALIN_DEVICE_PYTHON", _python);
        Environment.SetEnvironmentVariable("PYTHONPATH", _pythonPath);
    }

    private static async Task<string> CreateSessionAsync(SessionEngine engine, int port)
    {
        // The session is not persisted and listens on the caller's port. The SetOnce method
        // targets Level, the writable Double node.
        var created = await engine.CallAsync("session.create", new
        {
            protocol = "OPC_UA", persist = false,
            definition = new
            {
                name = "opcua", protocol = "OPC_UA", transport = "TCP", host = "127.0.0.1", port,
                opcUa = new
                {
                    nodes = new object[]
                    {
                        new { nodeId = Level, browseName = "Level", dataType = "Double", value = 1.5, writable = true },
                        new { nodeId = Count, browseName = "Count", dataType = "Int32", value = 3, writable = false }
                    },
                    methods = new[] { new { nodeId = "ns=2;s=Tank.SetLevel", browseName = "SetLevel", targetNodeId = Level, operation = "SetOnce" } }
                }
            }
        });
        // The created session's id is read from session.id in the answer.
        return created.GetProperty("session").GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task DeviceServesTypedNodesUntilDisconnected()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var port = TestSupport.FreeTcpPort();
        var id = await CreateSessionAsync(engine, port);
        // Connecting starts the worker, and the call answers with the new state.
        Assert.Equal("connected", (await engine.CallAsync("session.connect", new { sessionId = id })).GetProperty("state").GetString());

        // Node values are keyed by nodeId and come back typed: Level reads as the double 1.5 and
        // Count as the Int32 3.
        var nodes = (await engine.CallAsync("opcua.state.get", new { sessionId = id })).GetProperty("nodes");
        Assert.Equal(1.5, nodes.GetProperty(Level).GetDouble());
        Assert.Equal(3, nodes.GetProperty(Count).GetInt32());
        // The engine's own opcua.node.set changes Count even though the node is declared with
        // writable false.
        await engine.CallAsync("opcua.node.set", new { sessionId = id, nodeId = Count, value = 7 });
        Assert.Equal(7, (await engine.CallAsync("opcua.state.get", new { sessionId = id })).GetProperty("nodes").GetProperty(Count).GetInt32());

        // 7.5 is not an Int32, so the write is refused with SESSION_CONFIG_INVALID. A node id that
        // was never declared gives OPC_UA_NODE_UNKNOWN.
        Assert.Equal("SESSION_CONFIG_INVALID", (await engine.CallFailsAsync("opcua.node.set", new { sessionId = id, nodeId = Count, value = 7.5 })).Code);
        Assert.Equal("OPC_UA_NODE_UNKNOWN", (await engine.CallFailsAsync("opcua.node.set", new { sessionId = id, nodeId = "ns=2;s=Tank.Missing", value = 1 })).Code);

        Assert.Equal("disconnected", (await engine.CallAsync("session.disconnect", new { sessionId = id })).GetProperty("state").GetString());
        // After a disconnect, state reads are refused instead of answering stale values.
        Assert.Equal("NOT_CONNECTED", (await engine.CallFailsAsync("opcua.state.get", new { sessionId = id })).Code);
        // The worker has let go of the endpoint port.
        using var listener = new TcpListener(IPAddress.Loopback, port);
        // Start throws if the port is still bound, which fails the test.
        listener.Start();
    }

    [Fact]
    public async Task StartFailureFaultsTheSessionWithTheWorkersCode()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // Port 0 lets the system choose a free port. This listener stays open through the connect,
        // so the worker finds the endpoint port already taken.
        using var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        var id = await CreateSessionAsync(engine, ((IPEndPoint)taken.LocalEndpoint).Port);
        // The failed connect surfaces the worker's code. The session stays listed and is found by
        // id with the state faulted.
        Assert.Equal("OPC_UA_DEVICE_START_FAILED", (await engine.CallFailsAsync("session.connect", new { sessionId = id })).Code);
        var session = (await engine.CallAsync("session.list")).EnumerateArray().Single(item => item.GetProperty("id").GetString() == id);
        Assert.Equal("faulted", session.GetProperty("state").GetString());
    }

    [Fact]
    public async Task CapabilitiesRunTheRuntimeProbeWhichProvesTheDeviceWorker()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        var probed = (await engine.CallAsync("automation.capabilities")).GetProperty("runtimeCapabilities");
        Assert.Equal("PASS", probed.GetProperty("status").GetString());
        // Only the hash's length, 64 characters, is checked, not its value.
        Assert.Equal(64, probed.GetProperty("capabilitySetHash").GetString()!.Length);
        Assert.Contains("OPC_UA", probed.GetProperty("protocols").EnumerateArray().Select(item => item.GetString()));
    }
}
