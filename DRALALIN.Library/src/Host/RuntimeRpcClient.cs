using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Host;

/// <summary>
/// A connection to the runtime host on SOLDEBEX_RUNTIME_PIPE. Requests on one client go one at a
/// time; a server error comes back as an EngineException with the server's code.
/// </summary>
public sealed class RuntimeRpcClient : IAsyncDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;

    private RuntimeRpcClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
    }

    /// <summary>
    /// Connects to a running host, or starts DRALALIN.RuntimeHost.exe from this program's folder
    /// with this process's environment and connects once it listens.
    /// </summary>
    public static async Task<RuntimeRpcClient> ConnectOrStartAsync(CancellationToken token = default)
    {
        var pipeName = RuntimeRpcServer.PipeName;
        var client = await TryConnectAsync(pipeName, 300, token);
        if (client is not null) return client;

        // Clients that find no host start one at a time, so a second host never takes the pipe
        // name over (on Unix a new server replaces the socket file); the others then connect.
        var deadline = DateTime.UtcNow + StartTimeout;
        using var startLock = await AcquireStartLockAsync(pipeName, deadline, token);
        client = await TryConnectAsync(pipeName, 100, token);
        if (client is not null) return client;
        var host = StartHost();
        while (true)
        {
            client = await TryConnectAsync(pipeName, 200, token);
            if (client is not null) return client;
            // A host that lost a start race to another client exits; the winner is still reached
            // by the next attempt, so only a host that exited and left nothing listening fails.
            if (host.HasExited && (client = await TryConnectAsync(pipeName, 500, token)) is not null) return client;
            if (host.HasExited)
                throw new EngineException("RUNTIME_START_FAILED", $"Runtime Host exited with code {host.ExitCode} before it listened on pipe {pipeName}.");
            if (DateTime.UtcNow > deadline)
                throw new EngineException("RUNTIME_START_TIMEOUT", $"Runtime Host did not listen on pipe {pipeName} within {StartTimeout.TotalSeconds:0} seconds.", true);
        }
    }

    private static async Task<FileStream> AcquireStartLockAsync(string pipeName, DateTime deadline, CancellationToken token)
    {
        var path = Path.Combine(Path.GetTempPath(), pipeName + ".start.lock");
        while (true)
        {
            // The lock goes with the handle, also when this process dies. It is released only once
            // the host listens, so a client that gets a lock file another just deleted connects.
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
            catch (IOException) when (DateTime.UtcNow < deadline) { await Task.Delay(50, token); }
        }
    }

    private static async Task<RuntimeRpcClient?> TryConnectAsync(string pipeName, int timeoutMs, CancellationToken token)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(timeoutMs, token);
            return new RuntimeRpcClient(pipe);
        }
        catch (Exception error) when (error is TimeoutException or IOException)
        {
            await pipe.DisposeAsync();
            return null;
        }
    }

    private static Process StartHost()
    {
        var hostPath = Path.Combine(AppContext.BaseDirectory, "DRALALIN.RuntimeHost.exe");
        if (!File.Exists(hostPath))
            throw new EngineException("RUNTIME_HOST_NOT_FOUND", $"Runtime Host was not found: {hostPath}");
        var start = new ProcessStartInfo(hostPath)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            // The host must not hold this process's standard streams: the MCP server speaks
            // JSON-RPC on stdout, and a reader of the CLI's output waits for every writer to close.
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The environment is this process's (ProcessStartInfo copies it), including what the CLI
        // set for a batch. An ephemeral runtime is owned by the batch it was started for.
        var batchId = Environment.GetEnvironmentVariable("SOLDEBEX_BATCH_ID");
        if (Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL") == "1" &&
            !string.IsNullOrWhiteSpace(batchId) &&
            string.IsNullOrWhiteSpace(DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_RUNTIME_BATCH_ID")))
        {
            start.Environment["SOLDEBEX_DRALALIN_RUNTIME_BATCH_ID"] = batchId;
        }
        var process = Process.Start(start)
            ?? throw new EngineException("RUNTIME_START_FAILED", "Runtime Host could not be started.");
        process.StandardInput.Close();
        // The host's own output goes to this process's stderr for as long as this process lives.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) Console.Error.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Console.Error.WriteLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Sends one request ({} when parameters is null) and returns its result; a server error is
    /// thrown as EngineException(code, message, retryable).
    /// </summary>
    public async Task<JsonElement> RequestAsync(string method, object? parameters = null, CancellationToken token = default)
    {
        var id = Guid.NewGuid().ToString("N");
        var line = JsonSerializer.Serialize(new { version = 1, id, method, @params = parameters ?? new { } }, DRALALINJson.Options);
        string? answerLine;
        try
        {
            await _pipe.WriteAsync(Encoding.UTF8.GetBytes(line + "\n"), token);
            await _pipe.FlushAsync(token);
            answerLine = await _reader.ReadLineAsync(token);
        }
        catch (IOException broken)
        {
            throw new EngineException("RUNTIME_PIPE_DISCONNECTED", $"Runtime Host pipe closed during {method}.", true, broken);
        }
        if (answerLine is null)
            throw new EngineException("RUNTIME_PIPE_DISCONNECTED", $"Runtime Host pipe closed during {method}.", true);

        using var document = JsonDocument.Parse(answerLine);
        var answer = document.RootElement;
        if (answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            return answer.TryGetProperty("result", out var result)
                ? result.Clone()
                : JsonSerializer.SerializeToElement<object?>(null);
        }
        var error = answer.TryGetProperty("error", out var errorElement)
            ? errorElement.Deserialize<BridgeError>(DRALALINJson.Options)
            : null;
        if (error is null)
            throw new EngineException("RUNTIME_RPC_INVALID", $"Runtime Host answered {method} without a result or an error.");
        throw new EngineException(
            error.Code,
            string.IsNullOrWhiteSpace(error.Detail) || error.Message.Contains(error.Detail, StringComparison.Ordinal)
                ? error.Message
                : $"{error.Message}: {error.Detail}",
            error.Retryable);
    }

    public async ValueTask DisposeAsync()
    {
        _reader.Dispose();
        await _pipe.DisposeAsync();
    }
}
