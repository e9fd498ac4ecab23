/*
 * Buffers the log records of one scenario run so that steps can wait for a frame from a given
 * session, and each frame is handed out at most once. Append adds records and wakes waiters.
 * BeginCommand marks where a new command starts for a session. WaitAsync searches the unconsumed
 * records after that mark, and otherwise sleeps until the next change. All state sits behind one
 * lock. An overflow or ambiguity is stored as a failure and thrown to every later caller, not at
 * the append that caused it. Disposing clears everything and wakes waiters so they stop.
 */
using DRALALIN.Engine;
namespace DRALALIN.Automation;

/// <summary>Bounded per-run session evidence; a consuming capture marks the selected packet as consumed.</summary>
public sealed class ScenarioMessageInbox : IDisposable {
    public const int Capacity = 2048;
    public const long ByteCapacity = 8L * 1024 * 1024;
    private readonly object _gate = new();
    private readonly TimeProvider _clock;
    private readonly List<Entry> _entries = [];
    private readonly Dictionary<string, long> _commandBoundaries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _commandTimes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> _baselineLogIds = new(StringComparer.Ordinal);
    private readonly List<UniqueCapture> _uniqueCaptures = [];
    private TaskCompletionSource _changed = Signal();
    /// <summary>
    /// Sequences start at 1, so a boundary of 0 admits every entry.
    /// </summary>
    private long _sequence; private long _bytes; private EngineException? _failure; private bool _disposed;

    public ScenarioMessageInbox() : this(RuntimeClock.System) { }
    internal ScenarioMessageInbox(TimeProvider clock) => _clock = clock;

    public void Append(LogRecord log) {
        lock (_gate) {
            // Once a failure is recorded, further records are dropped, because the run can no
            // longer be shown to be complete.
            if (_disposed || _failure is not null) return;
            if (_entries.Count >= Capacity || _bytes + log.PayloadBytes.Length > ByteCapacity) {
                _failure = new EngineException("SCENARIO_MESSAGE_BUFFER_OVERFLOW", $"Run exceeded {Capacity} frames or {ByteCapacity} bytes; evidence is incomplete.");
            } else {
                _entries.Add(new Entry(++_sequence, log)); _bytes += log.PayloadBytes.Length;
                // A later frame in the same session that the same predicate also matches makes the
                // earlier unique choice doubtful, so the run is failed.
                if (_uniqueCaptures.Any(capture => capture.SessionId == log.SessionId && log.Timestamp >= capture.StartedAt && capture.Matches(log)))
                    _failure = new EngineException("MESSAGE_CAPTURE_AMBIGUOUS", "Another frame matches the captured command; external command correlation is required.");
            }
            Wake();
        }
    }
    public void BeginCommand(string sessionId) {
        // Records the current sequence as the point after which WaitAsync will look, and the
        // command start time used by unique matching. It also forgets earlier unique captures for
        // the session.
        lock (_gate) { ThrowIfUnavailable(); _commandBoundaries[sessionId] = _sequence; _commandTimes[sessionId] = _clock.GetLocalNow(); _baselineLogIds[sessionId] = _entries.LastOrDefault(entry => entry.Log.SessionId == sessionId)?.Log.Id; _uniqueCaptures.RemoveAll(capture => capture.SessionId == sessionId); }
    }
    public IReadOnlyList<LogRecord> Snapshot() { lock (_gate) return _entries.Select(entry => entry.Log).ToArray(); }
    public void VerifyComplete() { lock (_gate) ThrowIfUnavailable(); }
    public object CommandBaseline(string sessionId) {
        lock (_gate) return new {
            sessionId,
            boundary = _commandBoundaries.GetValueOrDefault(sessionId),
            commandTime = _commandTimes.GetValueOrDefault(sessionId),
            lastLogId = _baselineLogIds.GetValueOrDefault(sessionId)
        };
    }

    public async Task<LogRecord> WaitAsync(string sessionId, Func<LogRecord, bool> matches, bool futureOnly, CancellationToken token, bool unique = false) {
        // futureOnly ignores frames already buffered and looks only past the current sequence.
        long start; lock (_gate) start = futureOnly ? _sequence : _commandBoundaries.GetValueOrDefault(sessionId);
        while (true) {
            Task wait;
            lock (_gate) {
                ThrowIfUnavailable();
                // Re-read on every pass, so a later BeginCommand moves the search window forward.
                start = Math.Max(start, _commandBoundaries.GetValueOrDefault(sessionId));
                var startedAt = _commandTimes.GetValueOrDefault(sessionId);
                // Unique matching also requires the frame to be timestamped no earlier than the
                // command start.
                var matches_ = _entries.Where(value => !value.Consumed && value.Sequence > start && value.Log.SessionId == sessionId && (!unique || value.Log.Timestamp >= startedAt) && matches(value.Log)).ToArray();
                if (unique && matches_.Length > 1) { _failure = new EngineException("MESSAGE_CAPTURE_AMBIGUOUS", "Multiple frames match the current command; refusing to choose one."); Wake(); throw _failure; }
                if (matches_.FirstOrDefault() is { } match) {
                    match.Consumed = true;
                    if (unique) _uniqueCaptures.Add(new UniqueCapture(sessionId, startedAt, matches));
                    return match.Log;
                }
                // The signal is taken inside the lock, so any Append after the search completes
                // this task and the wakeup cannot be missed.
                wait = _changed.Task;
            }
            await wait.WaitAsync(token);
        }
    }
    public void Dispose() { lock (_gate) { _disposed = true; _entries.Clear(); _bytes = 0; _commandBoundaries.Clear(); _commandTimes.Clear(); _baselineLogIds.Clear(); _uniqueCaptures.Clear(); Wake(); } }
    private void ThrowIfUnavailable() { if (_failure is not null) throw _failure; ObjectDisposedException.ThrowIf(_disposed, this); }
    /// <summary>
    /// The old signal is completed after it is replaced. Continuations run asynchronously, so
    /// waiters do not resume inside the lock.
    /// </summary>
    private void Wake() { var previous = _changed; _changed = Signal(); previous.TrySetResult(); }
    private static TaskCompletionSource Signal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    private sealed class Entry(long sequence, LogRecord log) { public long Sequence { get; } = sequence; public LogRecord Log { get; } = log; public bool Consumed { get; set; } }
    private sealed record UniqueCapture(string SessionId, DateTimeOffset StartedAt, Func<LogRecord, bool> Matches);
}
