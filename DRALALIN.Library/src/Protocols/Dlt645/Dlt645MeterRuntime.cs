/*
 * Simulates a DL/T 645 meter behind a TCP gateway, both answering requests and sending frames on
 * command. ConnectAsync opens the socket and starts ReceiveLoopAsync. That loop buffers bytes,
 * cuts out whole frames with TryTakeFrame and hands each to ProcessRequestAsync.
 * ProcessRequestAsync decodes the frame, checks the meter address, takes any armed one-shot fault
 * and builds a reply through RespondAsync. ExecuteAsync lets callers change the point store, the
 * write authorization and the armed fault while the session runs. _writeGate guards the store, the
 * write counter, the last receipt and the authorization; _faultGate guards the armed fault.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Dlt645;

/// <summary>
/// 基于 FMQ TCP 网关透明数据透传的 DL/T 645 电表模拟器运行时。
/// </summary>
public sealed class Dlt645MeterRuntime : SessionRuntimeBase
{
    /// <summary>
    /// One codec instance serves incoming decodes, automatic replies and manual report frames.
    /// </summary>
    private readonly Dlt645Codec _codec = new();
    private readonly Dlt645ProtocolVersion _version;
    private readonly Dlt645DataStore _store;
    /// <summary>
    /// Holds the session-only password and operator code that WriteData frames must match before
    /// the store changes.
    /// </summary>
    private readonly Dlt645WriteAuthorization _writeAuthorization = new();
    private readonly object _writeGate = new();
    /// <summary>
    /// Set only through the internal constructor; when present, replies go through this delegate
    /// instead of the socket.
    /// </summary>
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? _responseWriter;
    /// <summary>
    /// Counts successful remote writes; it only grows, inside _writeGate, and numbers each write
    /// receipt.
    /// </summary>
    private long _writeExecutionCount;
    private Dlt645WriteReceipt? _lastWriteReceipt;
    private volatile bool _disposed;
    private CancellationTokenSource? _cts;
    private TcpClient? _tcpClient;
    private NetworkStream? _stream;
    private Task? _receiveTask;
    private readonly object _faultGate = new();
    /// <summary>
    /// A one-shot fault armed by "dlt645.fault.arm"; the next request addressed to this meter takes
    /// it and clears it.
    /// </summary>
    private Dlt645FaultProfile? _nextFault;

    public Dlt645MeterRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System)
    {
    }

    /// <summary>
    /// Normalizes and writes back the session settings so later address comparisons match. It
    /// ensures a point list exists and clamps the frame-size limit to 64..4096; for example a
    /// configured 10000 becomes 4096 and 20 becomes 64.
    /// </summary>
    internal Dlt645MeterRuntime(
        SessionDefinition definition,
        TimeProvider timeProvider,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask>? responseWriter = null)
        : base(definition, timeProvider)
    {
        _responseWriter = responseWriter;
        _version = Dlt645ProtocolVersionExtensions.Parse(definition.Protocol);
        Definition.Dlt645MeterAddress = Dlt645Codec.NormalizeAddress(definition.Dlt645MeterAddress);
        Definition.Dlt645Points ??= new List<Dlt645PointDefinition>();
        _store = new Dlt645DataStore(_version, Definition.Dlt645Points, Definition.Dlt645MeterAddress);
        Definition.Dlt645MaxFrameBytes = Math.Clamp(definition.Dlt645MaxFrameBytes, 64, 4096);
    }

    /// <summary>
    /// The third argument reports whether the store holds any points.
    /// </summary>
    public override SessionSnapshot Snapshot => BuildSnapshot(
        Definition.Host + ":" + Definition.Port.ToString(),
        null,
        _store.Count > 0);

    /// <summary>
    /// Generic sends go straight to the socket; they fail with NOT_CONNECTED before ConnectAsync
    /// succeeds or after a disconnect.
    /// </summary>
    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        var stream = _stream ?? throw new EngineException("NOT_CONNECTED", "DL/T 645 TCP 会话尚未连接。");
        await stream.WriteAsync(payload, token);
        await stream.FlushAsync(token);
    }


    /// <summary>
    /// Returns at once when a live connection already exists, so calling it again does not open a
    /// second socket.
    /// </summary>
    public override async Task ConnectAsync(CancellationToken token = default)
    {
        if (_stream is not null && _tcpClient?.Connected == true)
        {
            return;
        }

        try
        {
            SetState("connecting");
            TcpClient client = new();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The connect timeout is never below 500 ms; a TimeoutMs of 200 still waits 500 ms.
            timeout.CancelAfter(Math.Max(500, Definition.TimeoutMs));
            await client.ConnectAsync(Definition.Host, Definition.Port, timeout.Token);
            _tcpClient = client;
            _stream = client.GetStream();
            // The receive loop's token is linked to the caller's token, so cancelling that token
            // also stops the loop, not only DisconnectAsync.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            SetState("connected");
            _receiveTask = ReceiveLoopAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            // Tears down any partial state before reporting the failure, so a retry starts from
            // nothing.
            await DisconnectAsync(token);
            SetState("faulted", "DLT645_CONNECT_FAILED", ex.Message);
            throw new EngineException("DLT645_CONNECT_FAILED", ex.Message, retryable: true, inner: ex);
        }
    }

    /// <summary>
    /// Cancels first and then disposes the stream so that a pending read ends. It then awaits the
    /// loop and ignores its cancellation. Because _cts is swapped to null first, the loop's finally
    /// block skips its own teardown and state change.
    /// </summary>
    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        _stream?.Dispose();
        _tcpClient?.Dispose();
        _stream = null;
        _tcpClient = null;
        if (_receiveTask is not null)
        {
            try
            {
                await _receiveTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        _receiveTask = null;
        cts?.Dispose();
        SetState("disconnected");
    }

    /// <summary>
    /// Handles the DL/T 645 commands and hands every other command to the base runtime. Each branch
    /// that touches the store, the counter or the authorization takes _writeGate, so it cannot
    /// interleave with a remote WriteData.
    /// </summary>
    public override async Task<object?> ExecuteAsync(
        string command,
        JsonElement parameters,
        CancellationToken token = default
    )
    {
        token.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);

        switch (command)
        {
            case "registration.default.send":
                return await SendWithReceiptAsync(new()
                {
                    SessionId = Definition.Id,
                    Format = "Hex",
                    Payload = Convert.ToHexString(FmqPassiveRegistration.Encode(Definition.ClientId)),
                    Source = "DefaultRegistration",
                    Route = Endpoint,
                }, new Dictionary<string, object?>
                {
                    ["registrationKind"] = "legacyDefault",
                    ["isMeterData"] = false,
                }, token);

            // Reads the snapshot, counter and last receipt under one lock, so the count and the
            // receipt belong together.
            case "dlt645.data.get":
                lock (_writeGate)
                {
                    return new
                    {
                        protocol = _version.Code(),
                        meterAddress = Definition.Dlt645MeterAddress,
                        points = _store.Snapshot(),
                        writeExecutionCount = _writeExecutionCount,
                        lastWriteReceipt = _lastWriteReceipt
                    };
                }

            case "dlt645.writeAuthorization.set":
                lock (_writeGate)
                {
                    // Checked again inside the lock, because DisposeAsync sets the flag under the
                    // same lock; no new secrets are set after disposal starts.
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    _writeAuthorization.Configure(
                        RequiredString(parameters, "passwordHex"),
                        RequiredString(parameters, "operatorCodeHex"));
                    return WriteAuthorizationProof();
                }

            case "dlt645.writeAuthorization.get":
                lock (_writeGate) return WriteAuthorizationProof();

            case "dlt645.writeAuthorization.clear":
                lock (_writeGate)
                {
                    _writeAuthorization.Dispose();
                    return WriteAuthorizationProof();
                }

            case "dlt645.data.set":
                var id = RequiredString(parameters, "dataIdentifier");
                var valueHex = RequiredString(parameters, "valueHex");
                // The optional "writable" flag must be a JSON boolean when present; null leaves
                // the point's current setting alone.
                bool? writable = parameters.TryGetProperty("writable", out var writableValue) ? writableValue.GetBoolean() : null;
                lock (_writeGate) _store.Set(id, valueHex, writable);
                // The snapshot is reported outside the lock, so observers never run while
                // _writeGate is held.
                NotifySnapshot();
                return new { success = true, points = _store.Snapshot() };

            case "dlt645.data.reset":
                lock (_writeGate) _store.Reset();
                NotifySnapshot();
                return new { success = true, points = _store.Snapshot() };

            case "dlt645.emitReport":
                var reportDataIdentifier = RequiredString(parameters, "dataIdentifier");
                var reportAddress = parameters.TryGetProperty("meterAddress", out var value)
                    ? value.GetString()
                    : Definition.Dlt645MeterAddress;
                var preamble = parameters.TryGetProperty("includePreamble", out var reportPreamble)
                    ? reportPreamble.GetBoolean()
                    : Definition.Dlt645IncludePreamble;
                // An explicit valueHex wins; without it the stored value of the identifier is
                // sent, and an unknown identifier fails.
                var reportHex = parameters.TryGetProperty("valueHex", out var reportValue) ? reportValue.GetString() : null;
                if (reportHex is null)
                {
                    if (!_store.TryRead(reportDataIdentifier, out var stored, out _))
                    {
                        throw new EngineException("DLT645_POINT_NOT_FOUND", "未配置数据标识：" + reportDataIdentifier);
                    }

                    reportHex = Convert.ToHexString(stored);
                }

                var normalizedReportAddress = Dlt645Codec.NormalizeAddress(reportAddress);
                // The frame data is the version-specific identifier bytes followed by the raw
                // value bytes, encoded like a ReadData reply.
                var reportData = Dlt645Codec.BuildDataIdentifier(_version, reportDataIdentifier)
                    .Concat(ParseHex(reportHex, "valueHex")).ToArray();
                var reportFrame = _codec.Encode(
                    _version,
                    normalizedReportAddress,
                    Dlt645Operation.ReadData,
                    reportData,
                    preamble);
                // Written straight to the stream, not through the injected response writer, and
                // logged with source "Manual".
                await WriteFrameAsync(reportFrame, "Manual", token, new Dictionary<string, object?>
                {
                    ["operation"] = Dlt645Operation.ReadData.ToString(),
                    ["dataIdentifier"] = Dlt645Codec.NormalizeDataIdentifier(_version, reportDataIdentifier),
                    ["meterAddress"] = normalizedReportAddress,
                    ["version"] = _version.Code(),
                    ["checksumValid"] = true,
                    ["preamble"] = preamble
                });
                return new { success = true, hex = Convert.ToHexString(reportFrame) };

            case "dlt645.fault.arm":
                var fault = Dlt645FaultTypeParser.Parse(RequiredString(parameters, "type"));
                // The delay is clamped to 0..60000 ms and the fragment size to 1..4096 bytes. A
                // missing value gives 0, which turns off the delay or fragment behavior in
                // RespondAsync. Arming again replaces any fault not yet used.
                var delay = parameters.TryGetProperty("delayMs", out var delayElement)
                    ? Math.Clamp(ParseInt(delayElement, "delayMs"), 0, 60_000)
                    : 0;
                var fragment = parameters.TryGetProperty("fragmentSize", out var fragmentElement)
                    ? Math.Clamp(ParseInt(fragmentElement, "fragmentSize"), 1, 4096)
                    : 0;
                var faultAddress = parameters.TryGetProperty("meterAddress", out var faultAddressElement)
                    ? Dlt645Codec.NormalizeAddress(faultAddressElement.GetString())
                    : null;
                var profile = new Dlt645FaultProfile(fault, delay, fragment, faultAddress);
                lock (_faultGate)
                {
                    _nextFault = profile;
                }

                return new { success = true, fault = profile };

            case "dlt645.fault.clear":
                lock (_faultGate)
                {
                    _nextFault = null;
                }

                return new { success = true };

            // Decodes a caller-supplied frame for inspection only; nothing is sent and no armed
            // fault is used.
            case "dlt645.decode":
                var decodedBytes = ParseHex(RequiredString(parameters, "hex"), "hex");
                var decoded = _codec.Decode(decodedBytes, _version);
                return ToObservation(decoded);

            default:
                return await base.ExecuteAsync(command, parameters, token);
        }
    }

    /// <summary>
    /// Reads into a 4096-byte buffer and appends to pending. After each read it takes out every
    /// complete frame and handles it before reading again, so requests are answered one at a time
    /// in order. A zero-byte read means the peer closed.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        List<byte> pending = new(1024);
        var buffer = new byte[4096];
        try
        {
            while (!token.IsCancellationRequested && _stream is not null)
            {
                var read = await _stream.ReadAsync(buffer, token);
                if (read == 0)
                {
                    break;
                }

                pending.AddRange(buffer.AsSpan(0, read).ToArray());
                while (TryTakeFrame(pending, out var raw))
                {
                    await ProcessRequestAsync(raw, token);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            EmitError("DLT645_RECEIVE_FAILED", ex.Message, Endpoint);
        }
        finally
        {
            // Runs cleanup only when the loop ended on its own, through remote close or an error.
            // Interlocked swaps make sure a concurrent DisconnectAsync and this block dispose each
            // object at most once.
            if (!token.IsCancellationRequested)
            {
                var active = Interlocked.Exchange(ref _cts, null);
                var stream = Interlocked.Exchange(ref _stream, null);
                var client = Interlocked.Exchange(ref _tcpClient, null);
                stream?.Dispose();
                client?.Dispose();
                active?.Dispose();
                SetState("disconnected", "DLT645_REMOTE_CLOSED", "FMQ TCP 网关已关闭连接。");
            }
        }
    }

    /// <summary>
    /// Handles one complete raw frame. Decode errors are reported and dropped. Response frames are
    /// logged but not answered. Frames for another address get an error message and no reply,
    /// except ReadAddress. Only then is the armed fault taken, so unanswered frames do not use it
    /// up.
    /// </summary>
    internal async Task ProcessRequestAsync(byte[] raw, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        Dlt645Frame frame;
        try
        {
            frame = _codec.Decode(raw, _version);
        }
        catch (Dlt645FrameException ex)
        {
            EmitError(ex.Code, ex.Message, Endpoint);
            return;
        }

        var observation = ToObservation(frame);
        var received = Receive(raw, Endpoint, observation);
        // A set direction bit (0x80) in the control code marks a frame sent by a meter, not a
        // master request.
        if ((frame.ControlCode & 0x80) != 0)
        {
            return;
        }

        if (frame.Operation != Dlt645Operation.ReadAddress &&
            !string.Equals(frame.MeterAddress, Definition.Dlt645MeterAddress, StringComparison.OrdinalIgnoreCase))
        {
            EmitMessage(new RuntimeMessage(Clock)
            {
                Payload = raw,
                Direction = "error",
                Source = "System",
                Route = Endpoint,
                Metadata = new Dictionary<string, object?>(observation) { ["errorCode"] = "DLT645_ADDRESS_MISMATCH" }
            });
            return;
        }

        var fault = TakeFault();
        // The reply is abnormal if the request itself was abnormal, its operation is unsupported,
        // or an Abnormal fault is armed.
        var abnormal = frame.IsAbnormal || frame.Operation == Dlt645Operation.Unsupported || fault?.Type == Dlt645FaultType.Abnormal;
        if (fault?.Type == Dlt645FaultType.Drop)
        {
            EmitMessage(new RuntimeMessage(Clock)
            {
                Payload = raw,
                Direction = "error",
                Source = "FaultInjector",
                Route = Endpoint,
                Metadata = new Dictionary<string, object?>(observation)
                {
                    ["faultInjected"] = true,
                    ["faultType"] = fault.Type.ToString(),
                    ["errorCode"] = "DLT645_FAULT_DROP"
                }
            });
            return;
        }

        if (frame.Operation == Dlt645Operation.ReadAddress)
        {
            // ReadAddress is answered with the configured address whatever address the request
            // carried.
            await RespondAsync(frame, Dlt645Codec.EncodeAddress(Definition.Dlt645MeterAddress), abnormal, fault, token, received.Id);
            return;
        }

        var identifier = frame.DataIdentifier;
        if (string.IsNullOrWhiteSpace(identifier))
        {
            await RespondAsync(frame, [], abnormal: true, fault, token, received.Id);
            return;
        }

        if (frame.Operation is Dlt645Operation.ReadData or Dlt645Operation.ReadNext)
        {
            // An unknown identifier still gets a reply: an abnormal frame whose data is the
            // identifier with an empty value.
            if (!_store.TryRead(identifier, out var value, out var exists))
            {
                abnormal = true;
                value = [];
            }

            var data = Dlt645Codec.BuildDataIdentifier(_version, identifier).Concat(value).ToArray();
            await RespondAsync(frame, data, abnormal, fault, token, received.Id);
        }
        else if (frame.Operation == Dlt645Operation.WriteData)
        {
            Dlt645WriteReceipt? receipt = null;
            // Every condition must hold before the store changes: the request is not already
            // abnormal, the authorization verifies, the point exists, and the new value has the
            // same length as the old one. For example, a 2-byte value for a 4-byte point is
            // refused and answered as abnormal. The whole check, the write and the counter
            // increment run under the lock, so each receipt matches exactly one stored change.
            lock (_writeGate)
            {
                token.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(_disposed, this);
                var value = frame.ValuePayload;
                if (!abnormal &&
                    _writeAuthorization.Verify(frame) &&
                    _store.TryRead(identifier, out var before, out var exists) &&
                    exists &&
                    value.Length == before.Length &&
                    _store.TryWrite(identifier, value)) {
                    receipt = new Dlt645WriteReceipt(
                        Definition.Id,
                        _version.Code(),
                        Definition.Dlt645MeterAddress,
                        identifier,
                        Convert.ToHexString(before),
                        Convert.ToHexString(value),
                        ++_writeExecutionCount,
                        received.Id,
                        true,
                        received.Timestamp,
                        Clock.GetLocalNow());
                    _lastWriteReceipt = receipt;
                }
                abnormal = receipt is null;
            }
            // The receipt event is sent after the lock is released and before the reply to the
            // master.
            if (receipt is not null)
            {
                EmitMessage(new RuntimeMessage(Clock)
                {
                    Payload = JsonSerializer.SerializeToUtf8Bytes(receipt, DRALALINJson.Options),
                    Direction = "event",
                    Source = "Dlt645Device",
                    Route = Endpoint,
                    Metadata = { ["writeReceipt"] = receipt, ["event"] = "DLT645_WRITE_EXECUTED" }
                });
            }
            await RespondAsync(frame, [], abnormal, fault, token, received.Id);
        }
        else
        {
            // Any other operation gets an empty abnormal reply.
            await RespondAsync(frame, [], abnormal: true, fault, token, received.Id);
        }
    }

    /// <summary>
    /// Builds the reply and applies the armed fault in order: wait, change the address, corrupt the
    /// checksum, or split the send. The reply is then logged once as a whole frame.
    /// </summary>
    private async Task RespondAsync(
        Dlt645Frame request,
        byte[] plainData,
        bool abnormal,
        Dlt645FaultProfile? fault,
        CancellationToken token,
        string requestLogId)
    {
        if (fault?.Type == Dlt645FaultType.Delay && fault.DelayMs > 0)
        {
            await Task.Delay(fault.DelayMs, token);
        }

        var includePreamble = Definition.Dlt645IncludePreamble;
        var address = fault?.Type == Dlt645FaultType.WrongAddress
            ? fault.MeterAddress ?? AlternateAddress(Definition.Dlt645MeterAddress)
            : Definition.Dlt645MeterAddress;
        // An unsupported request operation is answered using the ReadData control code, because
        // the encoder needs a real operation.
        var operation = request.Operation == Dlt645Operation.Unsupported
            ? Dlt645Operation.ReadData
            : request.Operation;
        var response = _codec.Encode(_version, address, operation, plainData, includePreamble, abnormal, address);
        var checksumValid = true;
        if (fault?.Type == Dlt645FaultType.BadChecksum)
        {
            // The second-to-last byte is the checksum, just before the 0x16 end byte; flipping its
            // low bit makes it invalid.
            response[^2] ^= 0x01;
            checksumValid = false;
        }

        if (fault?.Type == Dlt645FaultType.Fragment && fault.FragmentSize > 0)
        {
            // Sends the frame in slices with 10 ms gaps but no gap after the last one. For
            // example, a 16-byte reply with FragmentSize 5 goes out as 5, 5, 5 and 1 bytes.
            for (var offset = 0; offset < response.Length; offset += fault.FragmentSize)
            {
                var count = Math.Min(fault.FragmentSize, response.Length - offset);
                await SendResponseAsync(response.AsMemory(offset, count), token);
                if (offset + count < response.Length)
                {
                    await Task.Delay(10, token);
                }
            }
        }
        else
        {
            await SendResponseAsync(response, token);
        }

        // Preamble bytes are 0xFE, so the first 0x68 is the frame start and the control code sits
        // 8 bytes after it. With a 4-byte preamble that is index 12. A frame too short to reach it
        // logs null.
        var start = Array.IndexOf(response, (byte)0x68);
        var controlCode = start < 0 || start + 8 >= response.Length
            ? (byte?)null
            : response[start + 8];
        await EmitSentFrameAsync(response, "ProtocolAutoResponse", token, new Dictionary<string, object?>
        {
            ["version"] = _version.Code(),
            ["meterAddress"] = address,
            ["operation"] = request.Operation.ToString(),
            ["dataIdentifier"] = request.DataIdentifier,
            ["controlCode"] = controlCode,
            ["checksumValid"] = checksumValid,
            ["abnormal"] = abnormal,
            ["preamble"] = includePreamble,
            ["faultInjected"] = fault is not null,
            ["requestLogId"] = requestLogId
        });
    }

    private async Task WriteFrameAsync(
        byte[] frame,
        string source,
        CancellationToken token,
        Dictionary<string, object?> metadata)
    {
        var stream = _stream ?? throw new EngineException("NOT_CONNECTED", "DL/T 645 TCP 会话尚未连接。");
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
        await EmitSentFrameAsync(frame, source, token, metadata);
    }

    /// <summary>
    /// Completes synchronously; it records outbound traffic and emits the "out" message with the
    /// given metadata.
    /// </summary>
    private Task EmitSentFrameAsync(
        byte[] frame,
        string source,
        CancellationToken token,
        Dictionary<string, object?> metadata)
    {
        token.ThrowIfCancellationRequested();
        RecordTraffic(true, frame.Length);
        EmitMessage(new RuntimeMessage(Clock)
        {
            Payload = frame,
            Direction = "out",
            Source = source,
            Route = Endpoint,
            Metadata = metadata
        });
        return Task.CompletedTask;
    }

    private Dlt645FaultProfile? TakeFault()
    {
        lock (_faultGate)
        {
            var result = _nextFault;
            _nextFault = null;
            return result;
        }
    }

    /// <summary>
    /// Removes at most one complete frame from the front of pending. A frame is 12 bytes plus the
    /// length byte at offset 9: start 0x68, 6 address bytes, a second 0x68, control, length, data,
    /// checksum and end. A length of 4 gives 16 bytes. Any 0xFE bytes just before the start are
    /// kept as the preamble, and bytes before that are thrown away.
    /// </summary>
    private bool TryTakeFrame(List<byte> pending, out byte[] frame)
    {
        frame = [];
        var start = pending.IndexOf(0x68);
        if (start < 0)
        {
            // With no start byte in sight, only the last 11 bytes are kept, so the buffer cannot
            // grow without bound on noise.
            if (pending.Count > 11)
            {
                pending.RemoveRange(0, pending.Count - 11);
            }

            return false;
        }

        if (pending.Count - start < 12)
        {
            return false;
        }

        var total = 12 + pending[start + 9];
        if (total > Definition.Dlt645MaxFrameBytes)
        {
            // Dropping only this 0x68 lets the next read search again for a later start byte.
            // Returning false ends the current extraction loop.
            pending.RemoveAt(start);
            EmitError("DLT645_FRAME_TOO_LARGE", "DL/T 645 帧超过 " + Definition.Dlt645MaxFrameBytes.ToString() + " 字节。", Endpoint);
            return false;
        }

        if (pending.Count - start < total)
        {
            return false;
        }

        var frameStart = start;
        while (frameStart > 0 && pending[frameStart - 1] == 0xFE)
        {
            frameStart--;
        }

        var frameCount = total + start - frameStart;
        frame = pending.GetRange(frameStart, frameCount).ToArray();
        pending.RemoveRange(0, frameStart + frameCount);
        return true;
    }

    /// <summary>
    /// The raw frame goes through Dlt645WriteEvidence first. When that yields a proof, a copy of
    /// its fields becomes the observation; otherwise every decoded field is listed in full.
    /// </summary>
    private Dictionary<string, object?> ToObservation(Dlt645Frame frame)
    {
        if (Dlt645WriteEvidence.TryGet(
            Dlt645WriteEvidence.Protect(new RuntimeMessage(Clock){Payload = frame.Raw, Direction = "in"}, _version),
            out var proof))
            return new(proof.Fields);
        return new()
        {
            ["protocol"] = frame.Version.Code(), ["version"] = frame.Version.Code(),
            ["meterAddress"] = frame.MeterAddress, ["controlCode"] = frame.ControlCode, ["operation"] = frame.Operation.ToString(),
            ["dataIdentifier"] = frame.DataIdentifier, ["valueHex"] = Convert.ToHexString(frame.ValuePayload), ["checksumValid"] = frame.ChecksumValid,
            ["abnormal"] = frame.IsAbnormal, ["preamble"] = frame.HasPreamble
        };
    }

    protected override RuntimeMessage ProtectMessageForEvidence(RuntimeMessage message) =>
        Dlt645WriteEvidence.Protect(message, _version);
    /// <summary>
    /// Reports only whether authorization is set, never the values. The write unit is the
    /// identifier length plus the 4-byte password and the 4-byte operator code.
    /// </summary>
    private object WriteAuthorizationProof() => new
    {
        schemaVersion = 1, sessionId = Definition.Id, protocol = _version.Code(), meterAddress = Definition.Dlt645MeterAddress,
        configured = _writeAuthorization.Configured, passwordConfigured = _writeAuthorization.Configured, operatorCodeConfigured = _writeAuthorization.Configured,
        passwordExpectedBytes = 4, operatorExpectedBytes = 4, writeUnitBytes = _version.DataIdentifierBytes() + 8,
        proofMode = "DATA_IDENTIFIER_PASSWORD_OPERATOR_DATA", scope = "SESSION_MEMORY", writeExecutionCount = _writeExecutionCount
    };

    private async ValueTask SendResponseAsync(ReadOnlyMemory<byte> response, CancellationToken token)
    {
        if (_responseWriter is not null)
        {
            await _responseWriter(response, token);
            return;
        }

        // Without an injected writer the session must be connected. A null stream fails here, and
        // RespondAsync does not catch that.
        await _stream!.WriteAsync(response, token);
        await _stream.FlushAsync(token);
    }

    private void EmitError(string code, string message, string route)
    {
        EmitMessage(new RuntimeMessage(Clock)
        {
            Payload = Encoding.UTF8.GetBytes(message),
            Direction = "error",
            Source = "System",
            Route = route,
            Metadata = new Dictionary<string, object?>
            {
                ["errorCode"] = code,
                ["protocol"] = _version.Code()
            }
        });
    }

    /// <summary>
    /// Used as the route of every message this runtime emits.
    /// </summary>
    private string Endpoint => Definition.Host + ":" + Definition.Port.ToString();

    /// <summary>
    /// Returns a well-formed address that always differs from the configured one, for the
    /// WrongAddress fault when no address was given.
    /// </summary>
    private static string AlternateAddress(string address) =>
        address == "000000000000" ? "000000000001" : "000000000000";

    /// <summary>
    /// A missing property, a non-string value or a blank string all raise PARAMETER_REQUIRED.
    /// </summary>
    private static string RequiredString(JsonElement parameters, string name)
    {
        if (!parameters.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new EngineException("PARAMETER_REQUIRED", name + " 不能为空。");
        }

        return value.GetString()!;
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int32 or a string parsed with the invariant culture, such
    /// as "250". Anything else, including 2.5, raises PARAMETER_INVALID.
    /// </summary>
    private static int ParseInt(JsonElement value, string name)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
        {
            return number;
        }

        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
        {
            return number;
        }

        throw new EngineException("PARAMETER_INVALID", name + " 必须是整数。");
    }

    /// <summary>
    /// A null value is decoded as empty. Decoder errors are raised again as DLT645_HEX_INVALID with
    /// the parameter name.
    /// </summary>
    private static byte[] ParseHex(string value, string name)
    {
        try
        {
            return DecodePayload(value ?? string.Empty, "Hex");
        }
        catch (EngineException ex)
        {
            throw new EngineException("DLT645_HEX_INVALID", name + " 不是有效十六进制：" + ex.Message);
        }
    }

    /// <summary>
    /// The disposed flag and the authorization are cleared under _writeGate, so a WriteData already
    /// holding the lock finishes first and later ones see the flag. The finally block clears the
    /// authorization and any armed fault again, even if base disposal throws.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        lock (_writeGate)
        {
            _disposed = true;
            _writeAuthorization.Dispose();
        }

        try
        {
            await base.DisposeAsync();
        }
        finally
        {
            lock (_writeGate) _writeAuthorization.Dispose();
            lock (_faultGate) _nextFault = null;
        }
    }
}
