// PLACEHOLDER: to be written (issue 7).
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Host;

public sealed class RuntimeRpcServer : IAsyncDisposable
{
    public RuntimeRpcServer(SessionEngine engine) => throw new NotImplementedException();
    public event EventHandler? ShutdownRequested;
    public Task StartAsync(CancellationToken token = default) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}

public sealed class RuntimeRpcClient
{
    public static Task<RuntimeRpcClient> ConnectOrStartAsync(CancellationToken token = default) => throw new NotImplementedException();
    public Task<JsonElement> RequestAsync(string method, object? parameters = null, CancellationToken token = default) => throw new NotImplementedException();
}
