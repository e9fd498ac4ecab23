/*
 * Runs an IEC 60870-5-104 controlled station over TCP: ConnectAsync starts an accept loop, and
 * each accepted master gets a ConnectionState whose lifetime task runs a receive loop and a 100 ms
 * protocol-timer loop side by side. Received bytes are cut into APDUs by TryTakeFrame, decoded,
 * and dispatched by format to U-function handling, acknowledgement bookkeeping, or ASDU handling
 * against the point store and the select-before-operate leases. At most one connection is the
 * active one: STARTDT promotes it and stops the previous one, and spontaneous data goes to it or
 * waits in two bounded queues that the next promotion flushes. All socket writes pass through
 * SendGate-guarded helpers, where I-frames are numbered, tracked for k and t1, and may carry one
 * armed test fault.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Iec104;

/// <summary>
/// IEC 60870-5-104 服务端会话。该运行时实际监听 TCP 端口，维护连接状态与协议定时器。
/// </summary>
public sealed class Iec104OutstationRuntime : SessionRuntimeBase
{
    /// <summary>
    /// Built from the configured COT, common-address and IOA lengths, so encode and decode use the
    /// same field widths as MaxMonitoringObjects.
    /// </summary>
    private readonly Iec104Codec _codec;
    private readonly Iec104PointStore _store;
    private readonly Iec104SelectionLeaseStore _selections;
    /// <summary>
    /// Every accepted TCP connection, started or stopped, keyed by a fresh GUID id; entries are
    /// removed only in RunConnectionAsync's cleanup or by DisconnectAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _activeConnectionId, so promotion, STOPDT and cleanup never leave two connections
    /// marked active.
    /// </summary>
    private readonly object _activeGate = new();
    /// <summary>
    /// Guards both event queues, which must be read and changed together for the shared capacity
    /// check.
    /// </summary>
    private readonly object _eventGate = new();
    /// <summary>
    /// Guards _nextFault, so arming, clearing and TakeFault see one consistent value.
    /// </summary>
    private readonly object _faultGate = new();
    /// <summary>
    /// Events held while no connection is in STARTED state; FlushQueuedEventsAsync empties this
    /// queue before the low-priority one.
    /// </summary>
    private readonly Queue<Iec104Asdu> _highPriorityEventQueue = new();
    private readonly Queue<Iec104Asdu> _lowPriorityEventQueue = new();
    /// <summary>
    /// Cap on bytes held in a connection's receive buffer without a complete frame; past it
    /// TryTakeFrame discards the buffer.
    /// </summary>
    private const int MaxBufferedBytes = 64 * 1024;

    /// <summary>
    /// Links the listener's accept loop and every connection to the caller's token; DisconnectAsync
    /// cancels it to stop them all.
    /// </summary>
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private Task? _acceptTask;
    /// <summary>
    /// Id of the connection that last completed STARTDT; null when none is started or the last
    /// active one has gone.
    /// </summary>
    private string? _activeConnectionId;
    /// <summary>
    /// Difference between the master's clock-sync time and the local clock, read only by Observe
    /// for message metadata.
    /// </summary>
    private TimeSpan _clockOffset;
    /// <summary>
    /// Count of events discarded because the queues were full; changed with Interlocked so readers
    /// need no lock.
    /// </summary>
    private long _queueDrops;
    /// <summary>
    /// At most one armed fault for the whole runtime, consumed by the next accepted I-frame on any
    /// connection.
    /// </summary>
    private Iec104FaultProfile? _nextFault;

    public Iec104OutstationRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }

    internal Iec104OutstationRuntime(SessionDefinition definition, System.TimeProvider timeProvider) : base(definition, timeProvider)
    {
        // Validation runs before the codec and stores are built, so their option values come from
        // an already normalised definition.
        SessionDefinitionValidation.NormalizeLegacy(definition);
        SessionDefinitionValidation.ValidateExternal(definition);
        _codec = new Iec104Codec(new Iec104ProtocolOptions
        {
            CauseOfTransmissionLength = definition.Iec104CotLength,
            CommonAddressLength = definition.Iec104CommonAddressLength,
            InformationObjectAddressLength = definition.Iec104IoaLength
        });
        _store = new Iec104PointStore(definition.Iec104Points);
        // Select leases expire after the configured SBO timeout, measured by the lease store.
        _selections = new Iec104SelectionLeaseStore(TimeSpan.FromMilliseconds(definition.Iec104SboTimeoutMs));
    }

    /// <summary>
    /// The last argument is null when no connection is active, and otherwise tells whether the
    /// active one is still in STARTED state.
    /// </summary>
    public override SessionSnapshot Snapshot => BuildSnapshot(
        Endpoint,
        _connections.Count,
        _store.Count > 0,
        ActiveConnection?.DataTransferStarted);

    private string Endpoint => $"{Definition.Host}:{Definition.Port}";

    private ConnectionState? ActiveConnection
    {
        get
        {
            lock (_activeGate)
            {
                // An id whose connection has already left the dictionary yields null, so callers
                // never get a disposed connection from a stale id.
                return _activeConnectionId is not null && _connections.TryGetValue(_activeConnectionId, out var connection)
                    ? connection
                    : null;
            }
        }
    }

    /// <summary>
    /// Only starts listening; masters are handled later by the accept loop, so the "connected"
    /// state means the port is open, not that a master is attached.
    /// </summary>
    public override Task ConnectAsync(CancellationToken token = default)
    {
        // A second call while listening does nothing, so repeated connects don't open a second
        // listener.
        if (_listener is not null) return Task.CompletedTask;
        try
        {
            SetState("connecting", null, null);
            var listener = new TcpListener(ResolveBindAddress(Definition.Host), Definition.Port);
            // The backlog is the client limit, never below 1; the limit itself is enforced per
            // accept in AcceptLoopAsync.
            listener.Start(Math.Max(Definition.Iec104MaxClients, 1));
            _listener = listener;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Not awaited: the loop runs until the linked token is cancelled or accepting fails,
            // and DisconnectAsync awaits it.
            _acceptTask = AcceptLoopAsync(_cts.Token);
            SetState("connected", null, null);
            return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            // Undoes a partly started listener so a later ConnectAsync can try again; a DNS lookup
            // with no IPv4 result in ResolveBindAddress also lands here.
            _listener?.Stop();
            _listener = null;
            _cts?.Dispose();
            _cts = null;
            SetState("faulted", "IEC104_LISTEN_FAILED", exception.Message);
            throw new EngineException("IEC104_LISTEN_FAILED", exception.Message, true, exception);
        }
    }

    /// <summary>
    /// Order matters: cancel first so every loop sees cancellation, stop the listener to end
    /// AcceptTcpClientAsync, then dispose each client so reads blocked on the socket return.
    /// </summary>
    public override async Task DisconnectAsync(CancellationToken token = default)
    {
        // Swapping the source out to null means a second concurrent call finds nothing to cancel
        // or dispose twice.
        var cts = Interlocked.Exchange(ref _cts, null);
        cts?.Cancel();
        Interlocked.Exchange(ref _listener, null)?.Stop();
        foreach (var connection in _connections.Values)
        {
            connection.Cancel();
            connection.Client.Dispose();
        }
        // Awaited before clearing so no connection is added after the dictionary is emptied; the
        // expected cancellation and disposal exceptions are swallowed.
        if (_acceptTask is not null)
        {
            try { await _acceptTask; }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }
        // Lifetime tasks are collected after the accept loop has ended, so the set can no longer
        // grow; they get five seconds in total before shutdown goes on.
        var connectionTasks = _connections.Values
            .Select(connection => connection.LifetimeTask)
            .Where(task => task is not null)
            .Cast<Task>()
            .ToArray();
        if (connectionTasks.Length > 0)
        {
            try { await Task.WhenAll(connectionTasks).WaitAsync(TimeSpan.FromSeconds(5), token); }
            catch (OperationCanceledException) { }
            catch (TimeoutException) { }
        }
        // Cleanup in each lifetime task may already have removed entries; clearing here also drops
        // any that did not finish within the wait.
        _connections.Clear();
        lock (_activeGate) _activeConnectionId = null;
        lock (_eventGate)
        {
            _highPriorityEventQueue.Clear();
            _lowPriorityEventQueue.Clear();
        }
        _acceptTask = null;
        // Disposed only now, after every linked connection token has been cancelled and awaited.
        cts?.Dispose();
        SetState("disconnected", null, null);
    }

    /// <summary>
    /// Manual sends need a connection in STARTED state and go out as raw bytes through the
    /// control-frame path, so send and receive counters and PendingSent are not changed even for
    /// I-format bytes.
    /// </summary>
    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        var connection = ActiveConnection;
        if (connection is null || !connection.DataTransferStarted)
        {
            throw new EngineException("NOT_CONNECTED", "IEC104 没有活动数据传输连接。");
        }
        await WriteControlFrameAsync(connection, payload, "Manual", token);
    }

    /// <summary>
    /// Runtime commands for points, test emission, connection listing, fault injection and offline
    /// decoding; unknown names go to the base class.
    /// </summary>
    public override async Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        switch (command)
        {
            case "iec104.points.get":
                return new
                {
                    commonAddress = Definition.Iec104CommonAddress,
                    points = _store.Snapshot()
                };

            // Merges a partial update: each of type, value, quality and writable that the request
            // omits keeps the stored point's value, so {"informationObjectAddress":100,"value":1}
            // changes only the value.
            case "iec104.points.set":
            {
                var address = RequiredInt(parameters, "informationObjectAddress");
                var existing = _store.Get(address);
                var type = parameters.TryGetProperty("type", out var typeElement)
                    ? typeElement.GetString() ?? existing.Type
                    : existing.Type;
                // Clone detaches the value from the request's JsonDocument; the kept value is
                // turned back into a JsonElement so both branches store the same kind.
                var value = parameters.TryGetProperty("value", out var valueElement)
                    ? valueElement.Clone()
                    : JsonSerializer.SerializeToElement<object?>(existing.Value);
                var quality = parameters.TryGetProperty("quality", out var qualityElement)
                    ? qualityElement.GetString() ?? existing.Quality
                    : existing.Quality;
                var writable = parameters.TryGetProperty("writable", out var writableElement)
                    ? writableElement.GetBoolean()
                    : existing.Writable;
                _store.Set(new Iec104PointDefinition
                {
                    InformationObjectAddress = address,
                    Type = type,
                    Value = value,
                    Quality = quality,
                    Writable = writable
                });
                NotifySnapshot();
                // Reads the point back from the store so the reply shows what the store actually
                // kept.
                return new { changed = true, point = _store.Get(address) };
            }

            case "iec104.points.reset":
                _store.Reset();
                return new { reset = true, points = _store.Snapshot() };

            // Sends current point values as monitoring data through the normal event path, so with
            // no STARTED connection they are queued instead of sent.
            case "iec104.emitTelemetry":
            {
                // A missing or non-array informationObjectAddresses means all points; an empty
                // array selects none and reports count 0.
                var selected = parameters.TryGetProperty("informationObjectAddresses", out var addressesElement)
                    && addressesElement.ValueKind == JsonValueKind.Array
                    ? addressesElement.EnumerateArray()
                        .Select(item => item.GetInt32())
                        .ToHashSet()
                    : null;
                // Cause names match case-insensitively; a missing or unknown name falls back to
                // Spontaneous.
                var cause = parameters.TryGetProperty("cause", out var causeElement)
                    && Enum.TryParse<Iec104Cause>(causeElement.GetString(), ignoreCase: true, out var parsedCause)
                        ? parsedCause
                        : Iec104Cause.Spontaneous;
                var points = _store.Snapshot()
                    .Where(point => selected is null || selected.Contains(point.InformationObjectAddress))
                    .ToList();
                await EmitPointGroupsAsync(points, cause, token);
                return new { emitted = true, count = points.Count };
            }

            case "iec104.connections.get":
                return ConnectionsSnapshot();

            // Arms one fault for the next accepted I-frame; arming again replaces an unused fault,
            // and each numeric field is range-checked by OptionalInt or OptionalNullableInt.
            case "iec104.fault.arm":
            {
                var profile = new Iec104FaultProfile(
                    Iec104FaultTypeParser.Parse(RequiredString(parameters, "type")),
                    OptionalInt(parameters, "delayMs", 0, 0, 60000),
                    OptionalInt(parameters, "fragmentSize", 0, 0, 253),
                    OptionalInt(parameters, "fragmentIntervalMs", 10, 0, 1000),
                    OptionalNullableInt(parameters, "commonAddress", 1, ushort.MaxValue - 1),
                    OptionalNullableInt(parameters, "informationObjectAddress", 0, 0xFFFFFF));
                // A fragment size of 0 would give WriteLockedAsync no chunk length, so it becomes
                // 1, which sends the frame one byte at a time.
                if (profile.Type == Iec104FaultType.Fragment && profile.FragmentSize == 0)
                {
                    profile = profile with { FragmentSize = 1 };
                }
                lock (_faultGate) _nextFault = profile;
                return new { armed = true, fault = profile };
            }

            case "iec104.fault.clear":
                lock (_faultGate) _nextFault = null;
                return new { cleared = true };

            // Decodes caller-supplied hex with the session's field widths and returns the same
            // metadata received frames get, without touching any connection.
            case "iec104.decode":
            {
                var raw = ParseHex(RequiredString(parameters, "hex"));
                return Observe(_codec.Decode(raw));
            }

            default:
                return await base.ExecuteAsync(command, parameters, token);
        }
    }

    /// <summary>
    /// Ends on cancellation, on listener disposal during shutdown, or on the first unexpected
    /// accept error, which is reported and faults the session if no shutdown was asked for.
    /// </summary>
    private async Task AcceptLoopAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && _listener is not null)
            {
                var client = await _listener.AcceptTcpClientAsync(token);
                // Extra masters are accepted and closed at once so they learn the limit; with a
                // limit of 0 or less every master is refused this way.
                if (_connections.Count >= Definition.Iec104MaxClients)
                {
                    client.Dispose();
                    EmitError("IEC104_MAX_CLIENTS", "IEC104 主站连接数达到上限。", Endpoint);
                    continue;
                }
                // Turns off Nagle batching so each small APDU is sent without delay.
                client.NoDelay = true;
                var id = Guid.NewGuid().ToString("N");
                // A per-connection source lets one master be cancelled alone, while cancelling the
                // runtime still reaches it.
                var link = CancellationTokenSource.CreateLinkedTokenSource(token);
                var connection = new ConnectionState(id, client, link);
                // A clash of GUID ids is unlikely; if TryAdd fails the new connection is disposed
                // and never started.
                if (!_connections.TryAdd(id, connection))
                {
                    connection.Dispose();
                    continue;
                }
                // The task is stored, not awaited, so the loop can accept the next master at once;
                // DisconnectAsync waits on it.
                connection.LifetimeTask = RunConnectionAsync(connection);
                NotifySnapshot();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Reported even when the error came with cancellation, but the faulted state is set
            // only when no shutdown was asked for.
            EmitError("IEC104_ACCEPT_FAILED", exception.Message, Endpoint);
            if (!token.IsCancellationRequested)
            {
                SetState("faulted", "IEC104_ACCEPT_FAILED", exception.Message);
            }
        }
    }

    /// <summary>
    /// Owns one connection from accept to removal; whichever of the receive and timer loops ends
    /// first ends the connection, and the finally block tears the rest down.
    /// </summary>
    private async Task RunConnectionAsync(ConnectionState connection)
    {
        var cancellationToken = connection.Cancellation.Token;
        var receive = ReceiveLoopAsync(connection, cancellationToken);
        var timers = TimerLoopAsync(connection, cancellationToken);
        try
        {
            var completed = await Task.WhenAny(receive, timers);
            // Awaiting the finished task again rethrows its exception, so it reaches the catch
            // blocks below instead of being lost.
            await completed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (EngineException exception)
        {
            EmitError(exception.Code, exception.Message, connection.Route);
        }
        catch (IOException)
        {
            // 连接已由对端或运行时取消关闭。
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            EmitError("IEC104_CONNECTION_FAILED", exception.Message, connection.Route);
        }
        finally
        {
            // Cancelling stops the other loop, and disposing the client unblocks a ReadAsync still
            // waiting on the socket.
            connection.Cancel();
            try { connection.Client.Dispose(); } catch (ObjectDisposedException) { }
            // Both loops get five seconds to end; errors found here are reported but still let
            // cleanup finish.
            try { await Task.WhenAll(receive, timers).WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (OperationCanceledException) { }
            catch (Exception exception) { EmitError("IEC104_CONNECTION_FAILED", exception.Message, connection.Route); }
            finally
            {
                // Removal, lease clearing and the active-id reset happen even if waiting failed,
                // so a closed master never stays active or keeps a select lease.
                _connections.TryRemove(connection.Id, out _);
                _selections.ClearConnection(connection.Id);
                lock (_activeGate)
                {
                    if (string.Equals(_activeConnectionId, connection.Id, StringComparison.Ordinal))
                    {
                        _activeConnectionId = null;
                    }
                }
                connection.Dispose();
                NotifySnapshot();
            }
        }
    }

    /// <summary>
    /// Bytes go into a growing pending list, and every complete APDU in it is handled in arrival
    /// order before the next read.
    /// </summary>
    private async Task ReceiveLoopAsync(ConnectionState connection, CancellationToken token)
    {
        var stream = connection.Stream;
        var buffer = new byte[4096];
        var pending = new List<byte>(4096);
        while (!token.IsCancellationRequested)
        {
            var count = await stream.ReadAsync(buffer, token);
            // A zero-byte read means the master closed its side; leaving the loop ends the
            // connection through RunConnectionAsync.
            if (count == 0) break;
            // Any received byte counts as activity for t3, even before a whole frame has arrived.
            connection.LastActivity = RuntimeClock.UtcNow;
            pending.AddRange(buffer.AsSpan(0, count).ToArray());
            // TryTakeFrame returns true for both a frame and a framing error, so the inner loop
            // keeps going until no more can be taken.
            while (TryTakeFrame(pending, out var raw, out var error))
            {
                if (error is not null)
                {
                    EmitError(error.Code, error.Message, connection.Route);
                    // A bad length byte is reported and only its start byte dropped, so the scan
                    // looks for the next 0x68 instead of closing the connection.
                    continue;
                }
                // Frames are handled one at a time, so a long await here, such as an injected
                // delay, holds up reading for this connection.
                await ProcessFrameAsync(connection, raw, token);
            }
        }
    }

    /// <summary>
    /// Checks t0, t1, t2 and t3 every 100 ms, so each timeout fires up to one tick after it is due;
    /// each fatal timeout reports an error, cancels the connection and stops the loop.
    /// </summary>
    private async Task TimerLoopAsync(ConnectionState connection, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        while (await timer.WaitForNextTickAsync(token))
        {
            var now = RuntimeClock.UtcNow;
            // t0 applies only until the first STARTDT; after a later STOPDT the connection may
            // stay open in STOPPED state without limit.
            if (!connection.DataTransferStarted && !connection.DataTransferEverStarted && now - connection.AcceptedAt >= TimeSpan.FromMilliseconds(Definition.Iec104T0Ms))
            {
                EmitError("IEC104_T0_TIMEOUT", "主站未在 t0 内启动数据传输。", connection.Route);
                connection.Cancel();
                return;
            }
            SentIFrame? pending;
            lock (connection.Gate)
            {
                // Only the oldest unacknowledged I-frame is checked, since it is the first to pass
                // t1.
                pending = connection.PendingSent.Count > 0 ? connection.PendingSent.Peek() : null;
            }
            // Example: with t1 of 15000 ms, an I-frame sent at 10:00:00.0 and still unacknowledged
            // at 10:00:15.0 closes the connection.
            if (pending is not null && now - pending.SentAt >= TimeSpan.FromMilliseconds(Definition.Iec104T1Ms))
            {
                EmitError("IEC104_T1_TIMEOUT", "I 格式 APDU 未在 t1 内确认。", connection.Route);
                connection.Cancel();
                return;
            }
            // t2: received I-frames not yet acknowledged get an S-frame once t2 has passed since
            // the last one, which also resets the count and time.
            if (connection.UnconfirmedReceived > 0 && now - connection.LastAckSentAt >= TimeSpan.FromMilliseconds(Definition.Iec104T2Ms))
            {
                await SendSFrameAsync(connection, token);
            }
            // t3 runs only in STARTED state, so a connection in STOPPED state is never tested.
            if (connection.DataTransferStarted &&
                now - connection.LastActivity >= TimeSpan.FromMilliseconds(Definition.Iec104T3Ms))
            {
                // T1 超时检测优先，必须在发新 TESTFR 之前
                if (connection.TestFrameSentAt is not null && now - connection.TestFrameSentAt.Value >= TimeSpan.FromMilliseconds(Definition.Iec104T1Ms))
                {
                    EmitError("IEC104_TEST_TIMEOUT", "TESTFR 未在 t1 内确认。", connection.Route);
                    connection.Cancel();
                    return;
                }
                // Only one TESTFR is outstanding at a time; TESTFR con clears TestFrameSentAt.
                // This write refreshes LastActivity, so this branch, and with it the t1 check
                // above, is next entered only after another t3 of silence.
                if (connection.TestFrameSentAt is null)
                {
                    await WriteControlFrameAsync(connection, _codec.EncodeUFrame(Iec104UFunction.TestFrameActivation), "ProtocolTimer", token);
                    connection.TestFrameSentAt = now;
                }
            }
        }
    }

    /// <summary>
    /// Decodes one APDU, logs it as received, then handles it by format; a frame the codec rejects
    /// is reported and skipped, and the connection stays open.
    /// </summary>
    private async Task ProcessFrameAsync(ConnectionState connection, byte[] raw, CancellationToken token)
    {
        Iec104Frame frame;
        try { frame = _codec.Decode(raw); }
        catch (Iec104FrameException exception)
        {
            EmitError(exception.Code, exception.Message, connection.Route);
            return;
        }
        // Logging comes before handling, so the received frame appears ahead of any reply it
        // causes.
        Receive(raw, connection.Route, Observe(frame));

        switch (frame.FrameType)
        {
            case Iec104FrameType.U:
                await HandleUFrameAsync(connection, frame.UFunction!.Value, token);
                break;
            case Iec104FrameType.S:
                // S-frames only carry an acknowledgement number, so trimming PendingSent is all
                // they need.
                AcknowledgeSent(connection, frame.ReceiveSequence);
                break;
            case Iec104FrameType.I:
                // The acknowledgement in an I-frame is honoured before the state check, so even a
                // frame that closes the connection first frees the send window.
                AcknowledgeSent(connection, frame.ReceiveSequence);
                if (!connection.DataTransferStarted)
                {
                    EmitError("IEC104_DATA_TRANSFER_STOPPED", "STOPPED 状态收到 I 格式 APDU。", connection.Route);
                    connection.Cancel();
                    break;
                }
                // Only the expected number moves on; a copy of the previous frame is acknowledged
                // again but not handled a second time.
                var sequence = AcceptReceiveSequence(connection, frame.SendSequence);
                if (sequence == ReceiveSequenceResult.OutOfOrder)
                {
                    connection.Cancel();
                    break;
                }
                if (sequence == ReceiveSequenceResult.Duplicate)
                {
                    await SendSFrameAsync(connection, token);
                    break;
                }
                // Counted after acceptance, so with w = 8 the eighth unacknowledged I-frame sends
                // an S-frame before its own reply is built.
                if (connection.UnconfirmedReceived >= Definition.Iec104W)
                {
                    await SendSFrameAsync(connection, token);
                }
                // The fault is taken only here, after sequence checks, so an armed fault is used
                // up by the first valid I-frame that reaches this point on any connection.
                var fault = TakeFault();
                // Drop: the frame is logged as dropped and gets no reply, but its sequence number
                // has already been accepted and will be acknowledged.
                if (fault?.Type == Iec104FaultType.Drop)
                {
                    EmitFault(connection, raw, fault, "IEC104_FAULT_DROP");
                    break;
                }
                // NegativeConfirmation answers with a negative ACTCON echoing the request and
                // skips normal handling; the fault is passed along so the reply's metadata is
                // marked.
                if (fault?.Type == Iec104FaultType.NegativeConfirmation)
                {
                    await SendAsduAsync(
                        connection,
                        new Iec104Asdu
                        {
                            TypeId = frame.Asdu!.TypeId,
                            Cause = Iec104Cause.ActivationConfirmation,
                            Negative = true,
                            Test = frame.Asdu.Test,
                            OriginatorAddress = Definition.Iec104OriginatorAddress,
                            CommonAddress = frame.Asdu.CommonAddress,
                            InformationObjects = frame.Asdu.InformationObjects
                        },
                        "FaultInjector",
                        token,
                        fault);
                    break;
                }
                // Delay pauses before handling, then attaches the fault to the next outgoing ASDU
                // so that reply is marked; with DelayMs 0 the fault is used up with no effect.
                if (fault?.Type == Iec104FaultType.Delay && fault.DelayMs > 0)
                {
                    await Task.Delay(fault.DelayMs, token);
                    connection.SetNextResponseFault(fault);
                }
                if (fault?.Type == Iec104FaultType.Disconnect)
                {
                    EmitFault(connection, raw, fault, "IEC104_FAULT_DISCONNECT");
                    connection.Cancel();
                    break;
                }
                // These faults act on the wire, so they are attached to this connection's next
                // outgoing ASDU, normally the first reply to this request.
                if (fault?.Type is Iec104FaultType.Fragment or Iec104FaultType.WrongSequence or Iec104FaultType.DuplicateIFrame or Iec104FaultType.WrongCommonAddress or Iec104FaultType.WrongIoa or Iec104FaultType.MalformedLength)
                {
                    connection.SetNextResponseFault(fault);
                }
                await HandleAsduAsync(connection, frame.Asdu!, token);
                break;
        }
    }

    /// <summary>
    /// STARTDT con is not handled here, so it is ignored like any other U-function without a case.
    /// </summary>
    private async Task HandleUFrameAsync(ConnectionState connection, Iec104UFunction function, CancellationToken token)
    {
        switch (function)
        {
            case Iec104UFunction.StartDataTransferActivation:
                await PromoteAsync(connection, token);
                break;
            case Iec104UFunction.StopDataTransferActivation:
                // STOPDT clears this connection's active slot only if it holds it, so a STOPDT
                // from a standby master leaves the active one alone.
                connection.DataTransferStarted = false;
                lock (_activeGate)
                {
                    if (_activeConnectionId == connection.Id) _activeConnectionId = null;
                }
                await WriteControlFrameAsync(connection, _codec.EncodeUFrame(Iec104UFunction.StopDataTransferConfirmation), "ProtocolAutoResponse", token);
                break;
            case Iec104UFunction.TestFrameActivation:
                await WriteControlFrameAsync(connection, _codec.EncodeUFrame(Iec104UFunction.TestFrameConfirmation), "ProtocolAutoResponse", token);
                break;
            // Clearing the time lets TimerLoopAsync send a new TESTFR after the next t3 of
            // silence.
            case Iec104UFunction.TestFrameConfirmation:
                connection.TestFrameSentAt = null;
                break;
            // Expected during handover: it wakes PromoteAsync, waiting on the previous connection
            // in WaitForStopConfirmationAsync.
            case Iec104UFunction.StopDataTransferConfirmation:
                connection.DataTransferStarted = false;
                connection.CompleteStopConfirmation();
                break;
        }
    }

    /// <summary>
    /// Makes this connection the only active one: the previous active master is sent STOPDT act and
    /// given up to t1 to confirm, then this one is marked STARTED, confirmed, and sent any queued
    /// events.
    /// </summary>
    private async Task PromoteAsync(ConnectionState connection, CancellationToken token)
    {
        ConnectionState? previous = null;
        lock (_activeGate)
        {
            // A repeated STARTDT from the connection that is already active skips the handover and
            // is simply confirmed again.
            if (_activeConnectionId is not null && _activeConnectionId != connection.Id)
            {
                _connections.TryGetValue(_activeConnectionId, out previous);
            }
        }
        if (previous is not null)
        {
            try
            {
                // The wait is set up before STOPDT act is written, so a confirmation arriving
                // right away completes this wait and not an older, already finished one.
                previous.PrepareStopConfirmation();
                await WriteControlFrameAsync(previous, _codec.EncodeUFrame(Iec104UFunction.StopDataTransferActivation), "RedundancyHandover", token);
                // The result is ignored: after t1 without confirmation the handover goes ahead
                // anyway. Any exception other than the one caught below ends this connection
                // through its receive loop.
                await previous.WaitForStopConfirmationAsync(Definition.Iec104T1Ms, token);
            }
            catch (Exception) when (previous.Cancellation.IsCancellationRequested)
            {
                // 旧主站已断开；状态迁移不需要等待确认。
            }
        }
        // The active id is read again because another STARTDT may have changed it while this
        // method awaited above.
        lock (_activeGate)
        {
            // The old connection is set to STOPPED whether or not it confirmed, so only one
            // connection counts as active.
            if (_activeConnectionId is not null && _activeConnectionId != connection.Id
                && _connections.TryGetValue(_activeConnectionId, out var old))
            {
                old.DataTransferStarted = false;
            }
            _activeConnectionId = connection.Id;
            connection.DataTransferStarted = true;
            connection.DataTransferEverStarted = true;
        }
        // The confirmation is written before the flush so the master sees STARTDT con ahead of any
        // queued I-frames.
        await WriteControlFrameAsync(connection, _codec.EncodeUFrame(Iec104UFunction.StartDataTransferConfirmation), "ProtocolAutoResponse", token);
        // Queued events go only to the connection just promoted, high priority first; a full send
        // window makes SendAsduAsync throw, which ends this connection.
        await FlushQueuedEventsAsync(connection, token);
        NotifySnapshot();
    }

    /// <summary>
    /// Checks are ordered: a wrong common address is rejected before the cause, and the cause
    /// before the type, each with its own negative cause.
    /// </summary>
    private async Task HandleAsduAsync(ConnectionState connection, Iec104Asdu request, CancellationToken token)
    {
        if (request.CommonAddress != Definition.Iec104CommonAddress)
        {
            await SendResponseAsync(connection, request, Iec104Cause.UnknownCommonAddress, negative: true, token);
            return;
        }
        // Only activation requests are handled, so deactivation or any other cause gets a negative
        // UnknownCause reply.
        if (request.Cause != Iec104Cause.Activation)
        {
            await SendResponseAsync(connection, request, Iec104Cause.UnknownCause, negative: true, token);
            return;
        }
        // Type ids without a case, including other command types, get a negative UnknownType
        // reply.
        switch (request.TypeId)
        {
            case Iec104TypeId.C_IC_NA_1:
                await HandleInterrogationAsync(connection, request, token);
                break;
            case Iec104TypeId.C_CS_NA_1:
                await HandleClockSyncAsync(connection, request, token);
                break;
            case Iec104TypeId.C_SC_NA_1:
            case Iec104TypeId.C_DC_NA_1:
            case Iec104TypeId.C_SE_NB_1:
            case Iec104TypeId.C_SE_NC_1:
                await HandleControlAsync(connection, request, token);
                break;
            default:
                await SendResponseAsync(connection, request, Iec104Cause.UnknownType, negative: true, token);
                break;
        }
    }

    /// <summary>
    /// Accepts only station interrogation with qualifier 20 on IOA 0; group interrogations and
    /// other addresses get a negative UnknownInformationObjectAddress reply.
    /// </summary>
    private async Task HandleInterrogationAsync(ConnectionState connection, Iec104Asdu request, CancellationToken token)
    {
        var qualificationOfInterrogation = request.InformationObjects[0];
        if (qualificationOfInterrogation.InformationObjectAddress != 0 || qualificationOfInterrogation.Qualifier != 20)
        {
            await SendResponseAsync(connection, request, Iec104Cause.UnknownInformationObjectAddress, negative: true, token);
            return;
        }
        // Interrogation answers are ACTCON, the data with cause InterrogatedByStation, then
        // ACTTERM. The data goes straight to this link and bypasses the event queue. The answer
        // can need more I-frames than the window k holds, so it runs apart from the receive loop,
        // which meanwhile reads the master's acknowledgements, and each frame waits for room.
        _ = Task.Run(async () =>
        {
            try
            {
                // The wait comes first because the ACTCON is itself an I-frame and would fail in a
                // full window.
                await WaitForSendWindowAsync(connection, token);
                await SendResponseAsync(connection, request, Iec104Cause.ActivationConfirmation, negative: false, token);
                await EmitPointGroupsAsync(_store.Snapshot(), Iec104Cause.InterrogatedByStation, token, connection);
                await WaitForSendWindowAsync(connection, token);
                await SendResponseAsync(connection, request, Iec104Cause.ActivationTermination, negative: false, token);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                EmitError("IEC104_CONNECTION_FAILED", exception.Message, connection.Route);
                connection.Cancel();
            }
        });
    }

    /// <summary>
    /// Applies a clock synchronisation only when the single object uses IOA 0 and carries a time;
    /// otherwise it is refused with a negative UnknownInformationObjectAddress reply.
    /// </summary>
    private async Task HandleClockSyncAsync(ConnectionState connection, Iec104Asdu request, CancellationToken token)
    {
        var timestamp = request.InformationObjects[0].Timestamp;
        if (request.InformationObjects[0].InformationObjectAddress != 0 || timestamp is null)
        {
            await SendResponseAsync(connection, request, Iec104Cause.UnknownInformationObjectAddress, negative: true, token);
            return;
        }
        // Example: a master time of 12:00:05 against a local 12:00:00 stores +5000 ms; nothing
        // else in this class reads it except Observe.
        _clockOffset = timestamp.Value - RuntimeClock.UtcNow;
        // The confirmation echoes the request's objects, including the master's own time.
        await SendResponseAsync(connection, request, Iec104Cause.ActivationConfirmation, negative: false, token);
    }

    /// <summary>
    /// Handles single, double and set-point commands on the first object only: a select only
    /// records a lease and confirms, an execute may consume a matching lease, and a success sends
    /// ACTCON then ACTTERM.
    /// </summary>
    private async Task HandleControlAsync(ConnectionState connection, Iec104Asdu request, CancellationToken token)
    {
        var item = request.InformationObjects[0];
        // The reject reason is not sent; any refusal by the store becomes a negative
        // UnknownInformationObjectAddress reply.
        if (!_store.CanApplyCommand(request.TypeId, item.InformationObjectAddress, out var reject))
        {
            await SendResponseAsync(connection, request, Iec104Cause.UnknownInformationObjectAddress, negative: true, token);
            return;
        }
        // A select changes no point value; the lease keeps the connection, address, type and value
        // for the later execute.
        if (item.Select)
        {
            _selections.Select(connection.Id, request.CommonAddress, item.InformationObjectAddress, request.TypeId, item.Value);
            await SendResponseAsync(connection, request, Iec104Cause.ActivationConfirmation, negative: false, token);
            return;
        }
        // An execute is checked against a lease only when one exists for this connection and key;
        // with no lease the command runs directly without a select.
        if (_selections.HasSelection(connection.Id, request.CommonAddress, item.InformationObjectAddress, request.TypeId)
            && !_selections.TryConsume(connection.Id, request.CommonAddress, item.InformationObjectAddress, request.TypeId, item.Value))
        {
            await SendResponseAsync(connection, request, Iec104Cause.ActivationConfirmation, negative: true, token);
            return;
        }
        // A failed apply after a consumed lease still answers UnknownInformationObjectAddress, and
        // the lease is not given back.
        if (!_store.TryApplyCommand(request.TypeId, item.InformationObjectAddress, item.Value, out _))
        {
            await SendResponseAsync(connection, request, Iec104Cause.UnknownInformationObjectAddress, negative: true, token);
            return;
        }
        await SendResponseAsync(connection, request, Iec104Cause.ActivationConfirmation, negative: false, token);
        await SendResponseAsync(connection, request, Iec104Cause.ActivationTermination, negative: false, token);
        // The changed point goes out by the event path as Spontaneous, so it reaches the active
        // connection or the queue, not necessarily the one that sent the command.
        if (Definition.Iec104EmitAfterControl)
        {
            await EmitPointGroupsAsync([_store.Get(item.InformationObjectAddress)], Iec104Cause.Spontaneous, token);
        }
    }

    /// <summary>
    /// Builds a reply that mirrors the request's type, test flag, common address and objects and
    /// sets only the cause, negative flag and this station's originator address.
    /// </summary>
    private Task SendResponseAsync(
        ConnectionState connection,
        Iec104Asdu request,
        Iec104Cause cause,
        bool negative,
        CancellationToken token)
    {
        var asdu = new Iec104Asdu
        {
            TypeId = request.TypeId,
            Cause = cause,
            Negative = negative,
            Test = request.Test,
            OriginatorAddress = Definition.Iec104OriginatorAddress,
            CommonAddress = request.CommonAddress,
            InformationObjects = request.InformationObjects
        };
        // No explicit fault is passed, so a fault attached earlier to this connection may still be
        // applied in SendAsduAsync.
        return SendAsduAsync(connection, asdu, "ProtocolAutoResponse", token, null);
    }

    /// <summary>
    /// Groups points by type and splits each group into ASDUs that fit one APDU; with a target each
    /// ASDU waits for window room on that connection, otherwise it goes through the event path.
    /// </summary>
    private async Task EmitPointGroupsAsync(IReadOnlyList<Iec104PointSnapshot> points, Iec104Cause cause, CancellationToken token, ConnectionState? target = null)
    {
        // Points are grouped by parsed type because one ASDU carries a single type id; a type
        // MaxMonitoringObjects has no case for throws there.
        foreach (var group in points.GroupBy(point => Iec104PointStore.ParseType(point.Type)))
        {
            var valuePoints = group.ToList();
            var batchSize = MaxMonitoringObjects(group.Key);
            for (var offset = 0; offset < valuePoints.Count; offset += batchSize)
            {
                var batch = valuePoints.Skip(offset).Take(batchSize).ToList();
                var asdu = new Iec104Asdu
                {
                    TypeId = group.Key,
                    Cause = cause,
                    OriginatorAddress = Definition.Iec104OriginatorAddress,
                    CommonAddress = Definition.Iec104CommonAddress,
                    InformationObjects = batch.Select(point => new Iec104InformationObject
                    {
                        InformationObjectAddress = point.InformationObjectAddress,
                        Value = point.Value,
                        Quality = Enum.Parse<Iec104Quality>(point.Quality, ignoreCase: true)
                    }).ToList()
                };
                if (target is not null)
                {
                    await WaitForSendWindowAsync(target, token);
                    await SendAsduAsync(target, asdu, "ProtocolAutoResponse", token);
                }
                else
                {
                    await EnqueueOrSendEventAsync(asdu, token);
                }
            }
        }
    }

    /// <summary>
    /// Objects per ASDU so the ASDU fits in 249 bytes, the 253-byte APDU length limit checked in
    /// TryTakeFrame less four control bytes.
    /// </summary>
    private int MaxMonitoringObjects(Iec104TypeId type)
    {
        // Example with COT 2, common address 2 and IOA 3 bytes: the header counts 2 + 2 + 2 + 3 =
        // 9 bytes.
        var headerLength = 2 + Definition.Iec104CotLength + Definition.Iec104CommonAddressLength + Definition.Iec104IoaLength;
        // Each object costs its IOA plus the element: with a 3-byte IOA that is 4 bytes for single
        // or double points, 6 for M_ME_NB_1 and 8 for M_ME_NC_1.
        var objectLength = Definition.Iec104IoaLength + type switch
        {
            Iec104TypeId.M_SP_NA_1 or Iec104TypeId.M_DP_NA_1 => 1,
            Iec104TypeId.M_ME_NB_1 => 3,
            Iec104TypeId.M_ME_NC_1 => 5,
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
        // Continuing the example: (249 - 9) / 4 = 60 single points, 240 / 6 = 40 scaled values,
        // 240 / 8 = 30 floats; the result always lies between 1 and 127.
        return Math.Max(1, Math.Min(127, (249 - headerLength) / objectLength));
    }

    /// <summary>
    /// Sends at once when a connection is STARTED and active; otherwise holds the event for the
    /// next STARTDT in a queue shared by both priorities.
    /// </summary>
    private async Task EnqueueOrSendEventAsync(Iec104Asdu asdu, CancellationToken token, bool highPriority = false)
    {
        var connection = ActiveConnection;
        if (connection is not null && connection.DataTransferStarted)
        {
            await SendAsduAsync(connection, asdu, "ProtocolEvent", token);
            return;
        }
        lock (_eventGate)
        {
            // Capacity counts both queues together, and each discarded event adds one to
            // _queueDrops.
            if (_highPriorityEventQueue.Count + _lowPriorityEventQueue.Count >= Definition.Iec104EventQueueCapacity)
            {
                // Example with capacity 3 and only low-priority events a, b, c queued: a new event
                // d drops a and is queued, leaving b, c, d.
                if (_lowPriorityEventQueue.Count > 0)
                {
                    _lowPriorityEventQueue.Dequeue();
                    Interlocked.Increment(ref _queueDrops);
                }
                else
                {
                    // When every queued event is high priority, the new event is the one
                    // discarded.
                    Interlocked.Increment(ref _queueDrops);
                    return;
                }
            }
            if (highPriority)
            {
                _highPriorityEventQueue.Enqueue(asdu);
            }
            else
            {
                _lowPriorityEventQueue.Enqueue(asdu);
            }
        }
    }

    /// <summary>
    /// Takes one event at a time under the lock and sends it outside, so events queued during the
    /// flush are sent too, until both queues are empty.
    /// </summary>
    private async Task FlushQueuedEventsAsync(ConnectionState connection, CancellationToken token)
    {
        while (true)
        {
            Iec104Asdu? asdu;
            lock (_eventGate)
            {
                asdu = _highPriorityEventQueue.Count > 0
                    ? _highPriorityEventQueue.Dequeue()
                    : _lowPriorityEventQueue.Count > 0 ? _lowPriorityEventQueue.Dequeue() : null;
            }
            if (asdu is null) return;
            await SendAsduAsync(connection, asdu, "QueuedProtocolEvent", token);
        }
    }

    /// <summary>
    /// Sends one ASDU as an I-frame: holds SendGate for the whole send, reserves the next send
    /// number, applies any fault, records the frame for t1 and k, then writes it.
    /// </summary>
    private async Task SendAsduAsync(
        ConnectionState connection,
        Iec104Asdu asdu,
        string source,
        CancellationToken token,
        Iec104FaultProfile? fault = null)
    {
        // The send gate covers numbering and writing together, so numbers reach the wire in order
        // even with several senders.
        await connection.SendGate.WaitAsync(token);
        try
        {
            // A fault passed in takes precedence; otherwise a fault attached earlier to this
            // connection is taken and used for this one ASDU.
            fault ??= connection.TakeNextResponseFault();
            asdu = ApplyAddressFault(asdu, fault);
            int sendSequence;
            int receiveSequence;
            byte[] raw;
            Dictionary<string, object?> metadata;
            lock (connection.Gate)
            {
                // The window check throws instead of waiting. Once k frames are unacknowledged,
                // every further I-frame send fails until an acknowledgement arrives; only an
                // interrogation answer waits for room first.
                if (connection.PendingSent.Count >= Definition.Iec104K)
                {
                    throw new EngineException("IEC104_SEND_WINDOW_FULL", "IEC104 发送窗口已满。", true);
                }
                sendSequence = connection.SendSequence;
                // The current receive number rides along as an acknowledgement, but
                // UnconfirmedReceived and LastAckSentAt are reset only by SendSFrameAsync, so t2
                // still runs.
                receiveSequence = connection.ReceiveSequence;
                connection.SendSequence = NextSequence(connection.SendSequence);
            }
            // WrongSequence puts the next number on the wire while the counter moves by one only:
            // with a send number of 4 this frame carries 5, and the next frame also carries 5.
            var encodedSendSequence = fault?.Type == Iec104FaultType.WrongSequence
                ? NextSequence(sendSequence)
                : sendSequence;
            raw = _codec.EncodeIFrame(encodedSendSequence, receiveSequence, asdu);
            // Metadata is taken from the frame as encoded, so a MalformedLength frame is logged
            // with its real fields.
            metadata = Observe(_codec.Decode(raw));
            // A length byte of 3 is below the minimum of 4 that TryTakeFrame accepts.
            if (fault?.Type == Iec104FaultType.MalformedLength) raw[1] = 3;
            lock (connection.Gate)
            {
                // The real send number and send time are recorded, so t1 and acknowledgement
                // trimming follow the counter, not the wire value under a fault.
                connection.PendingSent.Enqueue(new SentIFrame(sendSequence, RuntimeClock.UtcNow));
            }
            if (fault is not null)
            {
                metadata["faultInjected"] = true;
                metadata["faultType"] = fault.Type.ToString();
            }
            await WriteLockedAsync(connection, raw, source, metadata, token, fault);
        }
        finally
        {
            connection.SendGate.Release();
        }
    }

    /// <summary>
    /// Waits outside SendGate until fewer than k I-frames are unacknowledged. A master that never
    /// acknowledges is caught by t1, which cancels the token.
    /// </summary>
    private async Task WaitForSendWindowAsync(ConnectionState connection, CancellationToken token)
    {
        while (true)
        {
            lock (connection.Gate)
            {
                if (connection.PendingSent.Count < Definition.Iec104K) return;
            }
            await Task.Delay(10, token);
        }
    }

    /// <summary>
    /// Acknowledges everything received so far and resets the t2 count and time before writing.
    /// </summary>
    private async Task SendSFrameAsync(ConnectionState connection, CancellationToken token)
    {
        int receiveSequence;
        lock (connection.Gate)
        {
            receiveSequence = connection.ReceiveSequence;
            connection.UnconfirmedReceived = 0;
            connection.LastAckSentAt = RuntimeClock.UtcNow;
        }
        await WriteControlFrameAsync(connection, _codec.EncodeSFrame(receiveSequence), "ProtocolAcknowledge", token);
    }

    /// <summary>
    /// Used for U-frames, S-frames and manual payloads; it holds the same gate as I-frame sends so
    /// bytes of different frames never interleave.
    /// </summary>
    private async Task WriteControlFrameAsync(ConnectionState connection, byte[] raw, string source, CancellationToken token)
    {
        await connection.SendGate.WaitAsync(token);
        try
        {
            await WriteLockedAsync(connection, raw, source, Observe(_codec.Decode(raw)), token);
        }
        finally
        {
            connection.SendGate.Release();
        }
    }

    /// <summary>
    /// The caller must hold SendGate. Writes the frame, refreshes LastActivity, counts the traffic
    /// and emits one outgoing message, with fragment and duplicate faults changing only what goes
    /// on the wire.
    /// </summary>
    private async Task WriteLockedAsync(
        ConnectionState connection,
        byte[] raw,
        string source,
        Dictionary<string, object?> metadata,
        CancellationToken token,
        Iec104FaultProfile? fault = null)
    {
        if (fault?.Type == Iec104FaultType.Fragment)
        {
            // Example: a 16-byte frame with fragment size 5 is written as 5, 5, 5 and 1 bytes,
            // with a pause after each of the first three chunks.
            var chunkSize = Math.Clamp(fault.FragmentSize, 1, raw.Length);
            for (var offset = 0; offset < raw.Length; offset += chunkSize)
            {
                var count = Math.Min(chunkSize, raw.Length - offset);
                await connection.Stream.WriteAsync(raw.AsMemory(offset, count), token);
                await connection.Stream.FlushAsync(token);
                if (offset + count < raw.Length && fault.FragmentIntervalMs > 0)
                {
                    await Task.Delay(fault.FragmentIntervalMs, token);
                }
            }
        }
        else
        {
            await connection.Stream.WriteAsync(raw, token);
            await connection.Stream.FlushAsync(token);
        }
        // Activity and traffic are recorded once for the whole frame, however many chunks were
        // written.
        connection.LastActivity = RuntimeClock.UtcNow;
        RecordTraffic(true, raw.Length);
        EmitMessage(new RuntimeMessage(Clock)
        {
            Payload = raw,
            Direction = "out",
            Source = source,
            Route = connection.Route,
            Metadata = metadata
        });
        // The duplicate repeats the same bytes and send number; PendingSent holds one entry, so
        // one acknowledgement covers both.
        if (fault?.Type == Iec104FaultType.DuplicateIFrame)
        {
            await connection.Stream.WriteAsync(raw, token);
            await connection.Stream.FlushAsync(token);
            connection.LastActivity = RuntimeClock.UtcNow;
            RecordTraffic(true, raw.Length);
            EmitMessage(new RuntimeMessage(Clock)
            {
                Payload = raw,
                Direction = "out",
                Source = "FaultInjector",
                Route = connection.Route,
                Metadata = new Dictionary<string, object?>(metadata) { ["duplicate"] = true }
            });
        }
    }

    /// <summary>
    /// Accepts the expected send number and advances the receive counter modulo 32768; the previous
    /// number is a duplicate and anything else is out of order.
    /// </summary>
    private ReceiveSequenceResult AcceptReceiveSequence(ConnectionState connection, int received)
    {
        lock (connection.Gate)
        {
            if (received == connection.ReceiveSequence)
            {
                connection.ReceiveSequence = NextSequence(connection.ReceiveSequence);
                connection.UnconfirmedReceived++;
                return ReceiveSequenceResult.Accepted;
            }
            // Example: with ReceiveSequence 0, a repeated frame numbered 32767 is a duplicate,
            // since PreviousSequence wraps.
            if (received == PreviousSequence(connection.ReceiveSequence)) return ReceiveSequenceResult.Duplicate;
        }
        EmitError("IEC104_SEQUENCE_OUT_OF_ORDER", $"期望接收序号 {connection.ReceiveSequence}，实际 {received}。", connection.Route);
        return ReceiveSequenceResult.OutOfOrder;
    }

    /// <summary>
    /// Checks the master's acknowledgement against what was sent and drops every PendingSent entry
    /// it covers; an acknowledgement beyond the last sent frame closes the connection.
    /// </summary>
    private void AcknowledgeSent(ConnectionState connection, int acknowledgement)
    {
        lock (connection.Gate)
        {
            // Distances are modulo 32768, so the check works across wraparound of the 15-bit
            // numbers.
            var unacknowledged = SequenceDistance(connection.LastAcknowledgedSendSequence, connection.SendSequence);
            var acknowledged = SequenceDistance(connection.LastAcknowledgedSendSequence, acknowledgement);
            if (acknowledged > unacknowledged)
            {
                EmitError("IEC104_ACK_OUT_OF_RANGE", "主站确认序号超出发送窗口。", connection.Route);
                connection.Cancel();
                return;
            }
            while (connection.PendingSent.Count > 0)
            {
                var pending = connection.PendingSent.Peek();
                // Example: last acknowledged 5, frames 5 to 8 pending, acknowledgement 7: frames 5
                // and 6 are removed, since their next numbers are within 2, while 7 and 8 stay.
                if (SequenceDistance(connection.LastAcknowledgedSendSequence, NextSequence(pending.Sequence)) > acknowledged) break;
                connection.PendingSent.Dequeue();
            }
            // Stored as the base for the next acknowledgement's distances.
            connection.LastAcknowledgedSendSequence = acknowledgement;
        }
    }

    /// <summary>
    /// Cuts one APDU from the front of the buffer: returns false when more bytes are needed, and
    /// true with either a frame or an error for the caller to report.
    /// </summary>
    private bool TryTakeFrame(List<byte> pending, out byte[] raw, out Iec104FrameException? error)
    {
        raw = Array.Empty<byte>();
        error = null;
        // Each APDU begins with the start byte 0x68; bytes before it are treated as noise.
        var start = pending.IndexOf(0x68);
        if (start < 0)
        {
            // Without a start byte, bytes are kept until the buffer passes MaxBufferedBytes, then
            // all are dropped silently.
            if (pending.Count > MaxBufferedBytes) pending.Clear();
            return false;
        }
        if (start > 0) pending.RemoveRange(0, start);
        if (pending.Count < 2) return false;
        var length = pending[1];
        if (length < 4 || length > 253)
        {
            // Only the start byte is dropped, so the next call searches again from the byte after
            // it.
            pending.RemoveAt(0);
            error = new Iec104FrameException("IEC104_LENGTH_INVALID", "IEC104 APDU 长度字段非法。");
            return true;
        }
        // The length byte counts the bytes after itself: 68 04 07 00 00 00 has length 4 and is a
        // 6-byte frame.
        var frameLength = length + 2;
        if (pending.Count < frameLength)
        {
            // A partial frame can wait for more data, unless the buffer has grown past the cap, in
            // which case everything is dropped and reported.
            if (pending.Count > MaxBufferedBytes)
            {
                pending.Clear();
                error = new Iec104FrameException("IEC104_BUFFER_OVERFLOW", "IEC104 接收缓冲区超过上限。");
                return true;
            }
            return false;
        }
        raw = pending.GetRange(0, frameLength).ToArray();
        pending.RemoveRange(0, frameLength);
        return true;
    }

    /// <summary>
    /// Flattens a frame into message metadata: the header and the first information object only,
    /// plus the runtime's active state, clock offset and drop count at the time of the call.
    /// </summary>
    private Dictionary<string, object?> Observe(Iec104Frame frame)
    {
        // For ASDUs with several objects, only the first one's address, quality and value appear.
        var information = frame.Asdu?.InformationObjects.FirstOrDefault();
        return new Dictionary<string, object?>
        {
            ["iec104.frameType"] = frame.FrameType.ToString(),
            ["iec104.sendSequence"] = frame.FrameType == Iec104FrameType.I ? frame.SendSequence : null,
            ["iec104.receiveSequence"] = frame.FrameType is Iec104FrameType.I or Iec104FrameType.S ? frame.ReceiveSequence : null,
            ["iec104.uFunction"] = frame.UFunction?.ToString(),
            ["iec104.asduType"] = frame.Asdu?.TypeId.ToString(),
            ["iec104.cause"] = frame.Asdu?.Cause.ToString(),
            ["iec104.negative"] = frame.Asdu?.Negative,
            ["iec104.test"] = frame.Asdu?.Test,
            ["iec104.originatorAddress"] = frame.Asdu?.OriginatorAddress,
            ["iec104.commonAddress"] = frame.Asdu?.CommonAddress,
            ["iec104.informationObjectAddress"] = information?.InformationObjectAddress,
            ["iec104.quality"] = information?.Quality.ToString(),
            ["iec104.value"] = information?.Value,
            ["iec104.dataTransferState"] = ActiveConnection?.DataTransferStarted == true ? "STARTED" : "STOPPED",
            ["iec104.clockOffsetMs"] = _clockOffset.TotalMilliseconds,
            ["iec104.queueDrops"] = Interlocked.Read(ref _queueDrops)
        };
    }

    /// <summary>
    /// Each connection's numbers are read under its own Gate, so each entry is consistent on its
    /// own; the list is ordered by accept time.
    /// </summary>
    private object ConnectionsSnapshot()
    {
        string? activeId;
        int queued;
        lock (_activeGate) activeId = _activeConnectionId;
        lock (_eventGate) queued = _highPriorityEventQueue.Count + _lowPriorityEventQueue.Count;
        var items = _connections.Values.OrderBy(connection => connection.AcceptedAt).Select(connection =>
        {
            lock (connection.Gate)
            {
                return new
                {
                    id = connection.Id,
                    route = connection.Route,
                    dataTransferState = connection.DataTransferStarted ? "STARTED" : "STOPPED",
                    sendSequence = connection.SendSequence,
                    receiveSequence = connection.ReceiveSequence,
                    unacknowledgedSent = connection.PendingSent.Count,
                    acceptedAt = connection.AcceptedAt,
                    lastActivity = connection.LastActivity
                };
            }
        }).ToList();
        return new
        {
            activeConnectionId = activeId,
            connections = items,
            queuedMonitoringObjects = queued,
            queueDrops = Interlocked.Read(ref _queueDrops)
        };
    }

    /// <summary>
    /// Errors travel as messages: the UTF-8 text is the payload and the code is in the errorCode
    /// metadata entry.
    /// </summary>
    private void EmitError(string code, string message, string route)
    {
        EmitMessage(new RuntimeMessage(Clock)
        {
            Payload = System.Text.Encoding.UTF8.GetBytes(message),
            Direction = "error",
            Source = "System",
            Route = route,
            Metadata = { ["errorCode"] = code }
        });
    }

    private static IPAddress ResolveBindAddress(string host)
    {
        if (string.IsNullOrWhiteSpace(host) || host == "0.0.0.0" || host == "*") return IPAddress.Any;
        if (host == "::") return IPAddress.IPv6Any;
        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return IPAddress.Loopback;
        if (IPAddress.TryParse(host, out var address)) return address;
        // A host name uses its first IPv4 address; First throws when there is none, which
        // ConnectAsync reports as IEC104_LISTEN_FAILED.
        return Dns.GetHostAddresses(host).First(address => address.AddressFamily == AddressFamily.InterNetwork);
    }

    /// <summary>
    /// A missing, empty or whitespace-only value fails with REQUEST_INVALID naming the parameter.
    /// </summary>
    private static string RequiredString(JsonElement parameters, string name)
    {
        if (!parameters.TryGetProperty(name, out var value) || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new EngineException("REQUEST_INVALID", "缺少参数：" + name);
        }
        return value.GetString()!;
    }

    /// <summary>
    /// A missing value or one that is not a 32-bit integer fails with REQUEST_INVALID.
    /// </summary>
    private static int RequiredInt(JsonElement parameters, string name)
    {
        if (!parameters.TryGetProperty(name, out var value) || !value.TryGetInt32(out var result))
        {
            throw new EngineException("REQUEST_INVALID", "参数 " + name + " 必须为整数。");
        }
        return result;
    }

    /// <summary>
    /// A missing property gives the default, while a present one outside minimum..maximum fails
    /// instead of being clamped.
    /// </summary>
    private static int OptionalInt(JsonElement parameters, string name, int defaultValue, int minimum, int maximum)
    {
        if (!parameters.TryGetProperty(name, out var value)) return defaultValue;
        if (!value.TryGetInt32(out var result) || result < minimum || result > maximum)
        {
            throw new EngineException("REQUEST_INVALID", $"参数 {name} 必须为 {minimum}..{maximum} 的整数。");
        }
        return result;
    }

    /// <summary>
    /// Like OptionalInt, but a missing property gives null, so the fault falls back to its computed
    /// default address.
    /// </summary>
    private static int? OptionalNullableInt(JsonElement parameters, string name, int minimum, int maximum)
    {
        if (!parameters.TryGetProperty(name, out var value)) return null;
        if (!value.TryGetInt32(out var result) || result < minimum || result > maximum)
        {
            throw new EngineException("REQUEST_INVALID", $"参数 {name} 必须为 {minimum}..{maximum} 的整数。");
        }
        return result;
    }

    /// <summary>
    /// Read and clear happen under one lock, so an armed fault is used by exactly one I-frame even
    /// with several connections receiving.
    /// </summary>
    private Iec104FaultProfile? TakeFault()
    {
        lock (_faultGate)
        {
            var profile = _nextFault;
            _nextFault = null;
            return profile;
        }
    }

    /// <summary>
    /// Logs the frame a fault acted on as an error message marked with the fault type and code.
    /// </summary>
    private void EmitFault(ConnectionState connection, byte[] payload, Iec104FaultProfile fault, string errorCode)
    {
        EmitMessage(new RuntimeMessage(Clock)
        {
            Payload = payload,
            Direction = "error",
            Source = "FaultInjector",
            Route = connection.Route,
            Metadata =
            {
                ["faultInjected"] = true,
                ["faultType"] = fault.Type.ToString(),
                ["errorCode"] = errorCode
            }
        });
    }

    /// <summary>
    /// Whitespace between digits is ignored, so "68 04 07 00 00 00" gives six bytes; an empty,
    /// odd-length or non-hex string fails with HEX_INVALID.
    /// </summary>
    private static byte[] ParseHex(string value)
    {
        var compact = new string(value.Where(character => !char.IsWhiteSpace(character)).ToArray());
        if (compact.Length == 0 || compact.Length % 2 != 0 || compact.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new EngineException("HEX_INVALID", "IEC104 Hex 必须是偶数长度的十六进制字节。");
        }
        try { return Convert.FromHexString(compact); }
        catch (FormatException exception) { throw new EngineException("HEX_INVALID", exception.Message, false, exception); }
    }

    /// <summary>
    /// Send and receive numbers have 15 bits: NextSequence(32767) is 0.
    /// </summary>
    private static int NextSequence(int value) => (value + 1) & 0x7FFF;

    /// <summary>
    /// Adding 0x7FFF is subtracting one modulo 32768: PreviousSequence(0) is 32767.
    /// </summary>
    private static int PreviousSequence(int value) => (value + 0x7FFF) & 0x7FFF;

    /// <summary>
    /// Forward steps from one number to another modulo 32768: SequenceDistance(32766, 1) is 3.
    /// </summary>
    private static int SequenceDistance(int from, int to) => (to - from + 0x8000) & 0x7FFF;

    /// <summary>
    /// Returns a modified copy, never changing the passed ASDU, since its object list may be shared
    /// with the request it answers.
    /// </summary>
    private Iec104Asdu ApplyAddressFault(Iec104Asdu asdu, Iec104FaultProfile? fault)
    {
        if (fault?.Type == Iec104FaultType.WrongCommonAddress)
        {
            // Without an explicit address the configured one plus 1 is used, wrapping 65534 to 1:
            // configured 1 sends 2.
            return CloneAsdu(asdu, commonAddress: fault.CommonAddress ?? (Definition.Iec104CommonAddress == 65534 ? 1 : Definition.Iec104CommonAddress + 1));
        }
        if (fault?.Type == Iec104FaultType.WrongIoa)
        {
            // Only the first object's address changes, by default to its address plus 1 with
            // 0xFFFFFF wrapping to 0; later objects are kept as they are.
            var objects = asdu.InformationObjects.Select((item, index) => index == 0
                ? CloneInformationObject(item, fault.InformationObjectAddress ?? (item.InformationObjectAddress == 0xFFFFFF ? 0 : item.InformationObjectAddress + 1))
                : item).ToList();
            return CloneAsdu(asdu, informationObjects: objects);
        }
        return asdu;
    }

    /// <summary>
    /// Copies every field including Sequence and replaces only the common address or the object
    /// list when one is given.
    /// </summary>
    private static Iec104Asdu CloneAsdu(
        Iec104Asdu source,
        int? commonAddress = null,
        IReadOnlyList<Iec104InformationObject>? informationObjects = null) => new()
    {
        TypeId = source.TypeId,
        Sequence = source.Sequence,
        Cause = source.Cause,
        Negative = source.Negative,
        Test = source.Test,
        OriginatorAddress = source.OriginatorAddress,
        CommonAddress = commonAddress ?? source.CommonAddress,
        InformationObjects = informationObjects ?? source.InformationObjects
    };

    /// <summary>
    /// Copies an information object and sets a new address, for the WrongIoa fault.
    /// </summary>
    private static Iec104InformationObject CloneInformationObject(Iec104InformationObject source, int informationObjectAddress) => new()
    {
        InformationObjectAddress = informationObjectAddress,
        Value = source.Value,
        Quality = source.Quality,
        Select = source.Select,
        Qualifier = source.Qualifier,
        Timestamp = source.Timestamp
    };

    /// <summary>
    /// State of one master link; Gate guards the sequence counters, PendingSent, the stop
    /// confirmation and the pending response fault, while SendGate serialises socket writes.
    /// </summary>
    private sealed class ConnectionState : IDisposable
    {
        /// <summary>
        /// All three timestamps start at accept time, so t0, t2 and t3 are measured from when the
        /// master connected.
        /// </summary>
        public ConnectionState(string id, TcpClient client, CancellationTokenSource cancellation)
        {
            Id = id;
            Client = client;
            Stream = client.GetStream();
            Cancellation = cancellation;
            AcceptedAt = RuntimeClock.UtcNow;
            LastActivity = AcceptedAt;
            LastAckSentAt = AcceptedAt;
            Route = client.Client.RemoteEndPoint?.ToString() ?? "unknown";
        }

        /// <summary>
        /// Held across an await while writing, so it is a semaphore of one, not a lock.
        /// </summary>
        public SemaphoreSlim SendGate { get; } = new(1, 1);

        public object Gate { get; } = new();

        public Queue<SentIFrame> PendingSent { get; } = new();

        /// <summary>
        /// Starts already completed, so a wait without PrepareStopConfirmation, or a STOPDT con
        /// nobody asked for, finishes at once.
        /// </summary>
        private TaskCompletionSource<bool> StopConfirmation { get; set; } = CompletedStopConfirmation();

        public string Id { get; }

        public string Route { get; }

        public TcpClient Client { get; }

        public NetworkStream Stream { get; }

        public CancellationTokenSource Cancellation { get; }

        public Task? LifetimeTask { get; set; }

        /// <summary>
        /// True between an accepted STARTDT and a STOPDT or handover; I-frames received while false
        /// close the connection.
        /// </summary>
        public bool DataTransferStarted { get; set; }

        /// <summary>
        /// Once set it stays set, which turns off the t0 check for the rest of the connection's
        /// life.
        /// </summary>
        public bool DataTransferEverStarted { get; set; }

        public int SendSequence { get; set; }

        public int ReceiveSequence { get; set; }

        public int LastAcknowledgedSendSequence { get; set; }

        /// <summary>
        /// I-frames accepted since the last S-frame; compared with w and used for t2.
        /// </summary>
        public int UnconfirmedReceived { get; set; }

        public DateTimeOffset AcceptedAt { get; }

        public DateTimeOffset LastActivity { get; set; }

        public DateTimeOffset LastAckSentAt { get; set; }

        /// <summary>
        /// Set when a TESTFR act is sent and cleared by its confirmation; non-null means one test
        /// is outstanding.
        /// </summary>
        public DateTimeOffset? TestFrameSentAt { get; set; }

        /// <summary>
        /// A fault waiting for the next outgoing ASDU on this connection, used once through
        /// TakeNextResponseFault.
        /// </summary>
        private Iec104FaultProfile? NextResponseFault { get; set; }

        private static TaskCompletionSource<bool> CompletedStopConfirmation()
        {
            // Continuations run asynchronously so a receive loop that completes the source does
            // not run the waiting handover code on its own stack.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            completion.TrySetResult(true);
            return completion;
        }

        /// <summary>
        /// Replaces the confirmation source with a fresh pending one, which the next STOPDT con
        /// completes.
        /// </summary>
        public void PrepareStopConfirmation()
        {
            lock (Gate)
            {
                StopConfirmation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        /// <summary>
        /// Returns true when STOPDT con arrives and false after the timeout; cancellation is not
        /// caught and reaches the caller.
        /// </summary>
        public async Task<bool> WaitForStopConfirmationAsync(int timeoutMs, CancellationToken token)
        {
            Task confirmation;
            lock (Gate)
            {
                confirmation = StopConfirmation.Task;
            }
            try
            {
                // The timeout is at least 1 ms, so a zero or negative t1 still gives a short wait.
                await confirmation.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs)), token);
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
        }

        /// <summary>
        /// TrySetResult makes a second or unexpected confirmation harmless.
        /// </summary>
        public void CompleteStopConfirmation()
        {
            lock (Gate)
            {
                StopConfirmation.TrySetResult(true);
            }
        }

        public void SetNextResponseFault(Iec104FaultProfile fault)
        {
            lock (Gate)
            {
                NextResponseFault = fault;
            }
        }

        /// <summary>
        /// May be called after the connection was disposed, for example by DisconnectAsync after
        /// cleanup, so the disposal exception is ignored.
        /// </summary>
        public void Cancel()
        {
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public Iec104FaultProfile? TakeNextResponseFault()
        {
            lock (Gate)
            {
                var fault = NextResponseFault;
                NextResponseFault = null;
                return fault;
            }
        }

        /// <summary>
        /// Called once cleanup has finished with the connection, so nothing uses the stream, token
        /// source or send gate afterwards.
        /// </summary>
        public void Dispose()
        {
            Stream.Dispose();
            Client.Dispose();
            Cancellation.Dispose();
            SendGate.Dispose();
        }
    }

    /// <summary>
    /// The real send number and send time of an I-frame, used for t1 and for trimming on
    /// acknowledgement.
    /// </summary>
    private sealed record SentIFrame(int Sequence, DateTimeOffset SentAt);

    /// <summary>
    /// Result of checking a received send number in AcceptReceiveSequence.
    /// </summary>
    private enum ReceiveSequenceResult
    {
        Accepted,
        Duplicate,
        OutOfOrder
    }
}
