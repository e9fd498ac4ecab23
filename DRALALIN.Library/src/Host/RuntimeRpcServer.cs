using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DRALALIN.Automation;
using DRALALIN.Engine;

namespace DRALALIN.Host;

/// <summary>
/// Serves the engine on the local named pipe: one JSON request per line in, one JSON answer per
/// line out, in the envelope the web host uses ({version,id,method,params} → {version,id,ok,result|error}).
/// Every connection is served on its own, so several clients (and clients that never close) can be
/// connected at once.
/// </summary>
public sealed class RuntimeRpcServer : IAsyncDisposable
{
    public const string DefaultPipeName = "DRALALIN.Runtime.v1";
    private readonly SessionEngine _engine;
    private readonly CancellationTokenSource _stopping = new();
    private readonly ConcurrentDictionary<int, Task> _connections = new();
    private Task _acceptLoop = Task.CompletedTask;
    private int _connectionCount;
    private int _shutdownRaised;
    private int _disposed;

    public RuntimeRpcServer(SessionEngine engine)
    {
        _engine = engine;
    }

    public event EventHandler? ShutdownRequested;

    /// <summary>SOLDEBEX_RUNTIME_PIPE, or the default pipe of the shared runtime.</summary>
    public static string PipeName
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_PIPE");
            return string.IsNullOrWhiteSpace(configured) ? DefaultPipeName : configured;
        }
    }

    public Task StartAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The first instance is created here, so the pipe already listens when StartAsync returns.
        var first = CreateInstance();
        _acceptLoop = AcceptLoopAsync(first);
        return Task.CompletedTask;
    }

    private static NamedPipeServerStream CreateInstance() => new(
        PipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.Asynchronous);

    private async Task AcceptLoopAsync(NamedPipeServerStream listening)
    {
        while (true)
        {
            try
            {
                await listening.WaitForConnectionAsync(_stopping.Token);
            }
            catch (OperationCanceledException)
            {
                await listening.DisposeAsync();
                return;
            }
            catch (IOException)
            {
                // A client that went away before the connection completed; listen again.
                await listening.DisposeAsync();
                listening = CreateInstance();
                continue;
            }
            // The next instance listens before this client is served.
            var connected = listening;
            listening = CreateInstance();
            var number = Interlocked.Increment(ref _connectionCount);
            _connections[number] = Task.Run(async () =>
            {
                try { await ServeAsync(connected); }
                catch (Exception error) { Console.Error.WriteLine(error.Message); }
                finally { _connections.TryRemove(number, out _); }
            });
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            while (!_stopping.IsCancellationRequested)
            {
                string? line;
                try { line = await reader.ReadLineAsync(_stopping.Token); }
                catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException) { return; }
                if (line is null) return;
                if (string.IsNullOrWhiteSpace(line)) continue;
                var (response, afterAnswer) = await HandleAsync(line);
                try
                {
                    await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, DRALALINJson.Options) + "\n"));
                    await pipe.FlushAsync();
                }
                catch (Exception error) when (error is IOException or ObjectDisposedException)
                {
                    // The client is gone; a shutdown it asked for still happens.
                    afterAnswer?.Invoke();
                    return;
                }
                // Runs only after the answer has been flushed, so the client always reads it.
                afterAnswer?.Invoke();
            }
        }
    }

    private async Task<(object Response, Action? AfterAnswer)> HandleAsync(string line)
    {
        var id = string.Empty;
        var parsed = false;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("id", out var idElement) &&
                idElement.ValueKind == JsonValueKind.String)
            {
                id = idElement.GetString() ?? string.Empty;
            }
            // The same rules as the web envelope: version 1, an id, a method and object params.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var versionNumber) || versionNumber != 1 ||
                string.IsNullOrWhiteSpace(id) ||
                !root.TryGetProperty("method", out var methodElement) ||
                methodElement.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(methodElement.GetString()) ||
                !root.TryGetProperty("params", out var parametersElement) ||
                parametersElement.ValueKind != JsonValueKind.Object)
            {
                throw new EngineException("RUNTIME_RPC_INVALID", "运行时请求格式无效");
            }
            var method = methodElement.GetString()!;
            var parameters = parametersElement.Clone();
            parsed = true;

            // The engine has no such method: the host answers with its own PID and stops only
            // after the answer has gone out.
            if (method == "runtime.shutdown")
            {
                return (Success(id, new { processId = Environment.ProcessId }), RaiseShutdown);
            }

            object? result;
            string operation;
            if (method == "agent.execute")
            {
                // The CLI's agent commands: {operation, request} runs device.agent.<operation> and
                // the envelope comes back as {response}.
                var command = DeviceAgentJson.Deserialize<AgentExecuteRequest>(parameters);
                if (string.IsNullOrWhiteSpace(command.Operation) || command.Request.ValueKind != JsonValueKind.Object)
                    throw new EngineException("REQUEST_INVALID", "agent.execute requires operation and an object request.");
                operation = command.Operation;
                result = new { response = await _engine.ExecuteAsync("device.agent." + operation, command.Request, _stopping.Token) };
            }
            else
            {
                operation = method.StartsWith("device.agent.", StringComparison.Ordinal) ? method["device.agent.".Length..] : string.Empty;
                result = await _engine.ExecuteAsync(method, parameters, _stopping.Token);
            }
            var response = Success(id, result);
            return (response, operation == "cleanup" ? AfterCleanup(result, method == "agent.execute") : null);
        }
        catch (EngineException error)
        {
            return (Failure(id, new BridgeError(error.Code, error.Message, error.InnerException?.Message, error.Retryable)), null);
        }
        catch (JsonException error) when (!parsed)
        {
            return (Failure(id, new BridgeError("RUNTIME_RPC_INVALID", "运行时请求格式无效", error.Message)), null);
        }
        catch (Exception error)
        {
            return (Failure(id, new BridgeError("INTERNAL_ERROR", "运行时请求执行失败", error.Message)), null);
        }
    }

    /// <summary>
    /// An ephemeral runtime whose last agent was cleaned up stops itself: the cleanup answer says
    /// so (runtimeShutdownRequired), the exit verifier is started to record the exit in the
    /// agent's evidence, and the host shuts down.
    /// </summary>
    private Action? AfterCleanup(object? result, bool wrapped)
    {
        var answer = JsonSerializer.SerializeToElement(result, DRALALINJson.Options);
        if (wrapped && !answer.TryGetProperty("response", out answer)) return null;
        if (answer.ValueKind != JsonValueKind.Object ||
            !answer.TryGetProperty("status", out var status) || status.GetString() != "SUCCESS" ||
            !answer.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Object ||
            !output.TryGetProperty("runtimeShutdownRequired", out var required) || required.ValueKind != JsonValueKind.True ||
            !output.TryGetProperty("evidenceRoot", out var evidence) || string.IsNullOrWhiteSpace(evidence.GetString()) ||
            !string.Equals(Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL"), "1", StringComparison.Ordinal))
        {
            return null;
        }
        var evidenceDirectory = evidence.GetString()!;
        return () =>
        {
            try { RuntimeHostLifecycle.StartExitVerifier(evidenceDirectory, Environment.ProcessId); }
            catch (Exception error) { Console.Error.WriteLine(error.Message); }
            RaiseShutdown();
        };
    }

    private void RaiseShutdown()
    {
        if (Interlocked.Exchange(ref _shutdownRaised, 1) == 0)
        {
            ShutdownRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private static object Success(string id, object? result) => new { version = 1, id, ok = true, result };

    private static object Failure(string id, BridgeError error) => new { version = 1, id, ok = false, error };

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _stopping.Cancel();
        await _acceptLoop;
        // Requests still running are cancelled through the same token; their connections close.
        // A request that ignores the token does not hold the host up for long.
        await Task.WhenAny(Task.WhenAll(_connections.Values), Task.Delay(TimeSpan.FromSeconds(5)));
    }

    private sealed record AgentExecuteRequest(string Operation, JsonElement Request);
}
