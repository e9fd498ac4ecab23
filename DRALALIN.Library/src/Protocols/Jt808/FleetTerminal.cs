/*
 * Simulates one JT808 terminal over TCP. ConnectAsync opens the socket and starts a background
 * receive loop. Callers then send registration and location reports through SendAsync, which
 * frames each body and serializes writes behind a one-slot gate. The loop cuts incoming bytes into
 * 0x7e-delimited frames and decodes them. HandlePacketAsync answers a successful registration
 * reply with authentication, marks the terminal authenticated when that authentication is
 * acknowledged, and gives other platform messages a common response.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Jt808;

internal sealed class FleetTerminal : IAsyncDisposable
{
    private readonly SessionDefinition _definition;
    /// <summary>
    /// The loop's automatic replies and callers' sends share this gate, so whole frames are never
    /// interleaved on the stream.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    private ushort _sequence;
    private int _locationIndex;
    private long _sent;
    private long _received;

    public FleetTerminal(SessionDefinition definition) => _definition = definition;

    public string Phone => _definition.TerminalPhone;
    public bool Connected => _client?.Connected == true;
    public bool Registered { get; private set; }
    public bool Authenticated { get; private set; }
    public string? LastError { get; private set; }
    public long Sent => Interlocked.Read(ref _sent);
    public long Received => Interlocked.Read(ref _received);

    public event Action<FleetTerminal, Jt808Packet>? PacketReceived;
    public event Action<FleetTerminal, Exception>? Faulted;

    public async Task ConnectAsync(CancellationToken token)
    {
        if (Connected)
        {
            return;
        }

        // Tears down any stale connection and clears Registered and Authenticated before a fresh
        // socket is opened.
        await DisposeConnectionAsync();
        _client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The connect timeout is at least 500 ms, so a TimeoutMs of 200 still waits 500 ms.
        timeout.CancelAfter(Math.Max(500, _definition.TimeoutMs));
        await _client.ConnectAsync(_definition.Host, _definition.Port, timeout.Token);
        _stream = _client.GetStream();
        // The loop gets its own linked source, so DisposeConnectionAsync can stop it without
        // cancelling the caller's token.
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(token);
        _receiveTask = ReceiveLoopAsync(_receiveCts.Token);
        LastError = null;
    }

    public Task SendRegistrationAsync(CancellationToken token)
        => SendAsync(0x0100, Jt808Codec.BuildRegistrationBody(_definition), token);

    public Task SendLocationAsync(Jt808FleetOptions options, CancellationToken token)
    {
        // Each report moves the position along a diagonal. For example, index 3 gives
        // StartLatitude + 0.00003 and Direction 3, and Direction wraps after 359.
        var index = Interlocked.Increment(ref _locationIndex);
        var location = new Jt808Location
        {
            Latitude = options.StartLatitude + index * 0.00001D,
            Longitude = options.StartLongitude + index * 0.00001D,
            SpeedKph = options.SpeedKph,
            Direction = index % 360,
            Time = RuntimeClock.LocalNow
        };
        return SendAsync(0x0200, Jt808Codec.BuildLocationBody(location), token);
    }

    public async Task SendAsync(ushort messageId, byte[] body, CancellationToken token)
    {
        if (_stream is null)
        {
            throw new IOException("JT808 fleet terminal is disconnected.");
        }

        // The sequence wraps from 65535 to 0 instead of throwing.
        var sequence = unchecked(++_sequence);
        var frame = Jt808Codec.Encode(messageId, sequence, _definition.TerminalPhone, _definition.JtVersion, body);
        await _sendGate.WaitAsync(token);
        try
        {
            await _stream.WriteAsync(frame, token);
        }
        finally
        {
            _sendGate.Release();
        }
        // The counter is incremented only after the write completes without an exception.
        Interlocked.Increment(ref _sent);
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        var buffer = new byte[8192];
        var pending = new List<byte>();
        try
        {
            while (!token.IsCancellationRequested && _stream is not null)
            {
                var count = await _stream.ReadAsync(buffer, token);
                if (count == 0)
                {
                    throw new IOException("JT808 platform closed the connection.");
                }
                // Bytes accumulate across reads, so a frame split over two reads stays in pending
                // until its closing 0x7e arrives.
                pending.AddRange(buffer.AsSpan(0, count).ToArray());
                while (TryTakeFrame(pending, out var frame))
                {
                    var packet = Jt808Codec.Decode(frame);
                    Interlocked.Increment(ref _received);
                    // Handling runs before subscribers are notified, so they already see the
                    // updated Registered and Authenticated flags.
                    await HandlePacketAsync(packet, token);
                    PacketReceived?.Invoke(this, packet);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any failure other than cancellation, including the peer closing the socket, ends the
            // loop and is reported once.
            LastError = ex.Message;
            Faulted?.Invoke(this, ex);
        }
    }

    private async Task HandlePacketAsync(Jt808Packet packet, CancellationToken token)
    {
        if (packet.MessageId == 0x8100 && packet.Body.Length >= 3)
        {
            // Body byte 2 is the result, and only 0 counts as registered. Any bytes after it are
            // used as the authentication code; otherwise the configured AuthCode is sent.
            Registered = packet.Body[2] == 0;
            if (Registered)
            {
                var auth = packet.Body.Length > 3
                    ? packet.Body[3..]
                    : System.Text.Encoding.UTF8.GetBytes(_definition.AuthCode);
                await SendAsync(0x0102, auth, token);
            }
            return;
        }
        if (packet.MessageId == 0x8001 && packet.Body.Length >= 5)
        {
            // Bytes 2–3 hold the replied message id and byte 4 holds the result, so only an
            // acknowledgement of 0x0102 with result 0 authenticates.
            if (BinaryPrimitives.ReadUInt16BigEndian(packet.Body.AsSpan(2, 2)) == 0x0102 && packet.Body[4] == 0)
            {
                Authenticated = true;
            }
            return;
        }
        // Any other message with the high bit set gets a success response that echoes its sequence
        // and id.
        if ((packet.MessageId & 0x8000) != 0)
        {
            await SendAsync(0x0001, Jt808Codec.BuildTerminalCommonResponse(packet.Sequence, packet.MessageId, Jt808Result.Success), token);
        }
    }

    public object Snapshot() => new
    {
        phone = Phone,
        connected = Connected,
        registered = Registered,
        authenticated = Authenticated,
        sent = Sent,
        received = Received,
        lastError = LastError
    };

    /// <summary>
    /// Drops bytes before the first 0x7e and clears everything if no 0x7e exists. Two adjacent
    /// markers drop the first one and retry. For example, [01 7e 7e 30 7e] yields frame [7e 30 7e]
    /// and leaves pending empty.
    /// </summary>
    internal static bool TryTakeFrame(List<byte> pending, out byte[] frame)
    {
        frame = [];
        var start = pending.IndexOf(0x7e);
        if (start < 0)
        {
            pending.Clear();
            return false;
        }
        if (start > 0)
        {
            pending.RemoveRange(0, start);
        }
        var end = pending.IndexOf(0x7e, 1);
        if (end < 0)
        {
            return false;
        }
        if (end == 1)
        {
            pending.RemoveAt(0);
            return TryTakeFrame(pending, out frame);
        }
        frame = pending.GetRange(0, end + 1).ToArray();
        pending.RemoveRange(0, end + 1);
        return true;
    }

    private async Task DisposeConnectionAsync()
    {
        // Cancelling and then disposing the stream unblocks a pending read. The loop is awaited,
        // with its exception ignored, before its token source is disposed.
        var cts = Interlocked.Exchange(ref _receiveCts, null);
        cts?.Cancel();
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
        if (_receiveTask is not null)
        {
            try { await _receiveTask; } catch { }
        }
        _receiveTask = null;
        cts?.Dispose();
        Registered = false;
        Authenticated = false;
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeConnectionAsync();
        // The gate is disposed only after the loop has finished, so no automatic reply can still
        // be waiting on it.
        _sendGate.Dispose();
    }
}
