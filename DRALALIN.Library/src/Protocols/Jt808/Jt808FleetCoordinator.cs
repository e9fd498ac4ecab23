/*
 * Drives a simulated JT808 fleet. A start call tears down any previous run and clamps the options.
 * It then launches three kinds of task: a connector that opens terminals at a fixed rate, one
 * scheduler, and up to eight workers. Timed actions sit in a priority queue keyed by Stopwatch
 * timestamp; the scheduler moves each due action into a bounded channel, and workers perform it,
 * with heartbeat, location and summary queuing their own next run. Counters, drift samples and the
 * terminal map are shared by all tasks and read by Snapshot, which is published on state changes
 * and every 250 ms. Start and stop are serialized by one semaphore, while pause and resume only
 * flip a flag that workers check.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Jt808;

public sealed class Jt808FleetCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Serializes StartAsync and StopAsync so a start never overlaps a teardown; Pause and Resume
    /// don't take it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    /// <summary>
    /// Guards _schedule, because PriorityQueue is not thread-safe and Schedule is called from the
    /// connector, the scheduler and every worker.
    /// </summary>
    private readonly object _scheduleGate = new();
    /// <summary>
    /// Pending actions ordered by due Stopwatch timestamp, so TryPeek yields the earliest.
    /// </summary>
    private readonly PriorityQueue<ScheduledFleetAction, long> _schedule = new();
    /// <summary>
    /// Starts at zero so the scheduler blocks until the first Schedule call, which wakes it.
    /// </summary>
    private readonly SemaphoreSlim _scheduleSignal = new(0);
    /// <summary>
    /// Keyed by generated phone with ordinal comparison; TerminalSnapshot looks terminals up by
    /// this key.
    /// </summary>
    private readonly ConcurrentDictionary<string, FleetTerminal> _terminals = new(StringComparer.Ordinal);
    /// <summary>
    /// Dispatch lateness in milliseconds, trimmed by workers to the newest 10,000 and used for the
    /// 95th percentile in Snapshot.
    /// </summary>
    private readonly ConcurrentQueue<double> _driftSamples = new();
    private CancellationTokenSource? _cancellation;
    private Channel<ScheduledFleetAction>? _work;
    private Task? _scheduler;
    private Task? _connector;
    private Task[] _workers = Array.Empty<Task>();
    private Jt808FleetOptions _options = new();
    private string _status = "stopped";
    private bool _paused;
    /// <summary>
    /// Updated with Interlocked from several workers and read with Interlocked.Read in Snapshot.
    /// </summary>
    private long _sent;
    private long _acknowledged;
    private long _errors;
    private DateTimeOffset? _startedAt;
    public event EventHandler<Jt808FleetEvent>? EventRaised;

    /// <summary>
    /// Dispatches a command name to its handler; an unknown name throws EngineException rather than
    /// returning null.
    /// </summary>
    public async Task<object?> ExecuteAsync(string method, JsonElement parameters, CancellationToken token) => method switch
    {
        "jt808.fleet.start" => await StartAsync(parameters, token).ConfigureAwait(false),
        "jt808.fleet.pause" => Pause(),
        "jt808.fleet.resume" => Resume(),
        "jt808.fleet.stop" => await StopAndSnapshotAsync(token).ConfigureAwait(false),
        "jt808.fleet.get" => Snapshot(),
        "jt808.fleet.terminal.get" => TerminalSnapshot(parameters),
        _ => throw new EngineException("JT808_FLEET_METHOD_UNKNOWN", $"Unsupported fleet command: {method}")
    };

    public async Task<object> StartAsync(JsonElement parameters, CancellationToken token)
    {
        // Held for the whole start, so a concurrent stop waits until the new run's tasks and
        // channel exist.
        await _lifecycle.WaitAsync(token);
        try
        {
            // Tears down any previous run first, since the fields below are reused for each run.
            await StopCoreAsync().ConfigureAwait(false);
            _options = DRALALINJson.DeserializeStrict<Jt808FleetOptions>(parameters, "JT808 fleet options") ?? new Jt808FleetOptions();
            // A TerminalCount of 0 becomes 1 and 5000 becomes 1000; a 100 ms location interval
            // becomes 500 ms, and heartbeats are at least 5 s apart.
            _options.TerminalCount = Math.Clamp(_options.TerminalCount, 1, 1000);
            _options.LocationIntervalMs = Math.Max(500, _options.LocationIntervalMs);
            _options.HeartbeatSeconds = Math.Max(5, _options.HeartbeatSeconds);
            _options.ConnectPerSecond = Math.Clamp(_options.ConnectPerSecond, 1, 100);
            _cancellation = new CancellationTokenSource();
            // Bounded at 10,000 with Wait, so when workers fall behind the scheduler blocks in
            // WriteAsync instead of the channel growing; only the scheduler writes, several
            // workers read.
            _work = Channel.CreateBounded<ScheduledFleetAction>(new BoundedChannelOptions(10000) { FullMode = BoundedChannelFullMode.Wait, SingleWriter = true, SingleReader = false });
            _terminals.Clear();
            lock (_scheduleGate) _schedule.Clear();
            while (_driftSamples.TryDequeue(out _)) { }
            _sent = _acknowledged = _errors = 0;
            _paused = false;
            _status = "starting";
            _startedAt = RuntimeClock.LocalNow;
            // One worker per processor, capped at eight: a 16-core machine gets 8.
            int workerCount = Math.Clamp(Environment.ProcessorCount, 1, 8);
            _workers = Enumerable.Range(0, workerCount).Select(_ => WorkerAsync(_cancellation.Token)).ToArray();
            _scheduler = SchedulerAsync(_cancellation.Token);
            _connector = ConnectFleetAsync(_cancellation.Token);
            // Seeds the summary chain, which workers renew every 250 ms.
            Schedule(new("summary", null, Stopwatch.GetTimestamp()), TimeSpan.Zero);
            Publish("jt808.fleet.updated", null, Snapshot());
            return Snapshot();
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task StopAsync(CancellationToken token = default)
    {
        await _lifecycle.WaitAsync(token);
        try { await StopCoreAsync().ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    private async Task<object?> StopAndSnapshotAsync(CancellationToken token)
    {
        await StopAsync(token).ConfigureAwait(false);
        return Snapshot();
    }

    private object? Pause()
    {
        _paused = true;
        _status = "paused";
        Publish("jt808.fleet.updated", null, Snapshot());
        return Snapshot();
    }

    private object? Resume()
    {
        _paused = false;
        _status = "running";
        Publish("jt808.fleet.updated", null, Snapshot());
        return Snapshot();
    }

    private async Task ConnectFleetAsync(CancellationToken token)
    {
        // At the default 10 per second this is 100 ms between terminal attempts; at 100 per second
        // it is 10 ms.
        var cadence = TimeSpan.FromMilliseconds(1000.0 / _options.ConnectPerSecond);
        for (var index = 0; index < _options.TerminalCount && !token.IsCancellationRequested; index++)
        {
            var definition = CreateDefinition(index);
            var terminal = new FleetTerminal(definition);
            terminal.PacketReceived += OnPacketReceived;
            terminal.Faulted += OnTerminalFaulted;
            // Added before connecting, so a terminal that fails still appears in snapshots and can
            // be looked up.
            _terminals[definition.TerminalPhone] = terminal;
            try
            {
                await terminal.ConnectAsync(token).ConfigureAwait(false);
                await terminal.SendRegistrationAsync(token).ConfigureAwait(false);
                Schedule(new("heartbeat", terminal, Stopwatch.GetTimestamp()), TimeSpan.FromSeconds(_options.HeartbeatSeconds));
                Schedule(new("location", terminal, Stopwatch.GetTimestamp()), TimeSpan.FromMilliseconds(_options.LocationIntervalMs));
            }
            catch
            {
                // A failed connect or registration counts one error and hands the terminal to the
                // worker reconnect path three seconds later.
                Interlocked.Increment(ref _errors);
                Schedule(new("reconnect", terminal, Stopwatch.GetTimestamp()), TimeSpan.FromSeconds(3));
            }
            await Task.Delay(cadence, token).ConfigureAwait(false);
        }
        // Becomes running only after every terminal has been attempted. Cancellation throws from
        // the delay and skips this. A pause during connecting stays in force.
        _status = _paused ? "paused" : "running";
        Publish("jt808.fleet.updated", null, Snapshot());
    }

    private async Task SchedulerAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            ScheduledFleetAction? action = null;
            long due = 0;
            lock (_scheduleGate)
                if (_schedule.TryPeek(out var value, out due)) action = value;
            if (action is null) { await _scheduleSignal.WaitAsync(token).ConfigureAwait(false); continue; }
            // Time left until due; zero or negative means the action is due now.
            var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), due);
            if (wait > TimeSpan.Zero)
            {
                // Wakes early on a new Schedule call, because the new action may be due before the
                // one peeked. The continue peeks again rather than dispatching. A timed wait leaves
                // no waiter behind to swallow the next Schedule's signal.
                await _scheduleSignal.WaitAsync(wait, token).ConfigureAwait(false);
                continue;
            }
            // Removes the top entry now that it is due; the Count check keeps an emptied queue
            // from throwing.
            lock (_scheduleGate)
                if (_schedule.Count > 0) _schedule.Dequeue();
            // Awaits space in the bounded channel, so a backlog slows dispatch rather than
            // dropping actions.
            if (_work is not null) await _work.Writer.WriteAsync(action, token).ConfigureAwait(false);
        }
    }

    private async Task WorkerAsync(CancellationToken token)
    {
        // A null channel means the run was torn down before this worker started.
        if (_work is null) return;
        // Ends when StopCoreAsync completes the writer or cancels the token.
        await foreach (var action in _work.Reader.ReadAllAsync(token).ConfigureAwait(false))
        {
            // Lateness is now minus the due timestamp: an action due at T and read 3 ms later
            // records 3, and an early read records 0.
            var drift = Stopwatch.GetElapsedTime(action.DueTimestamp, Stopwatch.GetTimestamp()).TotalMilliseconds;
            _driftSamples.Enqueue(Math.Max(0, drift));
            while (_driftSamples.Count > 10000) _driftSamples.TryDequeue(out _);
            if (action.Kind == "summary")
            {
                Publish("jt808.fleet.updated", null, Snapshot());
                // Summary has no terminal and renews itself here rather than through Reschedule.
                Schedule(action with { DueTimestamp = Stopwatch.GetTimestamp() }, TimeSpan.FromMilliseconds(250));
                continue;
            }
            if (action.Terminal is not { } terminal) continue;
            try
            {
                // While paused, heartbeat and location skip the send but keep their chains alive;
                // reconnect still runs.
                if (_paused && action.Kind is "heartbeat" or "location") { Reschedule(action); continue; }
                switch (action.Kind)
                {
                    // Message 0x0002 with an empty body is the JT808 terminal heartbeat.
                    case "heartbeat": await terminal.SendAsync(0x0002, Array.Empty<byte>(), token).ConfigureAwait(false); Interlocked.Increment(ref _sent); break;
                    case "location": await terminal.SendLocationAsync(_options, token).ConfigureAwait(false); Interlocked.Increment(ref _sent); break;
                    case "reconnect":
                        // A failed heartbeat and location each queue a reconnect; the one that
                        // finds the terminal connected again has nothing left to do. A successful
                        // reconnect restarts the heartbeat and location chains instead of
                        // queuing itself again.
                        if (terminal.Connected) continue;
                        await terminal.ConnectAsync(token).ConfigureAwait(false);
                        await terminal.SendRegistrationAsync(token).ConfigureAwait(false);
                        Schedule(new("heartbeat", terminal, Stopwatch.GetTimestamp()), TimeSpan.FromSeconds(_options.HeartbeatSeconds));
                        Schedule(new("location", terminal, Stopwatch.GetTimestamp()), TimeSpan.FromMilliseconds(_options.LocationIntervalMs));
                        continue;
                }
                // Only heartbeat and location reach here, after a successful send.
                Reschedule(action);
            }
            catch
            {
                // A failed send or reconnect counts one error and queues a reconnect in three
                // seconds; a failed heartbeat or location chain stops here until that reconnect
                // restarts it.
                Interlocked.Increment(ref _errors);
                Schedule(new("reconnect", terminal, Stopwatch.GetTimestamp()), TimeSpan.FromSeconds(3));
            }
        }
    }

    /// <summary>
    /// The next run is measured from when this one finished, not from its old due time, so a slow
    /// send pushes later runs back instead of catching up.
    /// </summary>
    private void Reschedule(ScheduledFleetAction action) => Schedule(action with { DueTimestamp = Stopwatch.GetTimestamp() }, action.Kind switch
    {
        "heartbeat" => TimeSpan.FromSeconds(_options.HeartbeatSeconds),
        "location" => TimeSpan.FromMilliseconds(_options.LocationIntervalMs),
        "reconnect" => TimeSpan.FromSeconds(3),
        _ => TimeSpan.FromMilliseconds(250)
    });

    private void Schedule(ScheduledFleetAction action, TimeSpan delay)
    {
        // Converts the delay to Stopwatch ticks: with a 10,000,000 Hz frequency, 1.5 s adds
        // 15,000,000 to now.
        var due = Stopwatch.GetTimestamp() + (long)(delay.TotalSeconds * Stopwatch.Frequency);
        action = action with { DueTimestamp = due };
        lock (_scheduleGate) _schedule.Enqueue(action, due);
        // Releases only when no permit is waiting, so repeated calls don't stack up permits that
        // would make the scheduler loop without sleeping.
        if (_scheduleSignal.CurrentCount == 0) _scheduleSignal.Release();
    }

    private void OnPacketReceived(FleetTerminal terminal, Jt808Packet packet)
    {
        // 0x8001 is the JT808 platform general response; the length check requires its five-byte
        // body of reply serial, reply ID and result.
        if (packet.MessageId == 0x8001 && packet.Body.Length >= 5)
        {
            // Bytes 2 and 3 hold the ID of the answered message; 2 matches the heartbeat sent by
            // workers and 0x0200 is the location report, so only those replies are counted.
            var result = BinaryPrimitives.ReadUInt16BigEndian(packet.Body.AsSpan(2, 2));
            if (result is 2 or 0x0200) Interlocked.Increment(ref _acknowledged);
        }
    }

    private void OnTerminalFaulted(FleetTerminal terminal, Exception exception)
    {
        Interlocked.Increment(ref _errors);
        // Raised synchronously on whichever thread reported the fault.
        Publish("jt808.fleet.terminal.error", terminal.Phone, new { terminal = terminal.Snapshot(), error = exception.Message });
    }

    private object TerminalSnapshot(JsonElement parameters)
    {
        // A missing or null terminalId becomes an empty key, which is not found and throws.
        var id = parameters.TryGetProperty("terminalId", out var value) ? value.GetString() ?? string.Empty : string.Empty;
        return _terminals.TryGetValue(id, out var terminal) ? terminal.Snapshot() : throw new EngineException("JT808_FLEET_TERMINAL_NOT_FOUND", $"Terminal not found: {id}");
    }

    private object Snapshot()
    {
        var terminals = _terminals.Values.ToList();
        var drift = _driftSamples.ToArray();
        Array.Sort(drift);
        // Nearest-rank 95th percentile: with 20 sorted samples, ceil(19) - 1 selects index 18;
        // with one sample, index 0.
        var p95 = drift.Length == 0 ? 0 : drift[(int)Math.Min(drift.Length - 1, Math.Ceiling(drift.Length * 0.95) - 1)];
        return new
        {
            status = _status,
            paused = _paused,
            config = _options.TerminalCount,
            created = terminals.Count,
            connected = terminals.Count(x => x.Connected),
            registered = terminals.Count(x => x.Registered),
            authenticated = terminals.Count(x => x.Authenticated),
            sent = Interlocked.Read(ref _sent),
            acknowledged = Interlocked.Read(ref _acknowledged),
            errors = Interlocked.Read(ref _errors),
            driftP95Ms = Math.Round(p95, 2),
            startedAt = _startedAt,
            elapsedSeconds = _startedAt is null ? 0 : (RuntimeClock.LocalNow - _startedAt.Value).TotalSeconds,
            options = _options
        };
    }

    private SessionDefinition CreateDefinition(int index)
    {
        // Only the digit count of BasePhone is used, as the zero-padded width of each generated
        // phone.
        var raw = new string(_options.BasePhone.Where(char.IsDigit).ToArray());
        var basePhone = long.TryParse(_options.BasePhone, out var value) ? value : 18900000000L;
        // With the default 018900000000 the width is 12, and index 3 gives 018900000003; a
        // BasePhone that fails long parsing falls back to 18900000000.
        var phone = (basePhone + index).ToString($"D{Math.Max(1, raw.Length)}");
        return new SessionDefinition
        {
            Name = $"Fleet-{index + 1:000}",
            Protocol = "JT808",
            Host = _options.Host,
            Port = _options.Port,
            TimeoutMs = _options.ConnectTimeoutMs,
            JtVersion = _options.Version,
            TerminalPhone = phone,
            AuthCode = _options.AuthCode,
            ManufacturerId = _options.ManufacturerId,
            TerminalModel = _options.TerminalModel,
            TerminalId = $"LP{index + 1:00000}",
            PlateNumber = $"LP{index + 1:00000}",
            HeartbeatSeconds = _options.HeartbeatSeconds
        };
    }

    private async Task StopCoreAsync()
    {
        // Exchange lets only one caller claim the token source; null means no run is active, so
        // only the status is set.
        var cts = Interlocked.Exchange(ref _cancellation, null);
        if (cts is null) { _status = "stopped"; return; }
        cts.Cancel();
        // Completing the writer lets each worker's ReadAllAsync finish.
        _work?.Writer.TryComplete();
        var tasks = new[] { _scheduler, _connector }.Where(x => x is not null).Cast<Task>().Concat(_workers).ToArray();
        // Waits at most five seconds; any exception, including task cancellation and the timeout,
        // is swallowed so teardown still disposes terminals.
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch { }
        foreach (var terminal in _terminals.Values) await terminal.DisposeAsync().ConfigureAwait(false);
        _terminals.Clear();
        cts.Dispose();
        _scheduler = _connector = null;
        _workers = Array.Empty<Task>();
        _work = null;
        _paused = false;
        _status = "stopped";
        // This final snapshot shows no terminals because the map was just cleared.
        Publish("jt808.fleet.updated", null, Snapshot());
    }

    private void Publish(string name, string? terminalId, object? data) => EventRaised?.Invoke(this, new Jt808FleetEvent(name, terminalId, data));

    /// <summary>
    /// Stops any run before disposing both semaphores, since StopAsync itself needs _lifecycle.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _lifecycle.Dispose();
        _scheduleSignal.Dispose();
    }

    /// <summary>
    /// Kind selects the worker branch; Terminal is null only for summary actions.
    /// </summary>
    private sealed record ScheduledFleetAction(string Kind, FleetTerminal? Terminal, long DueTimestamp);
}

/// <summary>
/// Start parameters deserialized strictly by StartAsync, which then clamps the count, intervals and
/// connect rate; a null deserialization result takes every default below.
/// </summary>
public sealed class Jt808FleetOptions
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 808;
    public string Version { get; set; } = "2019";
    public int TerminalCount { get; set; } = 100;
    /// <summary>
    /// Its digit count sets the width of every generated phone number.
    /// </summary>
    public string BasePhone { get; set; } = "018900000000";
    public string AuthCode { get; set; } = string.Empty;
    public string ManufacturerId { get; set; } = "LNKPL";
    public string TerminalModel { get; set; } = "LP-808";
    public int ConnectTimeoutMs { get; set; } = 5000;
    public int ConnectPerSecond { get; set; } = 10;
    public int HeartbeatSeconds { get; set; } = 30;
    public int LocationIntervalMs { get; set; } = 1000;
    public double StartLatitude { get; set; } = 39.9086;
    public double StartLongitude { get; set; } = 116.3974;
    public double SpeedKph { get; set; } = 60;
}
