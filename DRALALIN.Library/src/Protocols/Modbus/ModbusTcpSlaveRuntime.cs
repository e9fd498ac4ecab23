/*
 * Runs a Modbus TCP slave. A listener accepts masters, and one read loop per master cuts MBAP
 * frames out of the byte stream. Each frame is answered by a ModbusCodec over a data store shared
 * with the thing-model registry. Requests, answers and errors are all emitted as runtime messages,
 * and each answer carries its request's log id and hash. Connected masters sit in a dictionary
 * keyed by remote endpoint text: the accept loop adds them, each client loop removes its own on
 * exit, and SendCoreAsync looks them up to route manual sends. One cancellation source per start
 * stops the accept loop and every client loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Modbus;

/// <summary>
/// Modbus TCP 从站：在 Host:Port 上监听，按 MBAP 分帧并用共享的 ModbusCodec 应答，最多同时服务
/// MaxClients 个主站。数据表、物模型与命令和 RTU 从站一致。
/// </summary>
public sealed class ModbusTcpSlaveRuntime : SessionRuntimeBase, IModbusThingModelRuntime
{
    /// <summary>
    /// The registry works on the same store the codec answers from, so values set through thing
    /// models are what masters read.
    /// </summary>
    private readonly ModbusThingModelRegistry _thingModels;
    private readonly ModbusDataStore _store = new();
    private readonly ModbusCodec _codec;
    /// <summary>
    /// Keyed by each connection's Route; both the accept loop and the client loops change it
    /// concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientConnection> _clients = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private Task? _acceptTask;

    public ModbusTcpSlaveRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }

    internal ModbusTcpSlaveRuntime(SessionDefinition definition, TimeProvider timeProvider) : base(definition, timeProvider)
    {
        // Thing-model activity is emitted as runtime messages for the lifetime of this runtime.
        _thingModels = new ModbusThingModelRegistry(_store, definition.ModbusThingModels);
        _thingModels.Activity += EmitThingModelActivity;
        // As in the RTU slave, master writes are vetoed or observed by the thing models.
        _codec = new ModbusCodec(_store, definition.UnitId, _thingModels.CanAcceptExternalWrite, _thingModels.ObserveExternalWrite);
    }

    public IReadOnlyList<ModbusThingModelSnapshot> GetThingModels() => _thingModels.GetSnapshots();

    public void ReloadThingModels(IReadOnlyList<ModbusThingModelDefinition> models)
    {
        _thingModels.Reload(models);
        // The definition keeps its own copy of the new list, not the caller's list instance.
        Definition.ModbusThingModels = [.. models];
        NotifySnapshot();
    }

    public void SetThingModelValue(string identifier, JsonElement value) => _thingModels.SetOperatorValue(identifier, value);

    public override SessionSnapshot Snapshot => BuildSnapshot(Endpoint, _clients.Count);

    private string Endpoint => $"{Definition.Host}:{Definition.Port}";

    public override Task ConnectAsync(CancellationToken token = default)
    {
        // A running listener is kept, so connecting twice does nothing.
        if (_listener is not null) return Task.CompletedTask;
        try
        {
            SetState("connecting");
            // An unresolvable host throws here and ends up in the listen-failure path below.
            var listener = new TcpListener(ResolveBindAddress(Definition.Host), Definition.Port);
            // The backlog is at least 1 even when MaxClients is 0 or negative; the accept loop
            // still refuses masters over the limit.
            listener.Start(Math.Max(Definition.MaxClients, 1));
            _listener = listener;
            // Not linked to the caller's token: the listener lives until modbus.stop or disconnect.
            _cts = new CancellationTokenSource();
            // The accept loop runs in the background, so this method completes synchronously.
            _acceptTask = AcceptLoopAsync(listener, _cts.Token);
            SetState("connected");
            return Task.CompletedTask;
        }
        catch (Exception error)
        {
            // Clearing both fields lets a later start begin again from scratch.
            _listener?.Stop();
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            SetState("faulted", "MODBUS_TCP_LISTEN_FAILED", error.Message);
            throw new EngineException("MODBUS_TCP_LISTEN_FAILED", error.Message, true, error);
        }
    }

    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        // Swapping the field out makes a repeated stop find nothing left to cancel.
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        Interlocked.Exchange(ref _listener, null)?.Stop();
        // Disposing the clients ends reads that are still pending.
        foreach (var client in _clients.Values) client.Client.Dispose();
        // Waits up to 5 s for every client loop and the accept loop together; a timeout or any
        // loop error is ignored.
        var tasks = _clients.Values.Select(client => client.Task).Append(_acceptTask).OfType<Task>().ToArray();
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None); }
        catch (Exception) { }
        // Clears any entries whose loops did not remove themselves within the wait.
        _clients.Clear();
        _acceptTask = null;
        cts?.Dispose();
        SetState("disconnected");
    }

    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        // The route names a connected master ("address:port"); without one, the only master is used.
        var client = !string.IsNullOrWhiteSpace(request.Route) && _clients.TryGetValue(request.Route, out var routed) ? routed
            : string.IsNullOrWhiteSpace(request.Route) && _clients.Count == 1 ? _clients.Values.First()
            : throw new EngineException("NOT_CONNECTED", "Modbus TCP 主站未连接：" + request.Route);
        // For example, a blank route with two masters connected, or a route naming no connected
        // master, throws NOT_CONNECTED.
        await client.WriteAsync(payload, token);
    }

    public override async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        switch (command)
        {
            // Starting while already listening changes nothing and returns the current snapshot.
            case "modbus.start": await ConnectAsync(token); return Snapshot;
            case "modbus.stop": await DisconnectAsync(token); return Snapshot;
            case "modbus.readRegisters" or "modbus.registers.get" or "modbus.registers.set" or "modbus.writeRegisters" or "modbus.registers.export":
                // Register commands go to the RTU slave's shared handler, working on this
                // runtime's store and thing models.
                return ModbusRtuSlaveRuntime.ExecuteRegisterCommand(command, parameters, _store, _thingModels);
            default:
                return await base.ExecuteAsync(command, parameters, token);
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var socket = await listener.AcceptTcpClientAsync(token);
                // Masters over the limit are closed at once.
                if (_clients.Count >= Definition.MaxClients)
                {
                    // The refused master is logged under its remote endpoint; with a MaxClients of
                    // 0, every master is refused.
                    var refused = socket.Client.RemoteEndPoint?.ToString() ?? Endpoint;
                    socket.Dispose();
                    EmitProtocolError(new ModbusFrameException("MODBUS_TCP_MAX_CLIENTS", "Modbus TCP 主站连接数达到上限。"), refused);
                    continue;
                }
                // Turning off Nagle batching sends small answers out at once.
                socket.NoDelay = true;
                var client = new ClientConnection(socket);
                // Fails only on a duplicate route; that socket is closed and the existing master
                // is kept.
                if (!_clients.TryAdd(client.Route, client))
                {
                    socket.Dispose();
                    continue;
                }
                // The client loop shares the listener's token and is not awaited here;
                // DisconnectAsync collects its task.
                client.Task = ClientLoopAsync(client, token);
                NotifySnapshot();
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // An accept failure outside a stop marks the session faulted and ends accepting, while
            // masters already connected keep their loops.
            EmitProtocolError(error, Endpoint);
            SetState("faulted", "MODBUS_TCP_ACCEPT_FAILED", error.Message);
        }
    }

    private async Task ClientLoopAsync(ClientConnection client, CancellationToken token)
    {
        // Holds the bytes of a partial frame across reads.
        var pending = new List<byte>(512);
        var buffer = new byte[4096];
        try
        {
            var stream = client.Client.GetStream();
            while (!token.IsCancellationRequested)
            {
                var count = await stream.ReadAsync(buffer, token);
                // A zero-byte read means the master closed the connection.
                if (count == 0) break;
                pending.AddRange(buffer.AsSpan(0, count).ToArray());
                while (true)
                {
                    // Each length value picks a case: negative is invalid, zero means more bytes
                    // are needed, and positive is the size of the frame to cut. Two requests in
                    // one read are both answered before the next read; half a request waits for
                    // more bytes.
                    var length = ModbusCodec.GetTcpFrameLength(pending.ToArray());
                    // An unusable MBAP length leaves no frame boundary to resynchronise on, so the
                    // connection is closed.
                    if (length < 0) throw new ModbusFrameException("MODBUS_MBAP_INVALID", "MBAP 长度字段无效。");
                    if (length == 0 || pending.Count < length) break;
                    var frame = pending.GetRange(0, length).ToArray();
                    pending.RemoveRange(0, length);
                    // Awaited so that answers go out in the order the requests arrived.
                    await ProcessRequestAsync(client, frame, token);
                }
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException)
        {
        }
        catch (Exception error)
        {
            // Other errors, including an invalid MBAP length, are logged, and the finally block
            // then drops the connection.
            EmitProtocolError(error, client.Route);
        }
        finally
        {
            // Runs for every exit, so the master always leaves the dictionary and the snapshot
            // shows the new count.
            _clients.TryRemove(client.Route, out _);
            client.Client.Dispose();
            NotifySnapshot();
        }
    }

    private async Task ProcessRequestAsync(ClientConnection client, byte[] frame, CancellationToken token)
    {
        DRALALIN.Engine.RuntimeMessage? request = null;
        try
        {
            // The request is logged before it is answered, so even a frame that fails has a log id
            // for the error to refer to. The transaction id is big-endian, so bytes 00 2A give 42.
            request = Receive(frame, client.Route, new Dictionary<string, object?>
            {
                ["transactionId"] = (frame[0] << 8) | frame[1],
                ["unitId"] = frame[6],
                ["functionCode"] = frame.Length > 7 ? frame[7] : null,
                ["transport"] = "TCP",
                ["requestSha256"] = ModbusRtuSlaveRuntime.FrameSha256(frame)
            });
            // If the codec throws, nothing is written and the catch below logs the error against
            // the request.
            var response = _codec.ProcessTcpAdu(frame);
            await client.WriteAsync(response, token);
            RecordTraffic(true, response.Length);
            var responseMessage = new DRALALIN.Engine.RuntimeMessage(Clock)
            {
                Payload = response,
                Direction = "out",
                Source = "ProtocolAutoResponse",
                Route = client.Route
            };
            // These fields are read from the answer's own MBAP header and function code, not from
            // the request.
            responseMessage.Metadata["transactionId"] = (response[0] << 8) | response[1];
            responseMessage.Metadata["unitId"] = response[6];
            responseMessage.Metadata["functionCode"] = response[7];
            responseMessage.Metadata["transport"] = "TCP";
            // The request address is big-endian right after the function code.
            responseMessage.Metadata["requestAddress"] = frame.Length >= 10 ? (frame[8] << 8) | frame[9] : null;
            responseMessage.Metadata["requestSha256"] = ModbusRtuSlaveRuntime.FrameSha256(frame);
            // Links the answer to the logged request message.
            responseMessage.Metadata["requestLogId"] = request.Id;
            EmitMessage(responseMessage);
        }
        catch (Exception error) when (error is not (IOException or ObjectDisposedException or OperationCanceledException))
        {
            // A frame that cannot be answered is logged; the connection keeps serving the next one.
            EmitProtocolError(error, client.Route, request);
        }
    }

    private void EmitProtocolError(Exception exception, string route, DRALALIN.Engine.RuntimeMessage? request = null)
    {
        var errorMessage = new DRALALIN.Engine.RuntimeMessage(Clock)
        {
            Payload = System.Text.Encoding.UTF8.GetBytes(exception.Message),
            Direction = "error",
            Source = "System",
            Route = route
        };
        // ModbusFrameException codes are kept; any other exception is reported as
        // MODBUS_TCP_ERROR.
        errorMessage.Metadata["errorCode"] = exception is ModbusFrameException mf ? mf.Code : "MODBUS_TCP_ERROR";
        errorMessage.Metadata["requestLogId"] = request?.Id;
        // Without a request, both the log id and the hash are null.
        errorMessage.Metadata["requestSha256"] = request is null ? null : ModbusRtuSlaveRuntime.FrameSha256(request.Payload);
        EmitMessage(errorMessage);
    }

    private void EmitThingModelActivity(ModbusThingModelActivity activity) => EmitMessage(ModbusRtuSlaveRuntime.ThingModelActivityMessage(Clock, activity));

    private static IPAddress ResolveBindAddress(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host == "0.0.0.0" || host == "*") return IPAddress.Any;
        if (host == "::") return IPAddress.IPv6Any;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return IPAddress.Loopback;
        if (IPAddress.TryParse(host, out var address)) return address;
        // A host name binds its first IPv4 address; if there is none, First throws and
        // ConnectAsync reports a listen failure.
        return Dns.GetHostAddresses(host).First(address => address.AddressFamily == AddressFamily.InterNetwork);
    }

    private sealed class ClientConnection(TcpClient client)
    {
        private readonly SemaphoreSlim _writeGate = new(1, 1);
        public TcpClient Client { get; } = client;
        /// <summary>
        /// Falls back to a random GUID when the remote endpoint is unknown, so the dictionary key
        /// stays distinct.
        /// </summary>
        public string Route { get; } = client.Client.RemoteEndPoint?.ToString() ?? Guid.NewGuid().ToString("N");
        public Task? Task { get; set; }

        /// <summary>Answers and manual sends share the stream, so writes are serialised.</summary>
        public async Task WriteAsync(byte[] payload, CancellationToken token)
        {
            // Waiting for the gate honours the token, so a cancelled send gives up before it
            // writes.
            await _writeGate.WaitAsync(token);
            try
            {
                var stream = Client.GetStream();
                await stream.WriteAsync(payload, token);
                await stream.FlushAsync(token);
            }
            finally { _writeGate.Release(); }
        }
    }
}
