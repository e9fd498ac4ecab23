/*
 * Three connection types share the ProtocolConnectionBase lifecycle and report traffic through
 * OnMessage and state through SetStateAsync or OnStateChanged: an MQTT client built on MQTTnet, a
 * raw TCP stream, and a UDP listener that also sends. The MQTT connection serializes connect and
 * disconnect on one semaphore. Its SDK disconnect callback completes a TaskCompletionSource that
 * the next connect or disconnect waits on, and unless a disconnect was requested it starts a
 * single background reconnect loop. The TCP and UDP connections start a background receive loop
 * after connecting. Their disconnect cancels that loop, closes the socket so a pending read
 * returns, awaits the loop, then resets every field.
 */
using System.Buffers;
using System.Net.Sockets;
using DRALALIN.Core;
using DRALALIN.Engine;
using DRALALIN.Models;
using MQTTnet;
using MQTTnet.Adapter;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

namespace DRALALIN.Protocols;

/// <summary>
/// Options are built once here from Config, so later changes to Config's connection settings don't
/// reach _options, and a generated client id stays the same across reconnects.
/// </summary>
public sealed class MqttProtocolConnection : ProtocolConnectionBase
{
    private readonly IMqttClient _client;
    private readonly MqttClientOptions _options;
    /// <summary>
    /// Held by both ConnectCoreAsync and DisconnectAsync, so a reconnect attempt, a manual connect
    /// and a manual disconnect never call into the client at the same time.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Guards the pair _reconnectCts and _reconnectTask, which StartReconnectLoop and
    /// CancelReconnectLoopAsync always read and replace together.
    /// </summary>
    private readonly object _reconnectSync = new();
    private CancellationTokenSource? _reconnectCts;
    private Task? _reconnectTask;
    /// <summary>
    /// Starts out completed so the first connect doesn't wait. It is replaced by a pending source
    /// before each client connect and completed by the DisconnectedAsync handler, so the next
    /// connect or disconnect first waits for the previous disconnect handling to finish.
    /// </summary>
    private TaskCompletionSource _sdkDisconnected = CompletedDisconnect();
    /// <summary>
    /// Set by DisconnectAsync and DisposeAsync and cleared by ConnectAsync and ForceCloseAsync.
    /// While set, the disconnect handler raises no UnexpectedDisconnected and starts no reconnect
    /// loop, and a running loop stops at its next check.
    /// </summary>
    private bool _manualDisconnect;
    private bool _disposing;

    public MqttProtocolConnection(ConnectionConfig config) : base(config)
    {
        var factory = new MqttClientFactory();
        _client = factory.CreateMqttClient();
        // A blank ClientId becomes the fixed prefix plus the first 12 hex digits of a new GUID.
        // Keep-alive has a floor of 5 s and the timeout a floor of 500 ms, so KeepAliveSeconds 2
        // gives 5 s and TimeoutMs 200 gives 500 ms.
        var builder = new MqttClientOptionsBuilder()
            .WithClientId(string.IsNullOrWhiteSpace(Config.ClientId) ? "mqttx-clone-" + Guid.NewGuid().ToString("N").Substring(0, 12) : Config.ClientId)
            .WithProtocolVersion(ParseProtocolVersion(Config.MqttProtocolVersion))
            .WithCleanSession(Config.CleanSession)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(Math.Max(5, Config.KeepAliveSeconds)))
            .WithTimeout(TimeSpan.FromMilliseconds(Math.Max(500, Config.TimeoutMs)));

        // Transport is compared without regard to case, and any value other than "WebSocket",
        // including an empty one, falls through to plain TCP.
        if (Config.Transport.Equals("WebSocket", StringComparison.OrdinalIgnoreCase))
        {
            var uri = new UriBuilder(Config.UseTls ? "wss" : "ws", Config.Host, Config.Port, Config.MqttWebSocketPath).Uri;
            builder.WithWebSocketServer(options => options.WithUri(uri.AbsoluteUri));
        }
        else
        {
            builder.WithTcpServer(Config.Host, Config.Port);
        }

        // Credentials are only sent when the username is not blank; the password is passed as it
        // is, even when null.
        if (!string.IsNullOrWhiteSpace(Config.Username)) builder.WithCredentials(Config.Username, Config.Password);
        // TLS options apply to both transports, so WebSocket with UseTls gets the wss scheme and
        // TLS options together.
        if (Config.UseTls) builder.WithTlsOptions(options => options.UseTls());
        // A will is only registered when its topic is not blank. A null payload becomes empty, and
        // the QoS is clamped, so MqttWillQos 5 becomes ExactlyOnce and -1 becomes AtMostOnce.
        if (!string.IsNullOrWhiteSpace(Config.MqttWillTopic))
        {
            builder = builder.WithWillTopic(Config.MqttWillTopic)
                .WithWillPayload(Config.MqttWillPayload ?? string.Empty)
                .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(Config.MqttWillQos, 0, 2))
                .WithWillRetain(Config.MqttWillRetain);
        }
        _options = builder.Build();

        // Each received publish is copied into a new array and recorded as inbound, with the MQTT
        // topic as its source and the QoS number and retain flag as metadata.
        _client.ApplicationMessageReceivedAsync += async e =>
        {
            OnMessage(e.ApplicationMessage.Payload.ToArray(), e.ApplicationMessage.Topic, MessageDirection.Inbound,
                new Dictionary<string, object?> { ["qos"] = (int)e.ApplicationMessage.QualityOfServiceLevel, ["retain"] = e.ApplicationMessage.Retain });
            await Task.CompletedTask;
        };
        // The current completion source is captured first, so the finally block completes the one
        // belonging to this connection even if a connect swaps in a new one while the handler
        // runs.
        _client.DisconnectedAsync += e =>
        {
            var disconnected = _sdkDisconnected;
            try
            {
                // State goes to Disconnected in every case, but only a drop that was not requested
                // through DisconnectAsync or DisposeAsync is reported, with the SDK reason, the
                // exception type name or "NONE", and whether the client had been connected.
                var expectedDisconnect = _manualDisconnect || _disposing;
                OnStateChanged(SessionState.Disconnected, "Disconnected");
                if (!expectedDisconnect)
                {
                    UnexpectedDisconnected?.Invoke(this, new Dictionary<string, object?>
                    {
                        ["reason"] = e.Reason.ToString(),
                        ["exceptionType"] = e.Exception?.GetType().Name ?? "NONE",
                        ["clientWasConnected"] = e.ClientWasConnected
                    });
                }
                // StartReconnectLoop ignores the call while a loop is still running, so repeated
                // drops never start a second loop.
                if (!_manualDisconnect && !_disposing && Config.AutoReconnect)
                    StartReconnectLoop();
                return Task.CompletedTask;
            }
            finally
            {
                // Running in finally releases a waiting ConnectCoreAsync or DisconnectAsync even
                // when an UnexpectedDisconnected subscriber throws.
                disconnected.TrySetResult();
            }
        };
    }

    /// <summary>
    /// Raised from inside the SDK's disconnect callback, and only for drops that were not
    /// requested.
    /// </summary>
    public event EventHandler<IReadOnlyDictionary<string, object?>>? UnexpectedDisconnected;

    /// <summary>
    /// The flag is cleared and any reconnect loop is cancelled and awaited before connecting, so
    /// the loop cannot stop this connect or try its own in parallel.
    /// </summary>
    public override async Task ConnectAsync(CancellationToken token = default)
    {
        _manualDisconnect = false;
        await CancelReconnectLoopAsync();
        await ConnectCoreAsync(token);
    }

    private async Task ConnectCoreAsync(CancellationToken token)
    {
        // If the token cancels while this waits for the gate, the method throws before any state
        // change.
        await _connectGate.WaitAsync(token);
        try
        {
            // An already connected client returns at once without a state change, which also ends
            // a reconnect attempt that raced a manual connect.
            if (_client.IsConnected) return;
            // A TimeoutException here is thrown before the inner try, so it propagates without the
            // Faulted state being set.
            await _sdkDisconnected.Task.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(500, Config.TimeoutMs)), token);
            await SetStateAsync(SessionState.Connecting, "Connecting...", token);
            // RunContinuationsAsynchronously keeps code that waits on this source from running
            // inline inside the SDK's disconnect handler.
            _sdkDisconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                // MQTTnet applies the options' timeout only to a token that cannot be cancelled, so
                // the deadline is linked here for the hosts' long-lived tokens too.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                // _options.Timeout holds the floored value from the constructor, so TimeoutMs 3000
                // cancels the attempt after 3 s even when the caller's token never cancels.
                deadline.CancelAfter(_options.Timeout);
                await _client.ConnectAsync(_options, deadline.Token);
                await SetStateAsync(SessionState.Connected, "Connected", token);
            }
            catch (Exception ex)
            {
                // Every failure, including the deadline firing, sets Faulted with the exception
                // message before being rethrown to the caller or to the reconnect loop.
                await SetStateAsync(SessionState.Faulted, "Connect failed: " + ex.Message, token);
                throw;
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// The flag is set before the loop is cancelled, so the handler fired by this disconnect treats
    /// it as expected and neither reports it nor reconnects.
    /// </summary>
    public override async Task DisconnectAsync()
    {
        _manualDisconnect = true;
        await CancelReconnectLoopAsync();
        await _connectGate.WaitAsync();
        try
        {
            if (_client.IsConnected)
                await _client.DisconnectAsync();
            // If the client never connected, the source is still the completed one from
            // construction, so this returns at once. Otherwise it waits up to the timeout, with a
            // 500 ms floor, for the handler.
            await _sdkDisconnected.Task.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(500, Config.TimeoutMs)));
            await SetStateAsync(SessionState.Disconnected, "Disconnected");
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Reads MQTTnet's private "_adapter" field through reflection and closes the transport
    /// directly, so no DISCONNECT packet is sent. It throws when the field cannot be read. Clearing
    /// _manualDisconnect makes the resulting SDK callback report the drop as unexpected.
    /// </summary>
    public async Task ForceCloseAsync(CancellationToken token = default)
    {
        if (!IsConnected) return;
        _manualDisconnect = false;
        var adapter = _client.GetType()
            .GetField("_adapter", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.GetValue(_client) as IMqttChannelAdapter;
        if (adapter is null)
            throw new InvalidOperationException("MQTT transport adapter is unavailable for an ungraceful force close.");
        await adapter.DisconnectAsync(token);
        // The SDK handler may also start the loop, but StartReconnectLoop leaves a running loop
        // alone, so only one results.
        if (!_manualDisconnect && !_disposing && Config.AutoReconnect)
            StartReconnectLoop();
    }

    public override async Task SendAsync(ProtocolSendRequest request, CancellationToken token = default)
    {
        _ = await SendWithConfirmationAsync(request, token);
    }

    /// <summary>
    /// The outbound message is recorded only after the broker side reports success, and a rejection
    /// throws with the reason code. The acknowledgement name follows the clamped QoS: 1 gives
    /// PUBACK, 2 gives PUBCOMP, and 0 gives NONE.
    /// </summary>
    public async Task<MqttPublishConfirmation> SendWithConfirmationAsync(ProtocolSendRequest request, CancellationToken token = default)
    {
        if (!IsConnected) throw new InvalidOperationException("MQTT not connected");
        var topic = request.Topic;
        if (string.IsNullOrWhiteSpace(topic)) throw new ArgumentException("MQTT Topic required", nameof(request));
        var msg = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(request.Payload)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(request.Qos, 0, 2)).WithRetainFlag(request.Retain).Build();
        var result = await _client.PublishAsync(msg, token);
        if (!result.IsSuccess)
            throw new InvalidOperationException($"MQTT publish rejected: {result.ReasonCode}");
        OnMessage(request.Payload, topic, MessageDirection.Outbound);
        var acknowledgementType = msg.QualityOfServiceLevel switch
        {
            MqttQualityOfServiceLevel.AtLeastOnce => "PUBACK",
            MqttQualityOfServiceLevel.ExactlyOnce => "PUBCOMP",
            _ => "NONE"
        };
        // The confirmation carries the QoS that was actually sent after clamping, so a request for
        // QoS 7 is confirmed as 2.
        return new MqttPublishConfirmation(
            (int)msg.QualityOfServiceLevel,
            result.PacketIdentifier,
            result.IsSuccess,
            result.ReasonCode.ToString(),
            acknowledgementType,
            RuntimeClock.UtcNow);
    }

    public override async Task SubscribeAsync(string topic, int qos = 0, CancellationToken token = default)
    {
        if (!IsConnected) throw new InvalidOperationException("MQTT not connected");
        if (string.IsNullOrWhiteSpace(topic)) throw new ArgumentException("MQTT Topic filter required", nameof(topic));
        var filter = new MqttTopicFilterBuilder().WithTopic(topic)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)Math.Clamp(qos, 0, 2)).Build();
        var result = await _client.SubscribeAsync(filter, token);
        // A SUBACK code of 128 or more marks a refused filter, so any single refusal throws even
        // though the SDK call itself succeeded.
        if (result.Items.Any(item => (int)item.ResultCode >= 128))
            throw new InvalidOperationException("MQTT subscription rejected by SUBACK");
    }

    public override async Task UnsubscribeAsync(string topic, int qos = 0, CancellationToken token = default)
    {
        if (!IsConnected) throw new InvalidOperationException("MQTT not connected");
        if (string.IsNullOrWhiteSpace(topic)) throw new ArgumentException("MQTT Topic filter required", nameof(topic));
        await _client.UnsubscribeAsync(topic, token);
    }

    /// <summary>
    /// Both flags are set first, so the disconnect below neither raises UnexpectedDisconnected nor
    /// restarts the loop. Any error from DisconnectAsync is swallowed so the client and gate are
    /// still disposed.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        _disposing = true;
        _manualDisconnect = true;
        await CancelReconnectLoopAsync();
        try { await DisconnectAsync(); } catch { }
        _client.Dispose();
        _connectGate.Dispose();
        await SetStateAsync(SessionState.Disconnected, "Disposed");
        await base.DisposeAsync();
    }

    /// <summary>
    /// Gives _sdkDisconnected a completed initial value, so the first connect does not wait for a
    /// disconnect that never happened.
    /// </summary>
    private static TaskCompletionSource CompletedDisconnect()
    {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        completion.SetResult();
        return completion;
    }

    /// <summary>
    /// Under the lock, this returns if a loop is still running; otherwise it disposes the finished
    /// source and starts a new loop. Each pass waits ReconnectIntervalMs, clamped to 100 to 300000
    /// ms (50 becomes 100), then tries a connect. The loop ends on the first connect that returns,
    /// on cancellation, or once either flag is set, and any other failure is retried after the next
    /// delay.
    /// </summary>
    private void StartReconnectLoop()
    {
        CancellationToken token;
        lock (_reconnectSync)
        {
            if (_reconnectTask is { IsCompleted: false })
                return;
            _reconnectCts?.Dispose();
            _reconnectCts = new CancellationTokenSource();
            token = _reconnectCts.Token;
            _reconnectTask = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested && !_manualDisconnect && !_disposing)
                {
                    try
                    {
                        await Task.Delay(Math.Clamp(Config.ReconnectIntervalMs, 100, 300_000), token);
                        await ConnectCoreAsync(token);
                        break;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch
                    {
                        // Keep recovering until connected or manually disconnected.
                    }
                }
            }, token);
        }
    }

    /// <summary>
    /// Both fields are detached under the lock and cancelled and awaited outside it, because a lock
    /// cannot span an await. The loop catches everything except cancellation, so only
    /// OperationCanceledException can come back from awaiting it.
    /// </summary>
    private async Task CancelReconnectLoopAsync()
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_reconnectSync)
        {
            cts = _reconnectCts;
            task = _reconnectTask;
            _reconnectCts = null;
            _reconnectTask = null;
        }
        cts?.Cancel();
        if (task is not null)
        {
            try { await task; } catch (OperationCanceledException) { }
        }
        cts?.Dispose();
    }

    /// <summary>
    /// "3.1" maps to V310 and "5" or "5.0" to V500. Anything else, including null, blank or
    /// "3.1.1", maps to V311.
    /// </summary>
    private static MqttProtocolVersion ParseProtocolVersion(string? version)
        => version?.Trim() switch { "3.1" => MqttProtocolVersion.V310, "5" or "5.0" => MqttProtocolVersion.V500, _ => MqttProtocolVersion.V311 };
}

/// <summary>
/// Inbound bytes are reported either chunk by chunk as they are read or, in line mode, as
/// newline-terminated lines, with the remote endpoint as their source.
/// </summary>
public sealed class TcpProtocolConnection : ProtocolConnectionBase
{
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    /// <summary>
    /// In line mode, holds the bytes after the last newline across reads; every disconnect clears
    /// it.
    /// </summary>
    private readonly List<byte> _lineBuffer = new();

    public TcpProtocolConnection(ConnectionConfig config) : base(config) { }

    public override async Task ConnectAsync(CancellationToken token = default)
    {
        if (IsConnected) return;
        await SetStateAsync(SessionState.Connecting, "Connecting...", token);
        try
        {
            _client = new TcpClient { SendTimeout = Math.Max(300, Config.TimeoutMs), ReceiveTimeout = Math.Max(300, Config.TimeoutMs) };
            await _client.ConnectAsync(Config.Host, Config.Port);
            _stream = _client.GetStream();
            await SetStateAsync(SessionState.Connected, "Connected", token);
            // Linked to the connect token, so cancelling that token later also stops the receive
            // loop.
            _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _receiveTask = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), _receiveCts.Token);
        }
        catch (Exception ex)
        {
            // DisconnectAsync releases whatever was half-created and sets Disconnected, so after a
            // failed connect the state ends as Disconnected rather than Faulted.
            await SetStateAsync(SessionState.Faulted, "Connect failed: " + ex.Message, token);
            await DisconnectAsync();
            throw;
        }
    }

    /// <summary>
    /// A read of zero bytes, meaning the peer closed, or any read error ends the loop. State is set
    /// only when the loop was not cancelled, which leaves the state update to DisconnectAsync and
    /// ForceCloseAsync when they stop it.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        if (_stream is null) return;
        var buffer = new byte[8192];
        while (!token.IsCancellationRequested)
        {
            int count;
            try
            {
                count = await _stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                break;
            }
            if (count <= 0) break;
            // Copied because the 8192-byte buffer is reused by the next read.
            var payload = buffer.AsSpan(0, count).ToArray();
            if (Config.TcpLineMode)
                EmitCompleteLines(payload);
            else
                OnMessage(payload, RemoteEndpoint(), MessageDirection.Inbound);
        }
        if (!token.IsCancellationRequested)
            await SetStateAsync(SessionState.Disconnected, "Read loop ended");
    }

    /// <summary>
    /// The fields are captured first, then the loop is cancelled and the stream and client are
    /// closed so a pending read returns. Errors during close are swallowed, and the finally block
    /// always resets the fields and sets Disconnected, even when nothing was connected.
    /// </summary>
    public override async Task DisconnectAsync()
    {
        var receiveCts = _receiveCts;
        var receiveTask = _receiveTask;
        try
        {
            receiveCts?.Cancel();
            _stream?.Close();
            _client?.Close();
            if (receiveTask is not null)
            {
                try { await receiveTask; }
                catch (OperationCanceledException) { }
            }
        }
        catch { }
        finally
        {
            _stream = null;
            _client = null;
            receiveCts?.Dispose();
            _receiveCts = null;
            _receiveTask = null;
            _lineBuffer.Clear();
            await SetStateAsync(SessionState.Disconnected, "Disconnected");
        }
    }

    /// <summary>
    /// Throws right away if the token is already cancelled. Otherwise it closes the socket with a
    /// zero linger, so the peer sees a reset instead of an orderly close.
    /// </summary>
    public async Task ForceCloseAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var receiveCts = _receiveCts;
        var receiveTask = _receiveTask;
        try
        {
            receiveCts?.Cancel();
            var socket = _client?.Client;
            if (socket is not null)
            {
                // A zero-second linger forces TCP RST instead of a graceful FIN.
                socket.LingerState = new LingerOption(enable: true, seconds: 0);
                socket.Close();
            }
            // The stream and client wrappers are disposed after the raw socket is closed.
            _stream?.Dispose();
            _client?.Dispose();
            if (receiveTask is not null)
            {
                try { await receiveTask; }
                catch (OperationCanceledException) { }
            }
        }
        finally
        {
            _stream = null;
            _client = null;
            receiveCts?.Dispose();
            _receiveCts = null;
            _receiveTask = null;
            _lineBuffer.Clear();
            await SetStateAsync(SessionState.Disconnected, "Force closed", token);
        }
    }

    public override async Task SendAsync(ProtocolSendRequest request, CancellationToken token = default)
        => _ = await SendWithEndpointAsync(request, token);

    /// <summary>
    /// The endpoint is read before writing, so a missing endpoint sends nothing. The returned
    /// string is in the same IPv4-normalized form that inbound frames use as their source.
    /// </summary>
    internal async Task<string> SendWithEndpointAsync(ProtocolSendRequest request, CancellationToken token = default)
    {
        var stream = _stream ?? throw new InvalidOperationException("TCP not connected");
        if (!IsConnected) throw new InvalidOperationException("TCP not connected");
        var endpoint = RemoteEndpoint(stream.Socket) ?? throw new InvalidOperationException("TCP remote endpoint unavailable");
        await stream.WriteAsync(request.Payload, token);
        await stream.FlushAsync(token);
        OnMessage(request.Payload, endpoint, MessageDirection.Outbound);
        return endpoint;
    }

    /// <summary>
    /// The dual-mode socket reports an IPv4 peer as "[::ffff:127.0.0.1]:port"; inbound and
    /// outbound frames both name it in its IPv4 form, "127.0.0.1:port".
    /// </summary>
    private string? RemoteEndpoint(Socket? socket = null)
    {
        // A native IPv6 peer keeps its bracketed form, for example "[::1]:5000"; only IPv4-mapped
        // addresses are rewritten.
        if ((socket ?? _client?.Client)?.RemoteEndPoint is not System.Net.IPEndPoint remote) return null;
        return remote.Address.IsIPv4MappedToIPv6
            ? new System.Net.IPEndPoint(remote.Address.MapToIPv4(), remote.Port).ToString()
            : remote.ToString();
    }

    public override Task SubscribeAsync(string topic, int qos = 0, CancellationToken token = default)
        => throw new NotSupportedException("TCP does not support topic subscription");

    public override Task UnsubscribeAsync(string topic, int qos = 0, CancellationToken token = default)
        => throw new NotSupportedException("TCP does not support topic unsubscription");

    public override async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        await base.DisposeAsync();
    }

    /// <summary>
    /// Emits each segment up to and including '\n' and keeps the rest. For example, "ab\ncd" emits
    /// "ab\n" and keeps "cd", and a following "e\n" emits "cde\n". A '\r' before the newline stays
    /// part of the line.
    /// </summary>
    private void EmitCompleteLines(byte[] data)
    {
        _lineBuffer.AddRange(data);
        var start = 0;
        for (var i = 0; i < _lineBuffer.Count; i++)
        {
            if (_lineBuffer[i] != (byte)'\n') continue;
            var count = i - start + 1;
            var line = _lineBuffer.GetRange(start, count).ToArray();
            OnMessage(line, RemoteEndpoint(), MessageDirection.Inbound);
            start = i + 1;
        }
        if (start > 0) _lineBuffer.RemoveRange(0, start);
    }
}

/// <summary>
/// Connected here means a local port is bound and listening; there is no remote peer, and each send
/// chooses its target.
/// </summary>
public sealed class UdpProtocolConnection : ProtocolConnectionBase
{
    private UdpClient? _udp;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;

    public UdpProtocolConnection(ConnectionConfig config) : base(config) { }

    public override async Task ConnectAsync(CancellationToken token = default)
    {
        if (IsConnected) return;
        await SetStateAsync(SessionState.Connecting, "Binding local port...", token);
        try
        {
            _udp = new UdpClient(Config.UdpLocalPort) { EnableBroadcast = Config.UdpBroadcastEnabled };
            await SetStateAsync(SessionState.Connected, $"Listening on UDP:{Config.UdpLocalPort}", token);
            _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _receiveTask = Task.Run(() => ReceiveLoopAsync(_receiveCts.Token), _receiveCts.Token);
        }
        catch (Exception ex)
        {
            await SetStateAsync(SessionState.Faulted, "UDP init failed: " + ex.Message, token);
            await DisconnectAsync();
            throw;
        }
    }

    /// <summary>
    /// ConnectionReset is skipped so the loop keeps listening. On Windows, an ICMP port-unreachable
    /// from an earlier send surfaces on the next receive with that code.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        if (_udp is null) return;
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult res;
            try
            {
                res = await _udp.ReceiveAsync(token);
            }
            catch (OperationCanceledException) { break; }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
            catch { break; }
            // Formatted as address, colon, port with no brackets, so an IPv6 source appears as,
            // for example, "::1:9000".
            var remote = $"{res.RemoteEndPoint.Address}:{res.RemoteEndPoint.Port}";
            OnMessage(res.Buffer, remote, MessageDirection.Inbound);
        }
        if (!token.IsCancellationRequested)
            await SetStateAsync(SessionState.Disconnected, "UDP receive ended");
    }

    /// <summary>
    /// The loop is cancelled and the socket closed so a pending receive returns; errors are
    /// swallowed and the finally block always resets the fields and sets Disconnected.
    /// </summary>
    public override async Task DisconnectAsync()
    {
        try
        {
            _receiveCts?.Cancel();
            _udp?.Close();
            if (_receiveTask is not null)
            {
                try { await _receiveTask; }
                catch (OperationCanceledException) { }
            }
        }
        catch { }
        finally
        {
            _udp = null;
            _receiveCts?.Dispose();
            _receiveCts = null;
            _receiveTask = null;
            await SetStateAsync(SessionState.Disconnected, "Disconnected");
        }
    }

    public override async Task SendAsync(ProtocolSendRequest request, CancellationToken token = default)
        => _ = await SendWithEndpointAsync(request, token);

    internal async Task<string> SendWithEndpointAsync(ProtocolSendRequest request, CancellationToken token = default)
    {
        var udp = _udp ?? throw new InvalidOperationException("UDP not connected");
        if (!IsConnected) throw new InvalidOperationException("UDP not connected");
        var targetHost = string.IsNullOrWhiteSpace(request.Topic) ? Config.UdpTargetAddress : request.Topic!;
        var targetPort = Config.UdpTargetPort;
        if (!string.IsNullOrWhiteSpace(request.Topic)
            && !System.Net.IPAddress.TryParse(request.Topic, out _)
            && System.Net.IPEndPoint.TryParse(request.Topic, out var ipEndpoint))
        {
            targetHost = ipEndpoint.Address.ToString();
            targetPort = ipEndpoint.Port;
        }

        var addresses = System.Net.IPAddress.TryParse(targetHost, out var literal)
            ? new[] { literal }
            : await System.Net.Dns.GetHostAddressesAsync(targetHost, token);
        // Only an address of the socket's own family is used, so a host that resolves only to the
        // other family throws instead of sending.
        var address = addresses.FirstOrDefault(entry => entry.AddressFamily == udp.Client.AddressFamily)
            ?? throw new InvalidOperationException("Could not resolve UDP host for the socket address family: " + targetHost);
        var endpoint = new System.Net.IPEndPoint(address, targetPort);

        await udp.SendAsync(request.Payload, endpoint, token);
        var resolvedEndpoint = endpoint.ToString();
        OnMessage(request.Payload, resolvedEndpoint, MessageDirection.Outbound);
        return resolvedEndpoint;
    }

    public override Task SubscribeAsync(string topic, int qos = 0, CancellationToken token = default)
        => throw new NotSupportedException("UDP does not support topics");

    public override Task UnsubscribeAsync(string topic, int qos = 0, CancellationToken token = default)
        => throw new NotSupportedException("UDP does not support topics");

    public override async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        await base.DisposeAsync();
    }
}
