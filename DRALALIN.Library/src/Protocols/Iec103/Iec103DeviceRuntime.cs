/*
 * Runs an IEC 60870-5-103 protection device as a session over a TCP stream or a connected UDP
 * socket, answering each request that arrives from the configured peer. ConnectAsync opens the
 * socket and starts a background receive loop, which cuts TCP bytes into frames or takes each UDP
 * datagram whole. Each request goes to the protection device model, and every frame it returns is
 * sent back through the shared send path. Connect and disconnect are serialized by one gate,
 * writes by another, and a lock swaps the socket fields and the loop's cancellation source as one
 * unit so teardown sees a consistent set.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Iec103;

/// <summary>
/// IEC 60870-5-103 protection device runtime over TCP or UDP.
/// </summary>
public sealed class Iec103DeviceRuntime : SessionRuntimeBase
{
    /// <summary>
    /// Device model that turns each request into reply frames and builds spontaneous event frames;
    /// it is shared by the receive loop and ExecuteAsync.
    /// </summary>
    private readonly Iec103ProtectionDevice _device;
    /// <summary>
    /// Allows one write at a time, so two frames sent at once cannot interleave their bytes on the
    /// TCP stream.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    private readonly object _connectionGate = new();
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private UdpClient? _udp;
    /// <summary>
    /// Non-null exactly while a connection is live; ConnectAsync treats a set value as "already
    /// connected" and returns early.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private Task? _receive;

    public Iec103DeviceRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }

    internal Iec103DeviceRuntime(SessionDefinition definition, TimeProvider timeProvider) : base(definition, timeProvider)
    {
        // The match is exact and case-sensitive, so "tcp" or "Udp" is rejected at construction
        // rather than at connect.
        if (definition.Transport is not ("TCP" or "UDP"))
        {
            throw new EngineException(
                "SESSION_CONFIG_INVALID",
                "IEC103 transparent gateways require TCP or UDP.",
                false);
        }

        _device = new Iec103ProtectionDevice(definition.Iec103
            ?? throw new EngineException("SESSION_CONFIG_INVALID", "IEC103 device parameters are required.", false));
    }

    /// <summary>
    /// The label has the form "TCP:host:port", with the values taken from the definition, not from
    /// the socket.
    /// </summary>
    public override SessionSnapshot Snapshot => BuildSnapshot(
        $"{Definition.Transport}:{Definition.Host}:{Definition.Port}");

    public override async Task ConnectAsync(CancellationToken token = default)
    {
        await _lifecycleGate.WaitAsync(token);
        TcpClient? tcp = null;
        NetworkStream? stream = null;
        UdpClient? udp = null;
        try
        {
            if (_lifetime is not null)
            {
                // A second connect while connected is a no-op and leaves the running socket and
                // receive loop untouched.
                return;
            }
            SetState("connecting");
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The deadline bounds only the TCP connect; a TimeoutMs of 0 or 200 still allows 500
            // ms. The UDP branch does no awaited network step.
            deadline.CancelAfter(Math.Max(500, Definition.TimeoutMs));
            if (Definition.Transport == "TCP")
            {
                tcp = new TcpClient();
                await tcp.ConnectAsync(Definition.Host!, Definition.Port, deadline.Token);
                stream = tcp.GetStream();
            }
            else
            {
                // Binding to the configured local port and then calling Connect makes the socket
                // accept datagrams only from the configured peer and send to it by default.
                udp = new UdpClient(new IPEndPoint(IPAddress.Any, Definition.UdpLocalPort));
                udp.Connect(Definition.Host!, Definition.Port);
            }
            // Publishing the sockets, the lifetime source and the started loop under one lock
            // means DisconnectCore sees either all of them or none.
            lock (_connectionGate)
            {
                _tcp = tcp; _stream = stream; _udp = udp;
                _lifetime = new CancellationTokenSource();
                SetState("connected");
                _receive = ReceiveLoop(_lifetime, tcp, stream, udp);
            }
        }
        catch (Exception error)
        {
            // The locals are disposed here as well, because a failure before the lock leaves them
            // unpublished and DisconnectCore would not reach them.
            stream?.Dispose();
            tcp?.Dispose();
            udp?.Dispose();
            await DisconnectCore();
            // DisconnectCore sets "disconnected" first, so this call leaves the session in
            // "faulted" with the connect error.
            SetState("faulted", "IEC103_CONNECT_FAILED", error.Message);
            throw new EngineException("IEC103_CONNECT_FAILED", error.Message, true, error);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        await _lifecycleGate.WaitAsync(token);
        try
        {
            await DisconnectCore();
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Cancels and closes inside the lock so no send or connect sees half-torn-down fields, then
    /// awaits the loop outside the lock. The cancellation source is disposed only after the loop
    /// has ended, because the loop still reads its token while it unwinds.
    /// </summary>
    private async Task DisconnectCore()
    {
        CancellationTokenSource? lifetime; Task? receive;
        lock (_connectionGate)
        {
            lifetime = _lifetime; _lifetime = null;
            receive = _receive; _receive = null;
            lifetime?.Cancel();
            _stream?.Dispose();
            _tcp?.Dispose();
            _udp?.Dispose();
            _stream = null; _tcp = null; _udp = null;
            SetState("disconnected");
        }
        if (receive is not null)
        {
            // Only cancellation is swallowed; any other fault from the loop task propagates to the
            // caller.
            try { await receive; } catch (OperationCanceledException) { }
        }
        lifetime?.Dispose();
    }

    protected override async Task SendCoreAsync(
        SendMessageRequest request,
        byte[] payload,
        CancellationToken token)
    {
        await _sendGate.WaitAsync(token);
        try
        {
            // At most one of the two fields is set by ConnectAsync, so the order of these checks
            // only matters after teardown, when both are null.
            if (_udp is not null)
            {
                await _udp.SendAsync(payload, token);
            }
            else if (_stream is not null)
            {
                await _stream.WriteAsync(payload, token);
            }
            else
            {
                throw new EngineException("NOT_CONNECTED", "IEC103 device is disconnected.", false);
            }
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public override async Task<object?> ExecuteAsync(
        string command,
        JsonElement parameters,
        CancellationToken token = default)
    {
        if (command == "registration.default.send")
        {
            Socket? sourceSocket = _udp?.Client ?? _tcp?.Client;
            // Evidence is refused when the socket is unbound, reports port 0, or reports a
            // wildcard address, so the receipt always names a concrete local endpoint.
            if (sourceSocket?.LocalEndPoint is not IPEndPoint sourceEndpoint ||
                sourceSocket.RemoteEndPoint is not IPEndPoint remoteEndpoint ||
                sourceEndpoint.Port == 0 ||
                sourceEndpoint.Address.Equals(IPAddress.Any) ||
                sourceEndpoint.Address.Equals(IPAddress.IPv6Any))
            {
                throw new EngineException(
                    "IEC103_ENDPOINT_EVIDENCE_UNAVAILABLE",
                    "IEC103 registration requires a connected socket with a concrete local endpoint.",
                    false);
            }

            // The checked cast throws OverflowException for a link address below 0 or above 255
            // instead of truncating it.
            byte[] request = Iec103Codec.Fixed(11, checked((byte)Definition.Iec103!.LinkAddress));
            return await SendWithReceiptAsync(new SendMessageRequest
            {
                SessionId = Definition.Id,
                Format = "Hex",
                Payload = Convert.ToHexString(request),
                Route = $"{Definition.Host}:{Definition.Port}",
                Source = "DefaultRegistration"
            }, new Dictionary<string, object?>
            {
                ["transport"] = Definition.Transport,
                ["localEndpoint"] = sourceEndpoint.ToString(),
                ["remoteEndpoint"] = remoteEndpoint.ToString(),
                ["registrationKind"] = "IEC103_LINK_STATUS",
                ["registrationAckExpected"] = false
            }, token);
        }

        if (command == "iec103.points.get")
        {
            return _device.Snapshot;
        }

        if (command == "iec103.emitEvent")
        {
            // "value" may be omitted and is then passed as null; if it is present but is not a
            // JSON boolean, GetBoolean throws. A missing functionType or informationNumber makes
            // GetProperty throw.
            bool? value = parameters.TryGetProperty("value", out var valueNode)
                ? valueNode.GetBoolean() : null;
            byte[] payload = _device.Emit(
                parameters.GetProperty("functionType").GetInt32(),
                parameters.GetProperty("informationNumber").GetInt32(),
                value);
            return await SendWithReceiptAsync(new SendMessageRequest
            {
                SessionId = Definition.Id, Format = "Hex",
                Payload = Convert.ToHexString(payload),
                Route = $"{Definition.Host}:{Definition.Port}",
                Source = "Iec103ProtectionEvent"
            }, token);
        }
        // Commands not handled here fall through to the base runtime.
        return await base.ExecuteAsync(command, parameters, token);
    }

    private async Task ReceiveLoop(CancellationTokenSource lifetime, TcpClient? tcp, NetworkStream? stream, UdpClient? udp)
    {
        var cancellation = lifetime.Token;
        try
        {
            if (udp is not null)
            {
                while (!cancellation.IsCancellationRequested)
                {
                    // Each UDP datagram is processed as exactly one request. A reset reported for an
                    // earlier reply to a closed port does not end the loop.
                    UdpReceiveResult received;
                    // The await observes the lifetime token, so DisconnectCore ends a pending
                    // receive with OperationCanceledException, which the outer catch absorbs.
                    try { received = await udp.ReceiveAsync(cancellation); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                    await Process(received.Buffer, cancellation);
                }
            }
            else
            {
                // Holds bytes across reads: a frame split over two reads stays here until TryTake
                // can take it whole, and leftover bytes after the last complete frame wait for the
                // next read.
                var buffered = new List<byte>();
                var chunk = new byte[8192];
                while (!cancellation.IsCancellationRequested)
                {
                    int read = await stream!.ReadAsync(chunk, cancellation);
                    // A zero-byte read means the peer closed the stream, so the loop ends and the
                    // connection is torn down apart from the loop, as in the error branch below.
                    if (read == 0)
                    {
                        _ = Task.Run(async () => { try { await DisconnectAsync(); } catch { } });
                        break;
                    }
                    buffered.AddRange(chunk.AsSpan(0, read).ToArray());
                    // Drains every complete frame from one read, so a read carrying three
                    // back-to-back frames processes all three before reading again.
                    while (Iec103Codec.TryTake(buffered, out byte[] frame))
                    {
                        await Process(frame, cancellation);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error) when (!cancellation.IsCancellationRequested)
        {
            Error(error);
            // DisconnectCore awaits this loop's own task, so it runs apart from the loop; awaited
            // here it would wait for itself and hold the lifecycle gate for good.
            _ = Task.Run(async () => { try { await DisconnectAsync(); } catch { } });
        }
    }

    /// <summary>
    /// Logs the request, lets the device model build the reply, logs the outcome as an event, and
    /// then sends each reply frame, tagging every record with the same hash and request log id so
    /// they can be matched.
    /// </summary>
    private async Task Process(byte[] request, CancellationToken token)
    {
        // A SHA-256 over the received PDU identifies the request in the log.
        string requestHash = Convert.ToHexString(SHA256.HashData(request)).ToLowerInvariant();
        var received = Receive(request, route: $"{Definition.Host}:{Definition.Port}", new Dictionary<string, object?>
        {
            ["transport"] = Definition.Transport,
            ["requestSha256"] = requestHash
        });
        try
        {
            // A failure here, or in any reply send, is reported through Error and does not stop
            // the receive loop; only failures after cancellation escape to the loop.
            var reply = _device.Process(request);
            EmitMessage(new RuntimeMessage(Clock)
            {
                Direction = "event",
                Source = "Iec103DeviceExecution",
                Payload = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    reply.Executed,
                    reply.Duplicate,
                    reply.ExecutionCount,
                    reply.ReturnInformationIdentifier
                }, DRALALINJson.Options),
                Metadata = { ["requestSha256"] = requestHash, ["requestLogId"] = received.Id }
            });
            // An empty Frames list means the request is logged and recorded as an event, but
            // nothing is sent back.
            foreach (byte[] response in reply.Frames)
            {
                await SendWithReceiptAsync(new SendMessageRequest
                {
                    SessionId = Definition.Id,
                    Payload = Convert.ToHexString(response),
                    Format = "Hex",
                    Route = $"{Definition.Host}:{Definition.Port}",
                    Source = "ProtocolAutoResponse"
                }, new Dictionary<string, object?>
                {
                    ["requestSha256"] = requestHash,
                    ["requestLogId"] = received.Id,
                    ["duplicate"] = reply.Duplicate,
                    ["executionCount"] = reply.ExecutionCount
                }, token);
            }
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            Error(error);
        }
    }

    /// <summary>
    /// Reports a failure as an error message; an EngineException keeps its own code, and any other
    /// exception is labelled IEC103_RECEIVE_FAILED.
    /// </summary>
    private void Error(Exception error)
    {
        EmitMessage(new RuntimeMessage(Clock)
        {
            Direction = "error", Source = "System",
            Payload = Encoding.UTF8.GetBytes(error.Message),
            Metadata = { ["errorCode"] = error is EngineException engine
                ? engine.Code : "IEC103_RECEIVE_FAILED" }
        });
    }
}

/// <summary>
/// Describes one configured point; when omitted from configuration, FunctionType defaults to 160
/// and InformationNumber to 1.
/// </summary>
public sealed class Iec103PointDefinition
{
    public int FunctionType { get; set; } = 160;
    public int InformationNumber { get; set; } = 1;
    public bool Value { get; set; }
    public bool Writable { get; set; }
}

public sealed class Iec103DeviceDefinition
{
    /// <summary>
    /// Must stay within 0–255, or the registration command's checked byte cast fails.
    /// </summary>
    public int LinkAddress { get; set; } = 1;
    public int CommonAddress { get; set; } = 1;
    public string? ConnectionMode { get; set; }
    public List<Iec103PointDefinition> Points { get; set; } = [];
}

/// <summary>
/// Result of one processed request: the frames to send back, whether it executed, whether it was a
/// duplicate, the execution count, and an optional return information identifier, all copied into
/// the execution event and the response metadata.
/// </summary>
public sealed record Iec103DeviceReply(
    IReadOnlyList<byte[]> Frames,
    bool Executed,
    bool Duplicate,
    int ExecutionCount,
    byte? ReturnInformationIdentifier = null);
