/*
 * Runs an OPC UA device server in a separate Python process that uses asyncua, and drives it
 * through one JSON object per line on the process's standard streams. The runtime validates its
 * definition when constructed, starts the worker on connect, and forwards "opcua.state.get" and
 * "opcua.node.set" to it, while raw byte sends are refused. Each request carries a fresh ID, and a
 * background pump matches reply lines to waiting requests by that ID or raises an event for
 * unsolicited lines. Disconnect disposes the worker, which asks it to stop, kills it after a
 * timeout and deletes its temporary script folder.
 */
using DRALALIN.Engine;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DRALALIN.Protocols.OpcUa;

/// <summary>OPC UA Server Device backed by an asyncua Python worker process.</summary>
public sealed class OpcUaDeviceRuntime : SessionRuntimeBase
{
    private OpcUaDeviceWorker? _worker;
    public OpcUaDeviceRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }
    internal OpcUaDeviceRuntime(SessionDefinition definition, System.TimeProvider timeProvider) : base(definition, timeProvider)
    {
        // Failing here, at construction, lets later code use Definition.OpcUa! without a null
        // check.
        if (definition.Transport != "TCP" || definition.OpcUa is null)
            throw new EngineException("SESSION_CONFIG_INVALID", "OPC UA requires TCP and explicit node/security parameters.");
        OpcUaDeviceDefinition.Validate(definition.OpcUa);
    }
    public string Endpoint => $"opc.tcp://{Definition.Host}:{Definition.Port}{Definition.OpcUa!.EndpointPath}";
    public override SessionSnapshot Snapshot => BuildSnapshot(Endpoint);
    public override async Task ConnectAsync(CancellationToken token = default)
    {
        // A second connect while a worker exists does nothing, even if that worker is still
        // starting.
        if (_worker is not null) return;
        SetState("connecting");
        try
        {
            _worker = new OpcUaDeviceWorker();
            _worker.EventReceived += OnDeviceEvent;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Startup gets at least 5 seconds: a TimeoutMs of 2000 still waits 5000 ms, while 8000
            // waits 8000; caller cancellation also ends the wait.
            deadline.CancelAfter(Math.Max(5000, Definition.TimeoutMs));
            await _worker.RequestAsync("start", new { endpoint = Endpoint, definition = Definition.OpcUa }, deadline.Token);
            SetState("connected");
        }
        catch (Exception error)
        {
            // Disposes the half-started worker, which briefly sets "disconnected" before
            // "faulted"; an EngineException keeps its own code, and other errors get
            // OPC_UA_DEVICE_START_FAILED.
            await DisconnectAsync();
            var code = error is EngineException x ? x.Code : "OPC_UA_DEVICE_START_FAILED";
            SetState("faulted", code, error.Message);
            throw new EngineException(code, error.Message, inner: error);
        }
    }
    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        // Taking the worker out atomically means concurrent disconnects dispose it once, and later
        // commands see null and report NOT_CONNECTED.
        var worker = Interlocked.Exchange(ref _worker, null);
        if (worker is not null)
        {
            worker.EventReceived -= OnDeviceEvent;
            await worker.DisposeAsync();
        }
        SetState("disconnected");
    }
    protected override Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
        => throw new EngineException("OPC_UA_RAW_SEND_UNSUPPORTED", "OPC UA uses SDK Read/Write/Call services; arbitrary bytes cannot stand for a device execution.");
    public override async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        if (command is "opcua.state.get" or "opcua.node.set")
        {
            var worker = _worker ?? throw new EngineException("NOT_CONNECTED", "OPC UA device server is disconnected.");
            if (command == "opcua.node.set")
            {
                var nodeId = parameters.GetProperty("nodeId").GetString();
                // The value is checked against the named node's declared type before it reaches
                // the worker; Validate made node IDs distinct, so SingleOrDefault finds at most
                // one match, and an undeclared or missing ID fails with OPC_UA_NODE_UNKNOWN.
                OpcUaDeviceDefinition.ValidateValue(Definition.OpcUa!.Nodes.SingleOrDefault(node => node.NodeId == nodeId)?.DataType ?? throw new EngineException("OPC_UA_NODE_UNKNOWN", "Node is not declared by the device."), parameters.GetProperty("value"));
            }
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(Math.Max(1000, Definition.TimeoutMs));
            // The full parameters object goes to the worker under the operation "get" or "set";
            // commands get at least one second.
            return await worker.RequestAsync(command == "opcua.state.get" ? "get" : "set", parameters, deadline.Token);
        }
        return await base.ExecuteAsync(command, parameters, token);
    }
    /// <summary>
    /// Each unsolicited worker line is serialized again and emitted as an "event" message, marked
    /// as an SDK receipt rather than a raw wire frame.
    /// </summary>
    private void OnDeviceEvent(JsonElement value)
        => EmitMessage(new RuntimeMessage(Clock) { Direction = "event", Source = "OpcUaDeviceSdk", Route = Endpoint, Payload = JsonSerializer.SerializeToUtf8Bytes(value, DRALALINJson.Options),
            Metadata = { ["evidenceKind"] = "SDK_SERVICE_DEVICE_RECEIPT", ["sdk"] = "asyncua", ["sdkVersion"] = "2.0.1", ["rawWireFrame"] = false } });
}

internal sealed class OpcUaDeviceWorker : IAsyncDisposable
{
    private readonly System.Diagnostics.Process _process;
    private readonly string _scriptDirectory;
    private readonly System.Threading.Tasks.Task _pump;
    private readonly System.Threading.Tasks.Task _stderr;
    private int _disposed;
    public event Action<JsonElement>? EventReceived;
    public static string ResolvePython()
    {
        var path = Environment.GetEnvironmentVariable("DRALALIN_DEVICE_PYTHON");
        // Only a fully qualified path to an existing file is accepted; there is no PATH search and
        // no fallback interpreter.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || !File.Exists(path))
            throw new EngineException("OPC_UA_SDK_UNAVAILABLE", "配置 DRALALIN_DEVICE_PYTHON 为已有 asyncua 2.0.1 的 Python 可执行文件；不会自动安装或改用通用模拟器。");
        return path;
    }
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Threading.Tasks.TaskCompletionSource<JsonElement>> _pending = new();
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    public OpcUaDeviceWorker()
    {
        // A GUID-named temp folder per worker keeps concurrent workers from overwriting each
        // other's extracted script.
        var python = ResolvePython(); _scriptDirectory = Path.Combine(Path.GetTempPath(), "DRALALIN", "opcua-device", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_scriptDirectory);
        var script = Path.Combine(_scriptDirectory, "dralalin_opcua_device.py");
        using (var resource = typeof(OpcUaDeviceWorker).Assembly.GetManifestResourceStream("DRALALIN.Protocols.OpcUa.dralalin_opcua_device.py")
            ?? throw new EngineException("OPC_UA_WORKER_MISSING", "Embedded official device worker is missing."))
            using (var file = File.Create(script)) resource.CopyTo(file);
        // Stdin is UTF-8 without a byte order mark so the first request line is not prefixed by
        // one; "-u", added below, makes Python's output unbuffered so replies arrive line by line.
        _process = new Process { StartInfo = new ProcessStartInfo(python) { UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 } };
        _process.StartInfo.ArgumentList.Add("-u"); _process.StartInfo.ArgumentList.Add(script);
        _process.StartInfo.Environment["PYTHONIOENCODING"] = "utf-8";
        try { _process.Start(); } catch { Directory.Delete(_scriptDirectory, true); _process.Dispose(); throw; }
        // Both readers start at once; draining stderr keeps the child from blocking on a full
        // error pipe.
        _pump = PumpAsync(); _stderr = DrainErrorsAsync();
    }
    public async Task<JsonElement> RequestAsync(string operation, object parameters, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var id = Guid.NewGuid().ToString("N");
        // Continuations run off the pump's thread, so a slow caller cannot stall the reading of
        // further lines.
        var completion = new System.Threading.Tasks.TaskCompletionSource<JsonElement>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        // At most 32 requests may wait at once; the entry is registered before the write so that a
        // fast reply still finds it.
        if (_pending.Count >= 32) throw new EngineException("OPC_UA_WORKER_CAPACITY", "Too many pending device operations.");
        _pending[id] = completion;
        try
        {
            var line = JsonSerializer.Serialize(new { id, operation, @params = parameters }, DRALALINJson.Options);
            if (line.Length > 524288) throw new EngineException("OPC_UA_WORKER_PAYLOAD_LIMIT", "Device operation exceeds its payload bound.");
            await _writeGate.WaitAsync(token);
            // The gate stops lines from concurrent requests from interleaving on stdin.
            try { await _process.StandardInput.WriteLineAsync(line.AsMemory(), token); await _process.StandardInput.FlushAsync(token); } finally { _writeGate.Release(); }
            // Cancellation ends the wait, and the finally then drops the ID, so the pump ignores a
            // late reply.
            return await completion.Task.WaitAsync(token);
        }
        finally { _pending.TryRemove(id, out _); }
    }
    private async System.Threading.Tasks.Task PumpAsync()
    {
        try
        {
            while (await _process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (line.Length > 524288) throw new EngineException("OPC_UA_WORKER_PAYLOAD_LIMIT", "Device output exceeds its payload bound.");
                using var document = JsonDocument.Parse(line); var root = document.RootElement;
                // Lines with an "event" property go to subscribers; Clone is needed because the
                // document is disposed after each line.
                if (root.TryGetProperty("event", out _)) { EventReceived?.Invoke(root.Clone()); continue; }
                if (!root.TryGetProperty("id", out var idElement) || !_pending.TryGetValue(idElement.GetString() ?? "", out var completion)) continue;
                if (root.GetProperty("success").GetBoolean()) completion.TrySetResult(root.GetProperty("result").Clone());
                else completion.TrySetException(new EngineException(root.GetProperty("code").GetString() ?? "OPC_UA_WORKER_FAILED", root.GetProperty("message").GetString() ?? "Device worker failed."));
            }
        }
        catch (Exception error)
        {
            // A read or parse failure ends the pump and fails the waiting requests with that
            // error; the exit error in the finally then changes nothing for them, because
            // TrySetException succeeds only once.
            FailPending(error); return;
        }
        finally { FailPending(new EngineException("OPC_UA_WORKER_EXITED", "Official device worker exited.")); }
    }
    private async System.Threading.Tasks.Task DrainErrorsAsync() { while (await _process.StandardError.ReadLineAsync() is not null) { } }
    private void FailPending(Exception error) { foreach (var completion in _pending.Values) completion.TrySetException(error); }
    public async System.Threading.Tasks.ValueTask DisposeAsync()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        try
        {
            if (!_process.HasExited)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // The stop request and the exit share a 3-second budget; if either fails while the
                // process still runs, its whole process tree is killed.
                try { await RequestAsync("stop", new { }, timeout.Token); await _process.WaitForExitAsync(timeout.Token); }
                catch (Exception) when (!_process.HasExited) { _process.Kill(entireProcessTree: true); }
            }
        }
        finally
        {
            // The flag is set only after the stop request, because RequestAsync refuses to run
            // once it is set.
            Interlocked.Exchange(ref _disposed, 1);
            // Waits up to 3 more seconds for exit, then for both readers, before the process, gate
            // and temp folder are released.
            try { await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)); await System.Threading.Tasks.Task.WhenAll(_pump, _stderr); }
            finally { _process.Dispose(); _writeGate.Dispose(); Directory.Delete(_scriptDirectory, true); }
        }
    }
}
