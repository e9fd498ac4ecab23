/*
 * Routes named method calls with JSON parameters to session runtimes, session groups, stored logs,
 * resources, automation and fleet services, and reports resulting changes as numbered EngineEvents
 * through Publish. InitializeAsync must run first: it loads groups and session definitions from
 * SqliteStore, imports a legacy sessions file once, builds one runtime per definition and wires
 * each runtime's snapshot and message events into Publish and PersistMessageAsync. Session and
 * group changes run one at a time behind _sessionMutationGate, and several of them undo their
 * in-memory changes when a store write fails. Sessions in the system-ungrouped group expire 30
 * minutes after entering it and are removed by a one-shot timer or by a due check at the start of
 * ExecuteAsync. Ephemeral sessions are never stored, and their logs stay in memory.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using DRALALIN.Automation;
using DRALALIN.Infrastructure;
using DRALALIN.Models;
using DRALALIN.Protocols.Modbus;
using DRALALIN.Protocols.Jt808;
using DRALALIN.Resources;

namespace DRALALIN.Engine;

public sealed class SessionEngine : IAsyncDisposable
{
  /// <summary>
  /// The store metadata key and value that mark the legacy sessions import as done. InitializeAsync
  /// retries the import until it succeeds once or until the store already holds sessions.
  /// </summary>
  private const string LegacyMigrationMetadataKey = "legacy.sessions.migration";
  private const string LegacyMigrationCompleted = "completed";

  public event EventHandler<EngineEvent>? EventRaised;

  /// <summary>
  /// Live runtimes keyed by session id. Keys are compared ordinally, so ids that differ only in
  /// case are distinct sessions.
  /// </summary>
  private readonly ConcurrentDictionary<string, ISessionRuntime> _sessions = new(StringComparer.Ordinal);
  private readonly ConcurrentDictionary<string, SessionGroup> _groups = new(StringComparer.Ordinal);
  /// <summary>
  /// Used as a set: the byte value written is always 0 and is never read. Membership means the
  /// session is not stored, so its definition is not written and its logs go to _ephemeralLogs
  /// instead of the store.
  /// </summary>
  private readonly ConcurrentDictionary<string, byte> _ephemeralSessionIds = new(StringComparer.Ordinal);
  /// <summary>
  /// In-memory log history for ephemeral sessions, one queue per session id. PersistMessageAsync
  /// trims each queue to the newest 5000 records, and the queue is dropped when the session is
  /// deleted.
  /// </summary>
  private readonly ConcurrentDictionary<string, ConcurrentQueue<LogRecord>> _ephemeralLogs = new(StringComparer.Ordinal);
  private readonly SqliteStore _store = new();
  /// <summary>
  /// Serializes InitializeAsync so two concurrent callers cannot both load the store.
  /// _sessionMutationGate separately serializes session and group changes and the retention
  /// cleanup.
  /// </summary>
  private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
  private readonly SemaphoreSlim _sessionMutationGate = new(1, 1);
  private readonly TimeProvider _timeProvider;
  /// <summary>
  /// One-shot timer that removes expired ungrouped sessions. InitializeAsync creates it disarmed,
  /// and ScheduleRetentionCleanup re-arms it whenever deadlines may have changed.
  /// </summary>
  private ITimer? _retentionTimer;
  private readonly CodexIntegrationService _codex = new();
  private readonly ProtocolObservationRegistry _observations = new();
  private readonly ResourceStore _resources = new();
  private readonly Jt808FleetCoordinator _fleet = new();
  private ScenarioRunner? _automation;
  private DeviceAgentCoordinator? _deviceAgents;
  /// <summary>
  /// Source of EngineEvent sequence numbers. Publish increments it atomically, so events keep a
  /// total order even when they come from several threads.
  /// </summary>
  private long _sequence;
  /// <summary>
  /// How long a session may stay in system-ungrouped before the cleanup deletes it.
  /// </summary>
  private static readonly TimeSpan UngroupedRetention = TimeSpan.FromMinutes(30);
  /// <summary>
  /// UTC tick count at which the next retention check is due; long.MaxValue means none is pending.
  /// ScheduleRetentionCleanup writes it with Volatile.Write and ExecuteAsync reads it, running the
  /// cleanup inline once that time has passed, so expiry still happens when the timer callback is
  /// late.
  /// </summary>
  private long _nextRetentionCheckTicks = long.MaxValue;
  private bool _initialized;
  /// <summary>
  /// Volatile because timer callbacks and cleanup tasks read it on other threads while DisposeAsync
  /// sets it.
  /// </summary>
  private volatile bool _disposed;

  public SessionEngine() : this(RuntimeClock.System)
  {
  }

  public SessionEngine(TimeProvider timeProvider)
  {
    // A null provider falls back to the system clock, so _timeProvider is never null.
    _timeProvider = timeProvider ?? RuntimeClock.System;
  }

  internal TimeProvider Clock => _timeProvider;

  /// <summary>
  /// Idempotent: a second call waits for the gate and then returns at once. The order of steps
  /// matters. Groups load before sessions because NormalizeSessionMetadata needs them. _initialized
  /// is set before the first cleanup because CleanupExpiredUngroupedSessionsAsync returns
  /// immediately on an uninitialized engine.
  /// </summary>
  public async Task InitializeAsync(CancellationToken token = default)
  {
    await _lifecycleGate.WaitAsync(token);
    try
    {
      if (_initialized)
      {
        return;
      }

      await _store.InitializeAsync(token);
      // Clears groups left over from an earlier attempt that failed before _initialized was set,
      // so the map mirrors the store.
      _groups.Clear();
      foreach (var group in await _store.LoadGroupsAsync(token))
      {
        _groups[group.Id] = group;
      }

      var definitions = await _store.LoadSessionsAsync(token);
      var legacyMigrationComplete = string.Equals(
        await _store.GetMetadataAsync(LegacyMigrationMetadataKey, token),
        LegacyMigrationCompleted,
        StringComparison.Ordinal);

      // With no marker in the store, an empty store tries the legacy file, while a store that
      // already holds sessions is treated as migrated. The marker is written only after a
      // completed migration, so a failed import is tried again at the next start.
      if (!legacyMigrationComplete)
      {
        if (definitions.Count == 0)
        {
          var migration = await MigrateLegacySessionsAsync(token);
          definitions = migration.Definitions;
          legacyMigrationComplete = migration.Completed;
        }
        else
        {
          legacyMigrationComplete = true;
        }

        if (legacyMigrationComplete)
        {
          await _store.SetMetadataAsync(LegacyMigrationMetadataKey, LegacyMigrationCompleted, token);
        }
      }

      foreach (var definition in definitions)
      {
        // Each loaded definition gets a known group. Unknown ids fall back to system-ungrouped,
        // which must be among the loaded groups or the indexer throws. Ungrouped definitions also
        // get a deadline; an existing deadline is kept, so restarts do not extend it.
        NormalizeSessionMetadata(definition);
        EnsureUngroupedRetentionDeadline(definition);
      }

      if (definitions.Count > 0)
      {
        // Writes the normalized definitions back in one atomic save, so group fixes and new
        // deadlines survive a restart. Ephemeral definitions are left out.
        await _store.SaveSessionsAtomicAsync(definitions.Where(definition => !definition.IsEphemeral).ToList(), token);
      }

      foreach (var definition in definitions)
      {
        ISessionRuntime runtime;
        // A definition whose runtime fails with an EngineException is kept as an
        // InvalidSessionRuntime. One bad session therefore does not stop startup, and it still
        // appears in snapshots and can be deleted. Other exception types abort initialization.
        try
        {
          runtime = CreateRuntime(definition);
        }
        catch (EngineException exception)
        {
          runtime = new InvalidSessionRuntime(definition, exception, _timeProvider);
        }

        AddRuntime(runtime);
      }

      await _resources.InitializeAsync(token);
      await _resources.SyncSessionsAsync(definitions, token);
      _initialized = true;
      // The timer starts disarmed, with infinite due time and period. ScheduleRetentionCleanup
      // later arms it for the earliest deadline, one shot at a time.
      _retentionTimer = _timeProvider.CreateTimer(
        static state => ((SessionEngine)state!).OnRetentionTimer(),
        this,
        Timeout.InfiniteTimeSpan,
        Timeout.InfiniteTimeSpan);
      // Removes sessions whose deadline passed while the engine was not running. This runs before
      // automation is created.
      await CleanupExpiredUngroupedSessionsAsync();

      _automation = new ScenarioRunner(this);
      _automation.EventRaised += OnAutomationEvent;
      _deviceAgents = new DeviceAgentCoordinator(this);
      _fleet.EventRaised += OnFleetEvent;
      await _automation.InitializeAsync(token);
      // Arms the timer for the earliest remaining deadline once setup is complete.
      ScheduleRetentionCleanup();
    }
    finally
    {
      _lifecycleGate.Release();
    }
  }

  /// <summary>
  /// Single entry point for client methods. EnsureInitialized and RpcParameterValidator run first,
  /// then any due retention check, and then the method name selects a handler in the switch. Names
  /// not in the switch go to the device agent coordinator when they start with "device.agent."; any
  /// other name goes to the runtime of the session named by "sessionId", so an unknown method
  /// without a session id fails with SESSION_ID_REQUIRED.
  /// </summary>
  public async Task<object?> ExecuteAsync(string method, JsonElement parameters, CancellationToken token = default)
  {
    EnsureInitialized();
    RpcParameterValidator.Validate(method, parameters);
    var now = _timeProvider.GetUtcNow();
    // Backs up the timer: if the scheduled deadline has passed, expired sessions are removed
    // before this method is handled.
    if (now.UtcTicks >= Volatile.Read(ref _nextRetentionCheckTicks))
    {
      await CleanupExpiredUngroupedSessionsAsync();
    }

    switch (method)
    {
      case "app.initialize":
        // Falls back to "1.0.0" when the assembly carries no version.
        var appVersion = typeof(SessionEngine).Assembly.GetName().Version?.ToString() ?? "1.0.0";
        var supportedProtocols = new[]
        {
          "MQTT",
          "TCP",
          "UDP",
          "HTTP",
          "ModbusTCP",
          "ModbusRTU/TCP",
          "ModbusRTU/MQTT",
          "JT808/2013",
          "JT808/2019",
          "Automation/YAML-v2",
          "Automation/MCP",
          "Automation/CLI",
          "Automation/ProtocolAssertions",
          "JT808/Fleet-100",
          "IEC104/Outstation"};
        var plannedProtocols = new[] { "DLT645_1997", "DLT645_2007", "IEC104" };
        var groups = GetGroups();
        var snapshots = GetSnapshots();
        // The snapshot includes the 500 newest stored logs. Ephemeral session logs are kept only
        // in memory and are not included.
        var recentLogs = await _store.QueryLogsAsync(500, token: token);
        var resources = await _resources.SnapshotAsync(token);
        return new
        {
          version = appVersion,
          supported = supportedProtocols,
          planned = plannedProtocols,
          groups,
          sessions = snapshots,
          logs = recentLogs,
          resources
        };

      case "app.getDiagnostics":
        return new
        {
          dataPath = AppPaths.DataDirectory,
          database = AppPaths.DatabasePath,
          crashPath = AppPaths.DiagnosticsDirectory,
          runtime = _sessions.Count
        };

      case "app.shutdown":
        // Stops the fleet before disconnecting sessions. The session runtimes stay registered, so
        // the engine still needs DisposeAsync.
        await _fleet.StopAsync(token);
        await DisconnectAllAsync(token);
        return new { ok = true };

      case "session.list":
        return GetSnapshots();
      case "session.group.list":
        return GetGroups();
      case "session.group.create":
        return await CreateSessionGroupAsync(parameters, token);
      case "session.group.update":
        return await UpdateSessionGroupAsync(parameters, token);
      case "session.group.delete":
        return await DeleteSessionGroupAsync(parameters, token);
      case "session.group.assign":
        return await AssignSessionGroupAsync(parameters, token);
      case "session.setPinned":
        return await SetSessionPinnedAsync(parameters, token);
      case "session.getDefinition":
        {
          // The definition is copied before Password is cleared, so the live runtime keeps its
          // password. UpdateSessionAsync restores the stored password when a client sends this
          // definition back without one.
          var definition = CloneDefinition(GetRuntime(parameters).Definition);
          definition.Password = null;
          return definition;
        }
      case "session.create":
        return await CreateSessionAsync(parameters, token);
      case "session.duplicate":
        return await DuplicateSessionAsync(GetSessionId(parameters), token);
      case "session.update":
        return await UpdateSessionAsync(parameters, token);
      case "modbus.thingModels.get":
        return new { options = GetModbusThingModelRuntime(parameters).GetThingModels() };
      case "modbus.thingModels.save":
        return await SaveModbusThingModelsAsync(parameters, token);
      case "modbus.thingModels.setValue":
        var thingModelRuntime = GetModbusThingModelRuntime(parameters);
        var identifier = parameters.GetProperty("identifier").GetString();
        if (string.IsNullOrWhiteSpace(identifier))
        {
          throw new EngineException("REQUEST_INVALID", "物模型标识符不能为空。");
        }

        thingModelRuntime.SetThingModelValue(identifier, parameters.GetProperty("value").Clone());
        return new { options = thingModelRuntime.GetThingModels() };
      case "session.delete":
        return await DeleteSessionAsync(GetSessionId(parameters), token);
      case "session.connect":
        await GetRuntime(parameters).ConnectAsync(token);
        // The snapshot is read after the awaited connect, so it reflects the state afterwards.
        return GetRuntime(parameters).Snapshot;
      case "session.disconnect":
        await GetRuntime(parameters).DisconnectAsync(token);
        return GetRuntime(parameters).Snapshot;
      case "session.reconnect":
        // Disconnects and reconnects one runtime instance. A failure in either step reaches the
        // caller, unlike in session.reconnectAll.
        var reconnectTarget = GetRuntime(parameters);
        await reconnectTarget.DisconnectAsync(token);
        await reconnectTarget.ConnectAsync(token);
        return reconnectTarget.Snapshot;
      case "session.reconnectAll":
        // Best effort: a failure on one session is written to diagnostics and the loop moves on.
        // The result lists current snapshots whatever happened.
        foreach (var runtime in _sessions.Values)
        {
          try
          {
            await runtime.DisconnectAsync(token);
            await runtime.ConnectAsync(token);
          }
          catch (Exception exception)
          {
            AppDiagnostics.Write("ReconnectAll", exception);
          }
        }

        return GetSnapshots();
      case "session.disconnectAll":
        await DisconnectAllAsync(token);
        return GetSnapshots();
      case "message.send":
        var request = DRALALINJson.DeserializeStrict<SendMessageRequest>(parameters, "message.send request")
          ?? throw new EngineException("REQUEST_INVALID", "发送参数无效");
        var sentRuntime = GetRuntime(request.SessionId);
        await sentRuntime.SendAsync(request, token);
        return sentRuntime.Snapshot;
      case "message.sendWithReceipt":
        var receiptRequest = DRALALINJson.DeserializeStrict<SendMessageRequest>(parameters, "message.sendWithReceipt request")
          ?? throw new EngineException("REQUEST_INVALID", "发送参数无效");
        // Only runtimes derived from SessionRuntimeBase offer SendWithReceiptAsync. Any other
        // runtime is reported as not supported; the code does not fall back to a plain send.
        if (GetRuntime(receiptRequest.SessionId) is not SessionRuntimeBase receiptRuntime)
        {
          throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不支持发送回执");
        }

        return await receiptRuntime.SendWithReceiptAsync(receiptRequest, token);
      case "device.state.report":
        var jsonReport = JsonDeviceStateReportRequest.Parse(parameters);
        var jsonRuntime = GetRuntime(jsonReport.SessionId);
        // Only RawSessionRuntime handles JSON device state reports. The type is checked before the
        // runtime is asked to send anything.
        if (jsonRuntime is not RawSessionRuntime)
        {
          throw new EngineException(
            "CAPABILITY_NOT_SUPPORTED",
            "This session does not provide a JSON device state reporter.");
        }

        // The receipt is copied with `with` as Frame is set, so the runtime's own instance is left
        // unchanged.
        var jsonReceipt = (JsonDeviceStateReportReceipt)await jsonRuntime.ExecuteAsync(method, parameters, token);
        // Waits for PersistMessageAsync to log the frame that was just sent and checks that log
        // against the receipt; see FindSentReportFrameAsync.
        var sentFrame = await FindSentReportFrameAsync(jsonReceipt, token);
        return jsonReceipt with { Frame = sentFrame };
      case "message.wait":
        return await Automation.WaitMessageAsync(parameters, token);
      case "logs.query":
        {
          // The limit accepts a number or a numeric string and is clamped to 1–2000, so 5000
          // becomes 2000; the default is 500. A "before" value that fails to parse is dropped
          // rather than rejected, so the query then returns the newest logs.
          var limit = parameters.TryGetProperty("limit", out var logLimit) ? Math.Clamp(ParseInteger(logLimit, "limit"), 1, 2000) : 500;
          var sessionId = parameters.TryGetProperty("sessionId", out var logSession) ? logSession.GetString() : null;
          DateTimeOffset? before = parameters.TryGetProperty("before", out var beforeValue) && DateTimeOffset.TryParse(beforeValue.GetString(), out var parsed) ? parsed : null;
          // Ephemeral sessions keep their logs in memory, so the answer comes from there. The
          // "before" filter is not applied on that path.
          if (!string.IsNullOrWhiteSpace(sessionId) && _ephemeralSessionIds.ContainsKey(sessionId))
          {
            return await QueryLogsForAgentAsync(sessionId, limit, token);
          }

          return await _store.QueryLogsAsync(limit, sessionId, before, token);
        }
      case "resource.list":
        // A missing or null kind means "all".
        return await _resources.ListAsync(parameters.TryGetProperty("kind", out var resourceKind) ? resourceKind.GetString() ?? "all" : "all", token);
      case "resource.get":
        return await _resources.GetAsync(
          parameters.TryGetProperty("kind", out var typedKind) ? typedKind.GetString() ?? "all" : "all",
          parameters.TryGetProperty("id", out var idProperty) ? idProperty.GetString() : null,
          token);
      case "resource.save":
        {
          var kind = parameters.GetProperty("kind").GetString() ?? string.Empty;
          var resource = await _resources.SaveAsync(kind, parameters.GetProperty("resource"), token);
          Publish("resource.updated", null, new { kind });
          // Saving under either polling kind name, compared without case, also sends
          // polling.updated.
          if (kind.Equals("polling", StringComparison.OrdinalIgnoreCase) ||
            kind.Equals("pollingtasks", StringComparison.OrdinalIgnoreCase))
          {
            Publish("polling.updated", null, new { kind = "pollingtasks", state = "saved", hasTask = false });
          }

          return resource;
        }
      case "resource.delete":
        {
          var kind = parameters.GetProperty("kind").GetString() ?? string.Empty;
          var id = parameters.GetProperty("id").GetString() ?? string.Empty;
          var deleted = await _resources.DeleteAsync(kind, id, token);
          Publish("resource.updated", null, new { kind, id, deleted });
          if (kind.Equals("polling", StringComparison.OrdinalIgnoreCase) ||
            kind.Equals("pollingtasks", StringComparison.OrdinalIgnoreCase))
          {
            Publish("polling.updated", null, new { kind = "pollingtasks", id, state = "deleted", hasTask = false });
          }

          return new { deleted };
        }
      case "resource.import":
        await _resources.ImportAsync(GetRequiredPath(parameters), token);
        Publish("resource.updated", null, new { kind = "all" });
        return await _resources.SnapshotAsync(token);
      case "resource.export":
        return new { path = await _resources.ExportAsync(GetRequiredPath(parameters), token) };
      case "pointmap.list":
        return await _resources.ListAsync("pointmaps", token);
      case "pointmap.get":
        return await _resources.GetAsync("pointmaps", parameters.TryGetProperty("id", out var pointMapId) ? pointMapId.GetString() : null, token);
      case "pointmap.save":
        {
          var pointMap = await _resources.SaveAsync("pointmaps", parameters.GetProperty("resource"), token);
          Publish("resource.updated", null, new { kind = "pointmaps" });
          return pointMap;
        }
      case "polling.list":
        return await _resources.ListAsync("pollingtasks", token);
      case "polling.save":
        {
          var task = await _resources.SaveAsync("pollingtasks", parameters.GetProperty("resource"), token);
          Publish("resource.updated", null, new { kind = "pollingtasks" });
          Publish("polling.updated", null, new { kind = "pollingtasks", state = "saved", hasTask = false });
          return task;
        }
      case "polling.stop":
      case "polling.start":
        // Both methods are recognised but always fail with CAPABILITY_NOT_SUPPORTED.
        throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Dedicated point-map polling is not provided by this runtime.");

      case "frame.decode":
        {
          var hex = parameters.GetProperty("rawHex").GetString() ?? string.Empty;
          // Hex input may use whitespace, ':', '-' or '_' as separators; any other non-hex
          // character is rejected. Example: "0A:1b-2C" passes and normalizes to "0A1b2C", which is
          // three bytes. "0A 1" passes this check but fails the even-length check below because
          // its last byte is incomplete.
          if (hex.Any(character => !Uri.IsHexDigit(character) &&
            !char.IsWhiteSpace(character) && character != ':' && character != '-' && character != '_'))
          {
            throw new EngineException("FRAME_HEX_INVALID", "Hex frame contains an invalid character.");
          }

          var normalizedHex = new string(hex.Where(Uri.IsHexDigit).ToArray());
          if (normalizedHex.Length == 0 || normalizedHex.Length % 2 != 0)
          {
            throw new EngineException("FRAME_HEX_INVALID", "Hex frame must contain one or more complete bytes.");
          }

          var frame = Convert.FromHexString(normalizedHex);
          var protocol = parameters.GetProperty("protocol").GetString() ?? "TCP";
          // Decoding uses the same observation registry as live traffic, with "frame-decode" in
          // place of a session id. The bytes are treated as a manually entered inbound message.
          var observation = _observations.Inspect("frame-decode", protocol, new RuntimeMessage(_timeProvider)
          {
            Payload = frame,
            Direction = "in",
            Source = "Manual",
            Route = "frame-decode",
            Metadata = { ["transport"] = parameters.TryGetProperty("transport", out var transport) ? transport.GetString() : null }
          });
          // normalizedHex is taken from the observation's "payload.hex" field, not from the local
          // string, so it follows whatever form the registry produces. byteCount is counted
          // locally.
          return new
          {
            normalizedHex = observation.Fields.GetValueOrDefault("payload.hex"),
            byteCount = frame.Length,
            status = observation.ParseError is null ? "PASS" : "ERROR",
            parseError = observation.ParseError?.Message,
            fields = observation.Fields
          };
        }
      case "evidence.export":
        return await ExportEvidenceAsync(parameters, token);
      case "manual.saveAsScenario":
        throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Saving manual interactions as scenarios is not available in this runtime.");
      case "session.testConnection":
        {
          var runtime = GetRuntime(parameters);
          // A session that is already connected is reported as it is and stays connected.
          if (runtime.Snapshot.State == "connected")
          {
            return new { sessionId = runtime.Definition.Id, state = runtime.Snapshot.State, connected = true };
          }

          // Testing does not start Modbus slave runtimes; they report connected false with a hint
          // instead.
          if (runtime is ModbusTcpSlaveRuntime or ModbusRtuSlaveRuntime)
          {
            return new
            {
              sessionId = runtime.Definition.Id,
              state = runtime.Snapshot.State,
              connected = false,
              detail = "Testing does not start a slave listener; connect the session to start it."
            };
          }

          // Connects and immediately disconnects. The reported state is always "disconnected", and
          // connected reflects the snapshot taken between the two calls. Any exception, including
          // one from the disconnect, becomes connected false with its message as detail rather
          // than an error.
          try
          {
            await runtime.ConnectAsync(token);
            var connectedState = runtime.Snapshot;
            await runtime.DisconnectAsync(token);
            return new { sessionId = runtime.Definition.Id, state = "disconnected", connected = connectedState.State == "connected" };
          }
          catch (Exception exception)
          {
            return new
            {
              sessionId = runtime.Definition.Id,
              state = runtime.Snapshot.State,
              connected = false,
              detail = exception.Message
            };
          }
        }
      case "interaction.list":
        {
          // Here the limit must be a JSON number read with GetInt32, unlike in logs.query. It is
          // clamped to 1–500.
          var limit = parameters.TryGetProperty("limit", out var interactionLimit) ? Math.Clamp(interactionLimit.GetInt32(), 1, 500) : 100;
          var sessionId = parameters.TryGetProperty("sessionId", out var interactionSession) ? interactionSession.GetString() : null;
          // Reads four times the limit in logs, capped at 2000, because several logs can share one
          // interaction. Example: limit 100 reads up to 400 logs, keeps those with an
          // interactionId, groups them and returns at most 100 groups. Interactions whose logs
          // fall outside that window are not listed.
          var logs = await _store.QueryLogsAsync(Math.Clamp(limit * 4, 1, 2000), sessionId, token: token);
          // A log whose interactionId value is null is grouped under its own log id. A group fails
          // if any of its logs has status "error", and its time span runs from its earliest to its
          // latest log timestamp.
          return logs
            .Where(log => log.Metadata.TryGetValue("interactionId", out _))
            .GroupBy(log => log.Metadata.GetValueOrDefault("interactionId")?.ToString() ?? log.Id, StringComparer.Ordinal)
            .Take(limit)
            .Select(group => new
            {
              interactionId = group.Key,
              correlationId = group.First().Metadata.GetValueOrDefault("correlationId"),
              sessionId = group.First().SessionId,
              protocol = group.First().Protocol,
              startedAt = group.Min(log => log.Timestamp),
              finishedAt = group.Max(log => log.Timestamp),
              status = group.Any(log => log.Status == "error") ? "failed" : "passed",
              artifactRefs = group.Select(log => log.Id).ToArray()
            });
        }
      case "interaction.get":
        {
          var id = parameters.GetProperty("id").GetString();
          if (string.IsNullOrWhiteSpace(id))
          {
            throw new EngineException("REQUEST_INVALID", "interaction id is required");
          }

          // Searches only the newest 2000 stored logs, so an older interaction returns an empty
          // array rather than an error.
          var logs = await _store.QueryLogsAsync(2000, token: token);
          return logs.Where(log => string.Equals(
            log.Metadata.GetValueOrDefault("interactionId")?.ToString(),
            id,
            StringComparison.Ordinal)).ToArray();
        }
      case "evidence.get":
        {
          var logId = parameters.GetProperty("logId").GetString();
          if (string.IsNullOrWhiteSpace(logId))
          {
            throw new EngineException("REQUEST_INVALID", "logId is required");
          }

          // Uses the same 2000-log window as interaction.get, so a log id outside it returns null.
          // parseStatus is ERROR exactly when the stored metadata has a parseError key.
          var logs = await _store.QueryLogsAsync(2000, token: token);
          var match = logs.FirstOrDefault(item => item.Id == logId);
          return match is null ? null : new
          {
            id = match.Id,
            interactionId = match.Metadata.GetValueOrDefault("interactionId"),
            correlationId = match.Metadata.GetValueOrDefault("correlationId"),
            route = match.Endpoint,
            transport = match.Metadata.GetValueOrDefault("transport"),
            rawHex = Convert.ToHexString(match.PayloadBytes),
            rawText = match.Payload,
            fields = match.Metadata.GetValueOrDefault("observation"),
            parseStatus = match.Metadata.ContainsKey("parseError") ? "ERROR" : "PASS",
            parseError = match.Metadata.GetValueOrDefault("parseError"),
            byteLength = match.Length,
            receivedAt = match.Timestamp
          };
        }
      case "logs.clear":
        {
          var sessionId = parameters.TryGetProperty("sessionId", out var clearSession) ? clearSession.GetString() : null;
          // Without a sessionId, the store clears all logs and every in-memory queue is emptied as
          // well.
          await _store.ClearLogsAsync(sessionId, token);
          // Ephemeral sessions keep their logs in memory, so those are cleared there.
          foreach (var (id, queue) in _ephemeralLogs)
            if (string.IsNullOrWhiteSpace(sessionId) || id == sessionId) queue.Clear();
          Publish("logs.cleared", sessionId, new { sessionId });
          return new { ok = true };
        }
      case "logs.export":
        return await ExportLogsAsync(parameters, token);
      case "config.export":
        return await ExportConfigAsync(parameters, token);
      case "config.import":
        return await ImportConfigAsync(parameters, token);
      case "scenario.get":
      case "scenario.run":
      case "artifact.get":
      case "scenario.validate":
      case "run.report.export":
      case "automation.policy.get":
      case "automation.catalog.get":
      case "scenario.templates.get":
      case "automation.capabilities":
      case "scenario.templates.list":
      case "run.cancel":
      case "scenario.save":
      case "scenario.list":
      case "scenario.compile":
      case "automation.policy.update":
      case "run.list":
      case "run.get":
        // These methods are forwarded to the ScenarioRunner. Until InitializeAsync has created it,
        // the Automation property throws AUTOMATION_NOT_INITIALIZED.
        return await Automation.ExecuteAsync(method, parameters, token);
      case "device.contract.validate":
        return await CaptureContractLoader.ValidateFileAsync(
          DeviceAgentJson.Deserialize<ContractValidationRequest>(parameters).Path,
          token);
      case "jt808.fleet.resume":
      case "jt808.fleet.start":
      case "jt808.fleet.pause":
      case "jt808.fleet.get":
      case "jt808.fleet.stop":
      case "jt808.fleet.terminal.get":
        return await _fleet.ExecuteAsync(method, parameters, token);
      case "codex.status":
        return await _codex.GetStatusAsync(token);
      case "codex.install":
        return await _codex.InstallIntegrationAsync(token);
      case "codex.configure":
        return await _codex.ConfigureExecutableAsync(GetRequiredPath(parameters), token);
      case "codex.ask":
        return await _codex.AskAsync(
          parameters.TryGetProperty("prompt", out var prompt) ? prompt.GetString() ?? string.Empty : string.Empty,
          token);
    }

    // Names starting with "device.agent." are matched by prefix after the switch, so any such
    // method reaches the coordinator.
    if (method.StartsWith("device.agent.", StringComparison.Ordinal))
    {
      return await DeviceAgents.ExecuteAsync(method, parameters, token);
    }

    // Every remaining name is a session command, and the runtime decides whether it knows the
    // method.
    var runtimeSession = GetRuntime(parameters);
    var result = await runtimeSession.ExecuteAsync(method, parameters, token);
    // After schedule.*, autoReply.* and MQTT subscription commands return, the runtime's
    // definition is written back to the store, so what it holds then survives a restart. Ephemeral
    // sessions are not saved, and a command that threw skips the save.
    if ((method.StartsWith("schedule.", StringComparison.Ordinal) ||
      method is "autoReply.save" or "autoReply.enable" or "autoReply.disable" or "autoReply.rule.save"
      or "autoReply.rule.delete" or "autoReply.rule.setEnabled" or "mqtt.subscribe" or "mqtt.unsubscribe") &&
      !runtimeSession.Definition.IsEphemeral)
    {
      await _store.SaveSessionAsync(runtimeSession.Definition, token);
    }

    return result;
  }

  /// <summary>
  /// Returns groups in display order: by SortOrder, then by name ignoring case in the current
  /// culture.
  /// </summary>
  private IReadOnlyList<SessionGroup> GetGroups()
  {
    return _groups.Values
      .OrderBy(group => group.SortOrder)
      .ThenBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// Runs NormalizeLegacy first, then replaces a group id that matches no known group with
  /// system-ungrouped. GroupName is always refreshed from the group map, so a stored or
  /// client-supplied name cannot disagree with it.
  /// </summary>
  private void NormalizeSessionMetadata(SessionDefinition definition)
  {
    SessionDefinitionValidation.NormalizeLegacy(definition);

    if (!_groups.TryGetValue(definition.GroupId, out var group))
    {
      group = _groups["system-ungrouped"];
      definition.GroupId = group.Id;
    }

    definition.GroupName = group.Name;
  }

  /// <summary>
  /// Used at load time. Sessions outside system-ungrouped lose any deadline. Ungrouped sessions
  /// keep an existing deadline and get now plus 30 minutes only when they have none.
  /// </summary>
  private void EnsureUngroupedRetentionDeadline(SessionDefinition definition)
  {
    if (definition.GroupId != "system-ungrouped")
    {
      definition.UngroupedExpiresAt = null;
      return;
    }

    definition.UngroupedExpiresAt ??= _timeProvider.GetUtcNow().Add(UngroupedRetention);
  }

  /// <summary>
  /// Used when a session changes. Entering system-ungrouped from another group starts a fresh
  /// 30-minute deadline, staying in it keeps the old deadline, and leaving it clears the deadline.
  /// Callers pass string.Empty as the previous group to force a fresh deadline for a new ungrouped
  /// session.
  /// </summary>
  private void ApplyUngroupedRetentionTransition(SessionDefinition definition, string previousGroupId)
  {
    if (definition.GroupId == "system-ungrouped")
    {
      definition.UngroupedExpiresAt = previousGroupId == "system-ungrouped"
        ? definition.UngroupedExpiresAt
        : _timeProvider.GetUtcNow().Add(UngroupedRetention);
      return;
    }

    definition.UngroupedExpiresAt = null;
  }

  /// <summary>
  /// Re-arms the one-shot timer for the earliest deadline among ungrouped sessions and records the
  /// same moment in _nextRetentionCheckTicks. retryDelay is a lower bound on the wait. After a
  /// failed cleanup the expired deadline would give a wait of zero; with a 30-second retryDelay,
  /// failing deletes are retried every 30 seconds instead of in a tight loop.
  /// </summary>
  private void ScheduleRetentionCleanup(TimeSpan? retryDelay = null)
  {
    var timer = _retentionTimer;
    if (timer is null || _disposed)
    {
      return;
    }

    // DefaultIfEmpty turns "no deadlines" into default(DateTimeOffset), which the check below
    // treats as nothing to schedule.
    var nextExpiry = _sessions.Values
      .Where(runtime => runtime.Definition.GroupId == "system-ungrouped")
      .Select(runtime => runtime.Definition.UngroupedExpiresAt)
      .Where(expiry => expiry.HasValue)
      .Select(expiry => expiry!.Value)
      .DefaultIfEmpty()
      .Min();
    var now = _timeProvider.GetUtcNow();
    var due = Timeout.InfiniteTimeSpan;
    // Example: a deadline 10 minutes ahead arms the timer for 10 minutes, and a deadline already
    // past arms it for zero, so it fires at once.
    if (nextExpiry != default)
    {
      due = nextExpiry > now ? nextExpiry - now : TimeSpan.Zero;
      if (retryDelay.HasValue && due < retryDelay.Value)
      {
        due = retryDelay.Value;
      }
    }

    Volatile.Write(
      ref _nextRetentionCheckTicks,
      due == Timeout.InfiniteTimeSpan ? long.MaxValue : now.UtcTicks + due.Ticks);
    // The period is infinite, so each callback fires once and must re-arm through this method.
    // DisposeAsync can dispose the timer during this call; the resulting exception is ignored only
    // when the engine is disposed.
    try
    {
      timer.Change(due, Timeout.InfiniteTimeSpan);
    }
    catch (ObjectDisposedException) when (_disposed)
    {
    }
  }

  private void OnRetentionTimer()
  {
    // Fire and forget: the cleanup catches and logs its own exceptions, so no failure goes
    // unobserved on the timer thread.
    _ = CleanupExpiredUngroupedSessionsAsync();
  }

  /// <summary>
  /// Deletes ungrouped sessions whose deadline has passed, then re-arms the timer. It holds
  /// _sessionMutationGate, so it cannot interleave with a create, update or delete. It runs from
  /// the timer, from ExecuteAsync and once at startup.
  /// </summary>
  private async Task CleanupExpiredUngroupedSessionsAsync()
  {
    if (_disposed || !_initialized)
    {
      return;
    }

    var acquired = false;
    try
    {
      await _sessionMutationGate.WaitAsync();
      acquired = true;
      // Checked again after the wait, because DisposeAsync may have run while this call waited for
      // the gate.
      if (_disposed)
      {
        return;
      }

      var now = _timeProvider.GetUtcNow();
      // The ids are copied to a list before deleting, because each deletion removes an entry from
      // _sessions.
      var expired = _sessions.Values
        .Where(runtime => runtime.Definition.GroupId == "system-ungrouped" &&
          runtime.Definition.UngroupedExpiresAt is { } expiresAt && expiresAt <= now)
        .Select(runtime => runtime.Definition.Id)
        .ToList();

      var cleanupFailed = false;
      // Each deletion stands alone: a failure is logged and flags the run, and the other deletions
      // still go ahead. Resources are synced once at the end instead of after each session.
      // CancellationToken.None keeps a background cleanup from being cancelled halfway.
      foreach (var id in expired)
      {
        try
        {
          await DeleteSessionCoreAsync(id, CancellationToken.None, syncResources: false);
        }
        catch (Exception exception)
        {
          cleanupFailed = true;
          AppDiagnostics.Write("UngroupedSessionRetention", exception);
        }
      }

      if (expired.Count > 0)
      {
        await _resources.SyncSessionsAsync(_sessions.Values.Select(item => item.Definition), CancellationToken.None);
        Publish("resource.updated", null, new { kind = "devices" });
      }

      // After a failed deletion the expired session is still registered, so the next attempt waits
      // at least 30 seconds.
      ScheduleRetentionCleanup(cleanupFailed ? TimeSpan.FromSeconds(30) : null);
    }
    catch (ObjectDisposedException) when (_disposed)
    {
    }
    catch (Exception exception)
    {
      // Any other failure is logged and retried in 30 seconds. An ObjectDisposedException after
      // disposal ends the cleanup quietly.
      AppDiagnostics.Write("UngroupedSessionRetention", exception);
      ScheduleRetentionCleanup(TimeSpan.FromSeconds(30));
    }
    finally
    {
      // acquired guards Release, so a wait that threw, for example on a disposed gate, does not
      // release a slot it never took.
      if (acquired)
      {
        _sessionMutationGate.Release();
      }
    }
  }

  /// <summary>
  /// Returns the trimmed groupId; a missing, null or blank value fails with SESSION_GROUP_REQUIRED.
  /// </summary>
  private static string RequireGroupId(JsonElement parameters)
  {
    if (!parameters.TryGetProperty("groupId", out var value) || string.IsNullOrWhiteSpace(value.GetString()))
    {
      throw new EngineException("SESSION_GROUP_REQUIRED", "缺少 groupId");
    }

    return value.GetString()!.Trim();
  }

  /// <summary>
  /// Names are trimmed and must be 1 to 40 characters long. An explicit null becomes empty and
  /// fails the length check, not the missing-name check.
  /// </summary>
  private static string RequireGroupName(JsonElement parameters)
  {
    if (!parameters.TryGetProperty("name", out var value))
    {
      throw new EngineException("SESSION_GROUP_NAME_REQUIRED", "请填写分组名称");
    }

    var name = value.GetString()?.Trim() ?? string.Empty;
    if (name.Length is < 1 or > 40)
    {
      throw new EngineException("SESSION_GROUP_NAME_INVALID", "分组名称长度必须为 1 到 40 个字符");
    }

    return name;
  }

  /// <summary>
  /// Group names must be unique ignoring case. exceptId lets a group keep its own name, so renaming
  /// "Lab" to "LAB" passes for that group.
  /// </summary>
  private void EnsureGroupNameAvailable(string name, string? exceptId = null)
  {
    if (_groups.Values.Any(group => !string.Equals(group.Id, exceptId, StringComparison.Ordinal) &&
          string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase)))
    {
      throw new EngineException("SESSION_GROUP_NAME_CONFLICT", "分组名称已存在：" + name);
    }
  }

  private async Task<object?> CreateSessionGroupAsync(JsonElement parameters, CancellationToken token)
  {
    var name = RequireGroupName(parameters);
    EnsureGroupNameAvailable(name);
    // New groups go after the last user group: the highest non-system SortOrder plus 10. With no
    // user groups, DefaultIfEmpty yields null, which is read as 100, so the first group gets 110.
    // With groups at 110 and 120, the next one gets 130.
    var sortOrder = _groups.Values.Where(group => !group.IsSystem).DefaultIfEmpty().Max(group => group?.SortOrder ?? 100) + 10;
    var group = new SessionGroup($"group-{Guid.NewGuid():N}", name, sortOrder, false);
    // The group is saved to the store before it enters the map, so a failed save leaves no group
    // in memory.
    await _store.SaveGroupAsync(group, token);
    _groups[group.Id] = group;
    Publish("session.group.updated", null, new { action = "created", group });
    return group;
  }

  private async Task<object?> UpdateSessionGroupAsync(JsonElement parameters, CancellationToken token)
  {
    var groupId = RequireGroupId(parameters);
    var name = RequireGroupName(parameters);
    if (!_groups.TryGetValue(groupId, out var current))
    {
      throw new EngineException("SESSION_GROUP_NOT_FOUND", "分组不存在：" + groupId);
    }

    // System groups cannot be renamed.
    if (current.IsSystem)
    {
      throw new EngineException("SESSION_GROUP_PROTECTED", "未分组不能重命名");
    }

    EnsureGroupNameAvailable(name, groupId);
    // SessionGroup is a record: the copy carries the new name and keeps Id, SortOrder and
    // IsSystem.
    var updated = current with { Name = name };
    await _store.SaveGroupAsync(updated, token);
    _groups[groupId] = updated;
    // Member sessions hold their own copy of the group name, so each one is updated and
    // republished.
    foreach (var runtime in _sessions.Values.Where(runtime => runtime.Definition.GroupId == groupId))
    {
      runtime.Definition.GroupName = name;
      Publish("session.updated", runtime.Definition.Id, runtime.Snapshot);
    }

    Publish("session.group.updated", null, new { action = "updated", group = updated });
    return updated;
  }

  /// <summary>
  /// Moves every member session to system-ungrouped, then deletes the group. Store writes come
  /// first: persisted members are saved as clones in one atomic call, then the group is deleted.
  /// Live definitions change only after both succeed, so a store failure leaves memory as it was.
  /// </summary>
  private async Task<object?> DeleteSessionGroupAsync(JsonElement parameters, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      var groupId = RequireGroupId(parameters);
      if (!_groups.TryGetValue(groupId, out var group))
      {
        throw new EngineException("SESSION_GROUP_NOT_FOUND", "分组不存在：" + groupId);
      }

      if (group.IsSystem)
      {
        throw new EngineException("SESSION_GROUP_PROTECTED", "未分组不能删除");
      }

      var moved = _sessions.Values.Where(runtime => runtime.Definition.GroupId == groupId).ToList();
      var persistedDefinitions = moved
        .Where(runtime => !runtime.Definition.IsEphemeral)
        .Select(runtime => CloneDefinition(runtime.Definition))
        .ToList();
      foreach (var definition in persistedDefinitions)
      {
        definition.GroupId = "system-ungrouped";
        definition.GroupName = "未分组";
        // Moving in from a real group always starts a fresh 30-minute deadline.
        ApplyUngroupedRetentionTransition(definition, groupId);
      }

      if (persistedDefinitions.Count > 0)
      {
        await _store.SaveSessionsAtomicAsync(persistedDefinitions, token);
      }

      await _store.DeleteGroupAsync(groupId, token);
      _groups.TryRemove(groupId, out _);
      foreach (var runtime in moved)
      {
        runtime.Definition.GroupId = "system-ungrouped";
        runtime.Definition.GroupName = "未分组";
        var persisted = persistedDefinitions.FirstOrDefault(definition => definition.Id == runtime.Definition.Id);
        // Ephemeral members have no persisted clone, so they get a deadline computed here, a
        // moment after the persisted ones.
        runtime.Definition.UngroupedExpiresAt = persisted?.UngroupedExpiresAt ??
          _timeProvider.GetUtcNow().Add(UngroupedRetention);
        Publish("session.updated", runtime.Definition.Id, runtime.Snapshot);
      }

      // New deadlines now exist, so the timer is re-armed.
      ScheduleRetentionCleanup();
      Publish("session.group.updated", null, new { action = "deleted", groupId, movedCount = moved.Count });
      return new { ok = true, movedCount = moved.Count };
    }
    finally
    {
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// Changes the live definition first and then saves it. If the save throws, the three changed
  /// fields are restored before the exception propagates, so memory and store stay matched.
  /// </summary>
  private async Task<object?> AssignSessionGroupAsync(JsonElement parameters, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      var sessionId = GetSessionId(parameters);
      var groupId = RequireGroupId(parameters);
      if (!_groups.TryGetValue(groupId, out var group))
      {
        throw new EngineException("SESSION_GROUP_NOT_FOUND", "分组不存在：" + groupId);
      }

      var runtime = GetRuntime(sessionId);
      var previousGroupId = runtime.Definition.GroupId;
      var previousGroupName = runtime.Definition.GroupName;
      var previousExpiresAt = runtime.Definition.UngroupedExpiresAt;
      runtime.Definition.GroupId = group.Id;
      runtime.Definition.GroupName = group.Name;
      ApplyUngroupedRetentionTransition(runtime.Definition, previousGroupId);
      try
      {
        if (!runtime.Definition.IsEphemeral)
        {
          await _store.SaveSessionAsync(runtime.Definition, token);
        }
      }
      catch
      {
        runtime.Definition.GroupId = previousGroupId;
        runtime.Definition.GroupName = previousGroupName;
        runtime.Definition.UngroupedExpiresAt = previousExpiresAt;
        throw;
      }

      ScheduleRetentionCleanup();
      Publish("session.updated", sessionId, runtime.Snapshot);
      Publish("session.group.updated", null, new { action = "assigned", sessionId, groupId });
      return runtime.Snapshot;
    }
    finally
    {
      _sessionMutationGate.Release();
    }
  }

  private async Task<object?> SetSessionPinnedAsync(JsonElement parameters, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      var sessionId = GetSessionId(parameters);
      // Only JSON true or false is accepted; strings such as "true" and numbers fail with
      // SESSION_PIN_REQUIRED.
      if (!parameters.TryGetProperty("pinned", out var pinnedValue) ||
        pinnedValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
      {
        throw new EngineException("SESSION_PIN_REQUIRED", "pinned 必须为布尔值");
      }

      var runtime = GetRuntime(sessionId);
      // Follows the same pattern as AssignSessionGroupAsync: set the value, save it, and restore
      // the previous value if the save throws.
      var previous = runtime.Definition.Pinned;
      runtime.Definition.Pinned = pinnedValue.GetBoolean();
      try
      {
        if (!runtime.Definition.IsEphemeral)
        {
          await _store.SaveSessionAsync(runtime.Definition, token);
        }
      }
      catch
      {
        runtime.Definition.Pinned = previous;
        throw;
      }

      Publish("session.updated", sessionId, runtime.Snapshot);
      return runtime.Snapshot;
    }
    finally
    {
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// A deep copy by JSON round trip with DRALALINJson.Options. Anything those options do not serialize
  /// is not copied.
  /// </summary>
  private static SessionDefinition CloneDefinition(SessionDefinition definition)
  {
    return JsonSerializer.Deserialize<SessionDefinition>(JsonSerializer.Serialize(definition, DRALALINJson.Options), DRALALINJson.Options)
      ?? throw new EngineException("SESSION_CONFIG_INVALID", "会话配置无效");
  }

  /// <summary>
  /// Builds a session from a supplied definition or from protocol defaults and validates it. It
  /// then gives the session a group, a deadline, an id and a creation time, registers its runtime,
  /// stores it unless "persist" is false, and connects it if asked. The timer is re-armed in
  /// finally whether or not creation succeeded.
  /// </summary>
  private async Task<object?> CreateSessionAsync(JsonElement parameters, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      var protocol = parameters.TryGetProperty("protocol", out var protocolProperty) ? protocolProperty.GetString() ?? "MQTT" : "MQTT";
      // Without a "definition" property, a default definition is built for the protocol, which
      // defaults to MQTT, with a default name.
      var definition = (parameters.TryGetProperty("definition", out var definitionProperty)
        ? DRALALINJson.DeserializeStrict<SessionDefinition>(definitionProperty, "session definition")
        : null)
        ?? CreateDefaultDefinition(parameters.TryGetProperty("name", out var nameProperty) ? nameProperty.GetString() ?? "新建会话" : "新建会话", protocol);
      // persist defaults to true; when present, it must be a JSON boolean.
      var persist = !parameters.TryGetProperty("persist", out var persistProperty) || persistProperty.GetBoolean();
      definition.IsEphemeral = !persist;
      SessionDefinitionValidation.ValidateExternal(definition);
      NormalizeSessionMetadata(definition);
      ApplyUngroupedRetentionTransition(definition, string.Empty);
      // A blank id gets a new GUID. An id already in use is also replaced by a new GUID, so a
      // supplied id is not guaranteed to be kept.
      definition.Id = string.IsNullOrWhiteSpace(definition.Id) ? Guid.NewGuid().ToString("N") : definition.Id;
      if (_sessions.ContainsKey(definition.Id))
      {
        definition.Id = Guid.NewGuid().ToString("N");
      }

      definition.CreatedAt = _timeProvider.GetLocalNow();
      var runtime = CreateRuntime(definition);
      AddRuntime(runtime);
      if (persist)
      {
        await _store.SaveSessionAsync(definition, token);
        await _resources.SyncSessionsAsync(_sessions.Values.Select(x => x.Definition), token);
      }
      else
      {
        // Ephemeral sessions are only marked here. They are never written to the store, and
        // resources are not synced for them.
        _ephemeralSessionIds[definition.Id] = 0;
      }

      // Connecting happens after registration and storage, so a failed connect leaves the session
      // created and passes the exception to the caller.
      if (parameters.TryGetProperty("connect", out var connectProperty) && connectProperty.GetBoolean())
      {
        await runtime.ConnectAsync(token);
      }

      Publish("session.created", definition.Id, runtime.Snapshot);
      return new { session = runtime.Snapshot };
    }
    finally
    {
      ScheduleRetentionCleanup();
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// Replaces a session's runtime with one built from the new definition. Fields the client left
  /// out are copied from the old definition, and the new runtime is swapped in with a
  /// compare-and-swap. The store is then brought in line with the persist flag. On any failure, the
  /// store, the ephemeral set and the map are rolled back before rethrowing, and the old runtime is
  /// disposed only after success.
  /// </summary>
  private async Task<object?> UpdateSessionAsync(JsonElement parameters, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      var definitionElement = parameters.GetProperty("definition");
      var definition = DRALALINJson.DeserializeStrict<SessionDefinition>(definitionElement, "session definition")
        ?? throw new EngineException("REQUEST_INVALID", "会话配置无效");
      if (!_sessions.TryGetValue(definition.Id, out var oldRuntime))
      {
        throw new EngineException("SESSION_NOT_FOUND", "会话不存在");
      }

      // An absent, null or blank groupId keeps the current group, so clients can change other
      // fields without resending it. pinned and createdAt are likewise kept when they are absent
      // or null.
      if (!definitionElement.TryGetProperty("groupId", out var groupIdProperty) ||
        groupIdProperty.ValueKind == JsonValueKind.Null ||
        (groupIdProperty.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(groupIdProperty.GetString())))
      {
        definition.GroupId = oldRuntime.Definition.GroupId;
      }

      if (!definitionElement.TryGetProperty("pinned", out var pinnedProperty) ||
        pinnedProperty.ValueKind == JsonValueKind.Null)
      {
        definition.Pinned = oldRuntime.Definition.Pinned;
      }

      if (!definitionElement.TryGetProperty("createdAt", out var createdAtProperty) ||
        createdAtProperty.ValueKind == JsonValueKind.Null)
      {
        definition.CreatedAt = oldRuntime.Definition.CreatedAt;
      }

      SessionDefinitionValidation.ValidateExternal(definition);
      // An empty password keeps the stored one. session.getDefinition clears the password, so a
      // definition sent back from it does not wipe the password.
      if (string.IsNullOrEmpty(definition.Password))
      {
        definition.Password = oldRuntime.Definition.Password;
      }

      // Ephemeral state is not taken from the client. The persist parameter below decides it and
      // defaults to the current state.
      definition.IsEphemeral = oldRuntime.Definition.IsEphemeral;
      if (string.IsNullOrWhiteSpace(definition.GroupId))
      {
        definition.GroupId = oldRuntime.Definition.GroupId;
      }

      var wasEphemeral = oldRuntime.Definition.IsEphemeral;
      var previousGroupId = oldRuntime.Definition.GroupId;
      // The deadline carries over. ApplyUngroupedRetentionTransition below restarts it only when
      // the session moves into system-ungrouped from another group.
      definition.UngroupedExpiresAt = oldRuntime.Definition.UngroupedExpiresAt;
      var persist = parameters.TryGetProperty("persist", out var persistProperty) ? persistProperty.GetBoolean() : !wasEphemeral;
      var persistenceChanged = false;
      definition.IsEphemeral = !persist;
      NormalizeSessionMetadata(definition);
      ApplyUngroupedRetentionTransition(definition, previousGroupId);
      var runtime = CreateRuntime(definition);
      AttachRuntime(runtime);
      // TryUpdate succeeds only if the map still holds oldRuntime. If something replaced or
      // removed it in the meantime, the unused new runtime is detached and disposed and the update
      // fails with SESSION_UPDATE_CONFLICT.
      if (!_sessions.TryUpdate(definition.Id, runtime, oldRuntime))
      {
        DetachRuntime(runtime);
        await runtime.DisposeAsync();
        throw new EngineException("SESSION_UPDATE_CONFLICT", "The session changed while its replacement was being prepared.");
      }

      try
      {
        // Becoming or staying persistent saves the definition, and becoming ephemeral deletes a
        // previously stored definition. persistenceChanged records whether the store was touched,
        // so the rollback knows whether to undo it.
        if (!definition.IsEphemeral)
        {
          await _store.SaveSessionAsync(definition, token);
          persistenceChanged = true;
          _ephemeralSessionIds.TryRemove(definition.Id, out _);
        }
        else
        {
          if (!wasEphemeral)
          {
            await _store.DeleteSessionDefinitionAsync(definition.Id, token);
            persistenceChanged = true;
          }

          _ephemeralSessionIds[definition.Id] = 0;
        }

        await _resources.SyncSessionsAsync(_sessions.Values.Select(x => x.Definition), token);
      }
      catch
      {
        if (persistenceChanged)
        {
          try
          {
            // The undo depends on the old persistence state. For a formerly ephemeral session, the
            // newly saved row is deleted. For a formerly persistent session, the old definition is
            // saved back, which also restores a row deleted above. CancellationToken.None lets the
            // undo run even when the request was cancelled, and an undo failure is logged while
            // the original exception still propagates.
            if (wasEphemeral)
            {
              await _store.DeleteSessionDefinitionAsync(definition.Id, CancellationToken.None);
            }
            else
            {
              await _store.SaveSessionAsync(oldRuntime.Definition, CancellationToken.None);
            }
          }
          catch (Exception rollbackException)
          {
            AppDiagnostics.Write("SessionUpdateRollback", rollbackException);
          }
        }

        if (wasEphemeral)
        {
          _ephemeralSessionIds[definition.Id] = 0;
        }
        else
        {
          _ephemeralSessionIds.TryRemove(definition.Id, out _);
        }

        // Swaps back only if the new runtime is still in the map, then detaches and disposes it.
        if (_sessions.TryUpdate(definition.Id, oldRuntime, runtime))
        {
          DetachRuntime(runtime);
          await runtime.DisposeAsync();
        }

        throw;
      }

      // The old runtime is detached before disposal, so events it raises while shutting down are
      // no longer handled by the engine.
      DetachRuntime(oldRuntime);
      await oldRuntime.DisposeAsync();
      Publish("session.updated", definition.Id, runtime.Snapshot);
      return new { session = runtime.Snapshot };
    }
    finally
    {
      ScheduleRetentionCleanup();
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// Validates the models on their own and inside a full definition, saves the definition with
  /// them, and then reloads the runtime. If the reload throws, the stored definition is saved again
  /// with the previous models, so the store keeps the models it had before. Ephemeral sessions skip
  /// both store writes.
  /// </summary>
  private async Task<object?> SaveModbusThingModelsAsync(JsonElement parameters, CancellationToken token)
  {
    var sessionRuntime = GetRuntime(parameters);
    if (sessionRuntime is not IModbusThingModelRuntime runtime)
    {
      throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不是 Modbus 从站物模型运行时。");
    }

    var models = DRALALINJson.DeserializeStrict<List<ModbusThingModelDefinition>>(
      parameters.GetProperty("models"),
      "Modbus 物模型参数") ?? throw new EngineException("REQUEST_INVALID", "物模型参数不能为空。");
    ModbusThingModelRegistry.Validate(models);

    var previous = sessionRuntime.Definition.ModbusThingModels;
    if (!sessionRuntime.Definition.IsEphemeral)
    {
      // The change is tried on a copy, so validation and the save do not touch the live
      // definition.
      var proposed = CloneDefinition(sessionRuntime.Definition);
      proposed.ModbusThingModels = models;
      SessionDefinitionValidation.ValidateExternal(proposed);
      await _store.SaveSessionAsync(proposed, token);
    }

    try
    {
      runtime.ReloadThingModels(models);
    }
    catch
    {
      if (!sessionRuntime.Definition.IsEphemeral)
      {
        try
        {
          var rollback = CloneDefinition(sessionRuntime.Definition);
          rollback.ModbusThingModels = previous;
          await _store.SaveSessionAsync(rollback, CancellationToken.None);
        }
        catch (Exception rollbackException)
        {
          AppDiagnostics.Write("ModbusThingModelRollback", rollbackException);
        }
      }

      throw;
    }

    Publish("session.updated", sessionRuntime.Definition.Id, sessionRuntime.Snapshot);
    Publish("modbus.thingModels.updated", sessionRuntime.Definition.Id, new { sessionId = sessionRuntime.Definition.Id });
    return new { options = runtime.GetThingModels() };
  }

  private async Task<object?> DuplicateSessionAsync(string sourceId, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      if (!_sessions.TryGetValue(sourceId, out var source))
      {
        throw new EngineException("SESSION_NOT_FOUND", "会话不存在");
      }

      // Uses the same JSON round-trip copy as CloneDefinition, so the duplicate gets its own
      // nested lists and objects.
      var definition = JsonSerializer.Deserialize<SessionDefinition>(JsonSerializer.Serialize(source.Definition, DRALALINJson.Options), DRALALINJson.Options)
        ?? throw new EngineException("SESSION_CONFIG_INVALID", "会话配置无效");
      definition.Id = Guid.NewGuid().ToString("N");
      // The name is the protocol, a fixed word and the local time as HHmmss. For example, MQTT at
      // 14:30:05 gives a name starting with "MQTT" and ending in "143005".
      definition.Name = $"{definition.Protocol} 会话 {RuntimeClock.LocalNow.LocalDateTime:HHmmss}";
      definition.CreatedAt = _timeProvider.GetLocalNow();
      // A duplicate is never pinned and is always persistent, even when the source was ephemeral.
      definition.Pinned = false;
      definition.IsEphemeral = false;
      NormalizeSessionMetadata(definition);
      ApplyUngroupedRetentionTransition(definition, string.Empty);
      if (!string.IsNullOrWhiteSpace(definition.ClientId))
      {
        // A new client id is issued only if the source had one, so two sessions never share it.
        // "dralalin-" plus 32 hex digits is cut to 22 characters, keeping 17 hex digits.
        definition.ClientId = $"dralalin-{Guid.NewGuid():N}"[..22];
      }

      var runtime = CreateRuntime(definition);
      AddRuntime(runtime);
      await _store.SaveSessionAsync(definition, token);
      await _resources.SyncSessionsAsync(_sessions.Values.Select(x => x.Definition), token);
      Publish("session.created", definition.Id, runtime.Snapshot);
      return new { session = runtime.Snapshot };
    }
    finally
    {
      ScheduleRetentionCleanup();
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// The public delete path: it takes the mutation gate, deletes with a resource sync, and re-arms
  /// the timer because the earliest deadline may have gone.
  /// </summary>
  private async Task<object?> DeleteSessionAsync(string id, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      return await DeleteSessionCoreAsync(id, token, syncResources: true);
    }
    finally
    {
      ScheduleRetentionCleanup();
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// Shared by DeleteSessionAsync and the retention cleanup, and both hold _sessionMutationGate
  /// when they call it. The stored row is deleted first, so if the store throws, the session stays
  /// registered and usable. syncResources false lets a batch of deletions sync resources once.
  /// </summary>
  private async Task<object?> DeleteSessionCoreAsync(
    string id,
    CancellationToken token,
    bool syncResources = true)
  {
    if (!_sessions.TryGetValue(id, out var runtime))
    {
      throw new EngineException("SESSION_NOT_FOUND", "会话不存在");
    }

    // Ephemeral sessions have no stored row, so only memory is cleaned for them.
    if (!_ephemeralSessionIds.ContainsKey(id))
    {
      await _store.DeleteSessionAsync(id, token);
    }

    _sessions.TryRemove(id, out _);
    _ephemeralSessionIds.TryRemove(id, out _);
    _ephemeralLogs.TryRemove(id, out _);
    // Handlers are removed before disposal, so events raised while the runtime shuts down are not
    // handled.
    DetachRuntime(runtime);
    try
    {
      await runtime.DisposeAsync();
    }
    finally
    {
      // Published in finally, so listeners learn the session is gone even if disposing it throws.
      Publish("session.deleted", id, new { id });
    }

    if (syncResources)
    {
      await _resources.SyncSessionsAsync(_sessions.Values.Select(item => item.Definition), token);
      Publish("resource.updated", null, new { kind = "devices" });
    }

    return new { ok = true };
  }

  /// <summary>
  /// Handlers are attached before the runtime enters the map, so no event falls between
  /// registration and attachment. A duplicate id detaches them again and throws SESSION_DUPLICATE,
  /// leaving disposal of the runtime to the caller.
  /// </summary>
  private void AddRuntime(ISessionRuntime runtime)
  {
    AttachRuntime(runtime);
    if (!_sessions.TryAdd(runtime.Definition.Id, runtime))
    {
      DetachRuntime(runtime);
      throw new EngineException("SESSION_DUPLICATE", "会话 ID 重复：" + runtime.Definition.Id);
    }
  }

  private void AttachRuntime(ISessionRuntime runtime)
  {
    runtime.SnapshotChanged += OnSnapshotChanged;
    runtime.MessageReceived += OnMessageReceived;
  }

  private void DetachRuntime(ISessionRuntime runtime)
  {
    runtime.SnapshotChanged -= OnSnapshotChanged;
    runtime.MessageReceived -= OnMessageReceived;
  }

  /// <summary>
  /// Maps the protocol string, after legacy normalization, to its runtime type. Matching is exact
  /// and case-sensitive, and any other value throws PROTOCOL_INVALID, which InitializeAsync turns
  /// into an InvalidSessionRuntime.
  /// </summary>
  private ISessionRuntime CreateRuntime(SessionDefinition definition)
  {
    SessionDefinitionValidation.NormalizeLegacy(definition);

    return definition.Protocol switch
    {
      "HTTP" => new HttpSessionRuntime(definition),
      "MQTT" or "TCP" or "UDP" => new RawSessionRuntime(definition, _timeProvider),
      "ModbusTCP" => new ModbusTcpSlaveRuntime(definition, _timeProvider),
      "ModbusRTU" or "ModbusTCP-over-RTU" => new ModbusRtuSlaveRuntime(definition, _timeProvider),
      "JT808" => new Jt808TerminalRuntime(definition, _timeProvider),
      "DLT645_1997" or "DLT645_2007" => new Protocols.Dlt645.Dlt645MeterRuntime(definition, _timeProvider),
      "IEC104" => new Protocols.Iec104.Iec104OutstationRuntime(definition, _timeProvider),
      "IEC103" => new Protocols.Iec103.Iec103DeviceRuntime(definition, _timeProvider),
      "OPC_UA" => new Protocols.OpcUa.OpcUaDeviceRuntime(definition, _timeProvider),
      _ => throw new EngineException("PROTOCOL_INVALID", "不支持的协议：" + definition.Protocol)
    };
  }

  private IModbusThingModelRuntime GetModbusThingModelRuntime(JsonElement parameters)
  {
    if (GetRuntime(parameters) is IModbusThingModelRuntime runtime)
    {
      return runtime;
    }

    throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不是 Modbus 从站物模型运行时。");
  }

  private void OnSnapshotChanged(object? sender, SessionSnapshot snapshot)
  {
    Publish("session.updated", snapshot.Id, snapshot);
  }

  /// <summary>
  /// Messages from senders that are not session runtimes are ignored. Logging runs fire and forget
  /// so the runtime's receive path is not held up; PersistMessageAsync catches its own errors.
  /// </summary>
  private void OnMessageReceived(object? sender, RuntimeMessage message)
  {
    if (sender is not ISessionRuntime runtime)
    {
      return;
    }

    _ = PersistMessageAsync(runtime, message);
  }

  /// <summary>
  /// Each automation event is written to the lifecycle file when enabled, passed to
  /// SoldebexProgressWriter, and then republished as an engine event with the same name.
  /// </summary>
  private void OnAutomationEvent(object? sender, AutomationEvent automationEvent)
  {
    WriteSoldebexAutomationEvent(automationEvent);
    SoldebexProgressWriter.Write(automationEvent);
    Publish(automationEvent.Event, automationEvent.SessionId, automationEvent.Data);
  }

  /// <summary>
  /// Static, so appends from every engine instance in the process share one lock and lines in the
  /// file do not interleave.
  /// </summary>
  private static readonly object SoldebexEventWriteGate = new();

  /// <summary>
  /// Appends one JSON line to the file named by SOLDEBEX_EVENT_FILE for each step start or
  /// completion. It writes only for actions SoldebexNaming.IsEvidenceAction accepts, and only when
  /// SOLDEBEX_ARTIFACT_ROOT names a directory starting with "Soldebex_" that contains the event
  /// file. Any failure, including an event file outside the root, skips the write.
  /// </summary>
  private static void WriteSoldebexAutomationEvent(AutomationEvent automationEvent)
  {
    if (automationEvent.Event != "run.step.started" && automationEvent.Event != "run.step.completed")
    {
      return;
    }

    var eventFile = Environment.GetEnvironmentVariable("SOLDEBEX_EVENT_FILE");
    if (string.IsNullOrWhiteSpace(eventFile))
    {
      return;
    }

    try
    {
      var payload = JsonSerializer.SerializeToElement(automationEvent.Data, DRALALINJson.Options);
      // Step data may nest its details under "result". action, stepId and correlationId are read
      // from the top level first and then from that nested object.
      var detail = payload.TryGetProperty("result", out var nested) ? nested : payload;
      var action = payload.TryGetProperty("action", out var actionValue)
        ? actionValue.GetString()
        : detail.TryGetProperty("action", out var nestedActionValue)
          ? nestedActionValue.GetString()
          : null;
      if (!SoldebexNaming.IsEvidenceAction(action))
      {
        return;
      }

      var lifecycle = new Dictionary<string, object?>
      {
        ["recordedAt"] = RuntimeClock.UtcNow,
        ["event"] = automationEvent.Event,
        ["action"] = action,
        ["sessionId"] = automationEvent.SessionId,
        ["runId"] = payload.TryGetProperty("runId", out var runId) ? runId.GetString() : null,
        ["stepId"] = payload.TryGetProperty("stepId", out var stepId)
          ? stepId.GetString()
          : detail.TryGetProperty("stepId", out var nestedStepId) ? nestedStepId.GetString() : null,
        ["correlationId"] = payload.TryGetProperty("correlationId", out var correlationId)
          ? correlationId.GetString()
          : detail.TryGetProperty("correlationId", out var nestedCorrelationId) ? nestedCorrelationId.GetString() : null
      };
      // Completion lines also carry status, elapsedMs (only when it fits in a long) and error.
      if (automationEvent.Event == "run.step.completed")
      {
        lifecycle["status"] = detail.TryGetProperty("status", out var status) ? status.GetString() : null;
        lifecycle["elapsedMs"] = detail.TryGetProperty("elapsedMs", out var elapsed) && elapsed.TryGetInt64(out var elapsedMs)
          ? elapsedMs
          : null;
        lifecycle["error"] = detail.TryGetProperty("error", out var error) ? error.GetString() : null;
      }

      var artifactRoot = Environment.GetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT");
      if (string.IsNullOrWhiteSpace(artifactRoot))
      {
        return;
      }

      var fullArtifactRoot = Path.GetFullPath(artifactRoot)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      if (!new DirectoryInfo(fullArtifactRoot).Name.StartsWith("Soldebex_", StringComparison.OrdinalIgnoreCase))
      {
        return;
      }

      var fullEventFile = Path.GetFullPath(eventFile);
      // Throws when the event file lies outside the artifact root; the catch below turns that into
      // no write.
      EnsureEvidencePath(fullArtifactRoot, fullEventFile);
      var directory = Path.GetDirectoryName(fullEventFile);
      if (string.IsNullOrWhiteSpace(directory))
      {
        return;
      }

      Directory.CreateDirectory(directory);
      lock (SoldebexEventWriteGate)
      {
        File.AppendAllText(
          fullEventFile,
          JsonSerializer.Serialize(lifecycle, DRALALINJson.Options) + Environment.NewLine,
          Encoding.UTF8);
      }
    }
    catch
    {
      // Lifecycle artifacts are auxiliary evidence; protocol execution must not fail
      // because the external SoldeBex artifact root is temporarily unavailable.
    }
  }

  private void OnFleetEvent(object? sender, Jt808FleetEvent fleetEvent)
  {
    Publish(fleetEvent.Event, fleetEvent.TerminalId, fleetEvent.Data);
  }

  /// <summary>
  /// Turns one runtime message into a LogRecord and publishes it. The observation registry parses
  /// the payload, and its fields and any parse error go into the metadata. Ephemeral sessions keep
  /// the record in memory and publish only log.appended. Other sessions append it to the store,
  /// then publish frame, point, interaction and evidence events, followed by log.appended. Errors
  /// are logged to diagnostics, not thrown.
  /// </summary>
  private async Task PersistMessageAsync(ISessionRuntime runtime, RuntimeMessage message)
  {
    try
    {
      var observation = _observations.Inspect(runtime.Definition.Id, runtime.Definition.Protocol, message);
      // A copy, so the message's own metadata dictionary is not changed.
      var metadata = new Dictionary<string, object?>(message.Metadata)
      {
        ["observation"] = observation.Fields
      };
      if (observation.ParseError is not null)
      {
        metadata["parseError"] = observation.ParseError;
      }

      metadata["observationProtocol"] = observation.Protocol;
      // Printable payloads are stored as UTF-8 text and others as uppercase hex. The preview keeps
      // 180 characters and adds "...", so a 200-character text gives a 183-character preview.
      var printable = IsMostlyPrintable(message.Payload);
      var text = printable ? Encoding.UTF8.GetString(message.Payload) : Convert.ToHexString(message.Payload);
      var preview = text.Length > 180 ? text[..180] + "..." : text;
      // A message with direction "error" becomes a log with status "error" whose Error is the
      // payload text.
      var record = new LogRecord
      {
        Id = message.Id,
        Timestamp = message.Timestamp,
        SessionId = runtime.Definition.Id,
        SessionName = runtime.Definition.Name,
        Protocol = runtime.Definition.Protocol,
        Direction = message.Direction,
        Source = message.Source,
        Endpoint = message.Route,
        PayloadBytes = message.Payload,
        Payload = text,
        Preview = preview,
        Format = printable ? "Text" : "Hex",
        Status = message.Direction == "error" ? "error" : "ok",
        Error = message.Direction == "error" ? text : null,
        Metadata = metadata
      };

      if (_ephemeralSessionIds.ContainsKey(runtime.Definition.Id))
      {
        var queue = _ephemeralLogs.GetOrAdd(runtime.Definition.Id, _ => new ConcurrentQueue<LogRecord>());
        queue.Enqueue(record);
        // Keeps the newest 5000 records per session by dropping from the front, so the 5001st
        // record pushes out the oldest.
        while (queue.Count > 5000)
        {
          queue.TryDequeue(out _);
        }

        Publish("log.appended", runtime.Definition.Id, record);
        return;
      }

      await _store.AppendLogAsync(record);
      Publish("frame.observed", runtime.Definition.Id, new
      {
        logId = record.Id,
        interactionId = metadata.GetValueOrDefault("interactionId"),
        correlationId = metadata.GetValueOrDefault("correlationId"),
        resourceId = metadata.GetValueOrDefault("resourceId"),
        direction = record.Direction,
        protocol = record.Protocol,
        rawHex = Convert.ToHexString(record.PayloadBytes),
        rawText = printable ? text : null,
        fields = observation.Fields,
        parseStatus = observation.ParseError is null ? "PASS" : "ERROR",
        parseError = observation.ParseError?.Message,
        byteLength = record.Length,
        receivedAt = record.Timestamp
      });
      Publish("frame.parsed", runtime.Definition.Id, new
      {
        logId = record.Id,
        interactionId = metadata.GetValueOrDefault("interactionId"),
        correlationId = metadata.GetValueOrDefault("correlationId"),
        resourceId = metadata.GetValueOrDefault("resourceId"),
        protocol = record.Protocol,
        fields = observation.Fields,
        parseStatus = observation.ParseError is null ? "PASS" : "ERROR",
        parseError = observation.ParseError?.Message,
        time = record.Timestamp
      });
      // point.updated is sent only when the observation produced modbus.registers.
      if (observation.Fields.TryGetValue("modbus.registers", out var modbusRegisters))
      {
        Publish("point.updated", runtime.Definition.Id, new
        {
          logId = record.Id,
          interactionId = metadata.GetValueOrDefault("interactionId"),
          correlationId = metadata.GetValueOrDefault("correlationId"),
          resourceId = metadata.GetValueOrDefault("resourceId"),
          registers = modbusRegisters,
          time = record.Timestamp
        });
      }

      if (metadata.TryGetValue("interactionId", out var interactionId) && interactionId is not null)
      {
        // An outbound frame starts an interaction, and any other direction completes it. Status is
        // failed for error logs, passed for inbound logs and running otherwise.
        var eventName = record.Direction == "out" ? "interaction.started" : "interaction.completed";
        Publish(eventName, runtime.Definition.Id, new
        {
          interactionId,
          correlationId = metadata.GetValueOrDefault("correlationId"),
          resourceId = metadata.GetValueOrDefault("resourceId"),
          artifactId = record.Id,
          status = record.Status == "error" ? "failed" : record.Direction == "in" ? "passed" : "running",
          protocol = record.Protocol,
          transport = record.Direction,
          artifactRefs = Array.Empty<string>()
        });
      }

      Publish("evidence.appended", runtime.Definition.Id, new
      {
        logId = record.Id,
        interactionId = metadata.GetValueOrDefault("interactionId"),
        correlationId = metadata.GetValueOrDefault("correlationId"),
        resourceId = metadata.GetValueOrDefault("resourceId"),
        artifactRefs = Array.Empty<string>()
      });

      Publish("log.appended", runtime.Definition.Id, record);
    }
    catch (Exception exception)
    {
      AppDiagnostics.Write("PersistMessage", exception);
    }
  }

  /// <summary>
  /// Writes all persistent sessions and the groups as indented JSON with schemaVersion 3, the only
  /// version from which ImportConfigAsync reads groups. Passwords are removed on clones, so the
  /// live sessions keep theirs. Ephemeral sessions are left out.
  /// </summary>
  private async Task<object?> ExportConfigAsync(JsonElement parameters, CancellationToken token)
  {
    var path = GetRequiredPath(parameters);
    var sessions = _sessions.Values.Where(x => !x.Definition.IsEphemeral).Select(x =>
    {
      var d = CloneDefinition(x.Definition);
      d.Password = null;
      return d;
    }).ToList();
    var content = JsonSerializer.Serialize(
      new
      {
        schemaVersion = 3,
        exportedAt = RuntimeClock.LocalNow,
        groups = GetGroups(),
        sessions
      },
      new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true });
    await File.WriteAllTextAsync(path, content, Encoding.UTF8, token);
    return new { path, sessions = sessions.Count };
  }

  /// <summary>
  /// Imports sessions, and for schemaVersion 3 also groups, from a file in three stages: check and
  /// map everything, build all runtimes, then commit groups, runtimes and one atomic session save.
  /// Any failure undoes the earlier stages before rethrowing. Imported sessions always get new ids,
  /// so they are added alongside existing sessions and never replace them.
  /// </summary>
  private async Task<object?> ImportConfigAsync(JsonElement parameters, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      var path = GetRequiredPath(parameters);
      var content = await File.ReadAllTextAsync(path, token);
      using var document = JsonDocument.Parse(content);
      var root = document.RootElement;
      RpcParameterValidator.ValidateObject(
        root,
        "configuration file",
        "schemaVersion",
        "exportedAt",
        "groups",
        "sessions");

      // schemaVersion must be present and equal to 2 or 3. Groups are not read from version 2
      // files, so all their sessions land in system-ungrouped.
      if (!root.TryGetProperty("schemaVersion", out var schemaVersion) ||
        schemaVersion.GetInt32() is not (2 or 3))
      {
        throw new EngineException("CONFIG_VERSION_UNSUPPORTED", "只支持 schemaVersion 2 或 3 配置文件");
      }

      if (!root.TryGetProperty("sessions", out var sessionsElement) ||
        sessionsElement.ValueKind != JsonValueKind.Array)
      {
        throw new EngineException("SESSION_CONFIG_INVALID", "configuration sessions must be an array.");
      }

      var imported = DRALALINJson.DeserializeStrict<List<SessionDefinition>>(sessionsElement, "configuration sessions") ?? [];
      var groupMap = new Dictionary<string, string>(StringComparer.Ordinal);
      var groupsToCreate = new List<SessionGroup>();
      if (schemaVersion.GetInt32() == 3 && root.TryGetProperty("groups", out var groupsElement) &&
        groupsElement.ValueKind != JsonValueKind.Null)
      {
        if (groupsElement.ValueKind != JsonValueKind.Array)
        {
          throw new EngineException("SESSION_GROUP_INVALID", "configuration groups must be an array.");
        }

        var importedGroups = DRALALINJson.DeserializeStrict<List<SessionGroup>>(
          groupsElement,
          "configuration groups") ?? [];
        foreach (var importedGroup in importedGroups)
        {
          var name = importedGroup.Name?.Trim() ?? string.Empty;
          if (name.Length is < 1 or > 40)
          {
            throw new EngineException("SESSION_GROUP_NAME_INVALID", "导入的分组名称长度必须为 1 到 40 个字符");
          }

          // Group mapping: ids of default groups map to themselves, a name matching an existing
          // group ignoring case maps to that group, and anything else creates a new group.
          if (SessionGroups.Defaults.Any(group => string.Equals(group.Id, importedGroup.Id, StringComparison.Ordinal)))
          {
            groupMap[importedGroup.Id] = importedGroup.Id;
            continue;
          }

          var existing = _groups.Values.FirstOrDefault(group => string.Equals(group.Name, name, StringComparison.OrdinalIgnoreCase));
          if (existing is not null)
          {
            groupMap[importedGroup.Id] = existing.Id;
            continue;
          }

          // New groups follow the existing user groups, 10 apart. With the highest user SortOrder
          // at 130, three new groups get 140, 150 and 160.
          var created = new SessionGroup($"group-{Guid.NewGuid():N}", name,
            _groups.Values.Where(group => !group.IsSystem).DefaultIfEmpty().Max(group => group?.SortOrder ?? 100) + 10 + (groupsToCreate.Count * 10), false);
          groupsToCreate.Add(created);
          groupMap[importedGroup.Id] = created.Id;
        }
      }

      foreach (var definition in imported)
      {
        if (definition is null)
        {
          throw new EngineException("SESSION_CONFIG_INVALID", "configuration sessions cannot contain null values.");
        }

        var originalGroupId = definition.GroupId;
        // Sessions whose group id is missing or unmapped, and all version 2 sessions, go to
        // system-ungrouped.
        definition.GroupId = schemaVersion.GetInt32() == 3 &&
          !string.IsNullOrWhiteSpace(originalGroupId) &&
          groupMap.TryGetValue(originalGroupId, out var importedGroupId)
          ? importedGroupId
          : "system-ungrouped";
        definition.IsEphemeral = false;
        // Every definition is validated before any runtime is built or anything is stored, so one
        // invalid session rejects the whole file.
        SessionDefinitionValidation.ValidateExternal(definition);
        // Passing string.Empty gives each ungrouped import a fresh 30-minute deadline.
        ApplyUngroupedRetentionTransition(definition, string.Empty);
      }

      var candidates = new List<ISessionRuntime>();
      try
      {
        foreach (var definition in imported)
        {
          definition.Id = Guid.NewGuid().ToString("N");
          // Groups not yet in _groups are looked up among the groups about to be created.
          definition.GroupName = _groups.TryGetValue(definition.GroupId, out var group)
            ? group.Name
            : groupsToCreate.First(group => group.Id == definition.GroupId).Name;
          candidates.Add(CreateRuntime(definition));
        }
      }
      catch
      {
        // Runtimes built so far are disposed; at this point nothing has been registered or stored.
        foreach (var candidate in candidates)
        {
          await candidate.DisposeAsync();
        }

        throw;
      }

      var added = new List<ISessionRuntime>();
      var addedGroups = new List<SessionGroup>();
      try
      {
        foreach (var group in groupsToCreate)
        {
          await _store.SaveGroupAsync(group, token);
          _groups[group.Id] = group;
          addedGroups.Add(group);
        }

        foreach (var candidate in candidates)
        {
          AddRuntime(candidate);
          added.Add(candidate);
        }

        await _store.SaveSessionsAtomicAsync(
          candidates.Select(runtime => runtime.Definition).ToList(), token);
      }
      catch
      {
        // Undoes the commit: registered runtimes are removed and detached, each candidate is
        // disposed once, and new groups are removed from memory and from the store with
        // CancellationToken.None.
        foreach (var candidate in added)
        {
          if (_sessions.TryRemove(candidate.Definition.Id, out _))
          {
            DetachRuntime(candidate);
          }

          await candidate.DisposeAsync();
        }

        foreach (var candidate in candidates.Except(added))
        {
          await candidate.DisposeAsync();
        }

        foreach (var group in addedGroups)
        {
          _groups.TryRemove(group.Id, out _);
          await _store.DeleteGroupAsync(group.Id, CancellationToken.None);
        }

        throw;
      }

      // Events go out only after the whole import has committed.
      foreach (var candidate in candidates)
      {
        Publish("session.created", candidate.Definition.Id, candidate.Snapshot);
      }

      if (addedGroups.Count > 0)
      {
        Publish("session.group.updated", null, new { action = "imported", count = addedGroups.Count });
      }

      return new { imported = imported.Count };
    }
    finally
    {
      ScheduleRetentionCleanup();
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// Writes evidence files only inside the directory named by SOLDEBEX_ARTIFACT_ROOT, whose last
  /// path segment must start with "Soldebex_". A requested path with an extension sets both the
  /// directory and the file stem, and one without an extension sets only the directory. The default
  /// stem is "dralalin-evidence-" plus the UTC time as yyyyMMddHHmmss, and one file is written per
  /// requested format.
  /// </summary>
  private async Task<object?> ExportEvidenceAsync(JsonElement parameters, CancellationToken token)
  {
    var artifactRoot = Environment.GetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT");
    if (string.IsNullOrWhiteSpace(artifactRoot))
    {
      throw new EngineException("EVIDENCE_ROOT_REQUIRED", "Set SOLDEBEX_ARTIFACT_ROOT to an external Soldebex_<batchId> directory before exporting evidence.");
    }

    var rootDirectory = Path.GetFullPath(artifactRoot)
      .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    if (!new DirectoryInfo(rootDirectory).Name.StartsWith("Soldebex_", StringComparison.OrdinalIgnoreCase))
    {
      throw new EngineException("EVIDENCE_ROOT_REQUIRED", "SOLDEBEX_ARTIFACT_ROOT must name a Soldebex_<batchId> directory.");
    }

    var requestedPath = parameters.TryGetProperty("path", out var pathElement) ? pathElement.GetString() : null;
    var outputDirectory = rootDirectory;
    var fileStem = $"dralalin-evidence-{RuntimeClock.UtcNow:yyyyMMddHHmmss}";
    if (!string.IsNullOrWhiteSpace(requestedPath))
    {
      var fullPath = Path.GetFullPath(requestedPath);
      if (Path.HasExtension(fullPath))
      {
        outputDirectory = Path.GetDirectoryName(fullPath) ?? rootDirectory;
        fileStem = Path.GetFileNameWithoutExtension(fullPath);
      }
      else
      {
        outputDirectory = fullPath;
      }
    }

    // The output directory is checked before it is created, so nothing is created outside the
    // root.
    EnsureEvidencePath(rootDirectory, outputDirectory);

    Directory.CreateDirectory(outputDirectory);
    var requestedFormats = parameters.TryGetProperty("formats", out var formatsElement)
      ? DRALALINJson.DeserializeStrict<List<string>>(formatsElement, "evidence formats") ?? []
      : ["json"];
    // Formats are trimmed, lowercased and deduplicated. For example, [" JSON ", "json", "junit"]
    // gives json and junit, written as stem.json and stem.xml. Any format other than json, html or
    // junit fails before a file is written.
    var formats = requestedFormats
      .Where(format => !string.IsNullOrWhiteSpace(format))
      .Select(format => format.Trim().ToLowerInvariant())
      .Distinct(StringComparer.OrdinalIgnoreCase)
      .ToArray();
    if (formats.Length == 0)
    {
      throw new EngineException("EVIDENCE_FORMAT_REQUIRED", "Specify at least one evidence export format.");
    }

    if (formats.Any(format => format is not ("json" or "html" or "junit")))
    {
      throw new EngineException("EVIDENCE_FORMAT_UNSUPPORTED", "Evidence export supports json, html, and junit formats.");
    }

    var limit = parameters.TryGetProperty("limit", out var limitElement) ? Math.Clamp(limitElement.GetInt32(), 1, 2000) : 500;
    var sessionId = parameters.TryGetProperty("sessionId", out var sessionElement) ? sessionElement.GetString() : null;
    // Like interaction.list, reads four times the limit (up to 8000 logs) and keeps the first
    // limit logs that carry an interactionId.
    var records = await _store.QueryLogsAsync(limit * 4, sessionId, token: token);
    var evidence = records.Where(log => log.Metadata.ContainsKey("interactionId")).Take(limit).Select(log => new EvidenceExportEntry(
      log.Id,
      log.Timestamp,
      log.SessionId,
      log.Protocol,
      log.Direction,
      log.Metadata.GetValueOrDefault("interactionId"),
      log.Metadata.GetValueOrDefault("correlationId"),
      log.Metadata.GetValueOrDefault("resourceId"),
      log.Metadata.GetValueOrDefault("pointId"),
      log.Metadata.GetValueOrDefault("pointChanges"),
      Array.Empty<string>(),
      log.Endpoint,
      Convert.ToHexString(log.PayloadBytes),
      log.Payload,
      log.Metadata.GetValueOrDefault("observation"),
      log.Metadata.GetValueOrDefault("parseError"),
      log.Length,
      log.Status)).ToArray();
    var artifactPaths = new List<object>();
    foreach (var format in formats)
    {
      var extension = format == "junit" ? "xml" : format;
      var target = Path.Combine(outputDirectory, $"{fileStem}.{extension}");
      // Each final file path is checked as well, because the stem comes from the request.
      EnsureEvidencePath(rootDirectory, target);
      switch (format)
      {
        case "json":
          var json = JsonSerializer.Serialize(new { schemaVersion = 1, exportedAt = RuntimeClock.UtcNow, sessionId, evidence }, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true });
          // The whole JSON text passes through SecretRedactor before it is written.
          await File.WriteAllTextAsync(target, SecretRedactor.Redact(json)!, Encoding.UTF8, token);
          break;

        case "html":
          await File.WriteAllTextAsync(target, BuildEvidenceHtml(evidence), Encoding.UTF8, token);
          break;

        case "junit":
          await File.WriteAllTextAsync(target, BuildEvidenceJunit(evidence).ToString(), Encoding.UTF8, token);
          break;
      }

      artifactPaths.Add(new { format, path = target });
    }

    Publish("evidence.appended", sessionId, new { count = evidence.Length, artifactPaths });
    return new { count = evidence.Length, artifactPaths };
  }

  /// <summary>
  /// Throws unless candidate resolves to the root itself or a path below it. Example: root
  /// /data/Soldebex_a with /data/Soldebex_a/out/e.json gives "out/e.json" and passes, while
  /// /data/other gives "../other" and fails. A rooted result, as with a different drive, also
  /// fails. A name such as "..x" does not count as leaving the root.
  /// </summary>
  private static void EnsureEvidencePath(string rootDirectory, string candidate)
  {
    var relative = Path.GetRelativePath(rootDirectory, Path.GetFullPath(candidate));
    if (relative == ".." || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
      relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal) ||
      Path.IsPathRooted(relative))
    {
      throw new EngineException("EVIDENCE_PATH_FORBIDDEN", "Evidence output must stay inside the configured Soldebex batch directory.");
    }
  }

  /// <summary>
  /// Accepts a JSON number that fits in an int, or a string holding an integer in invariant culture
  /// such as "-5". "1.5", true or a number that is too large fail with PARAMETER_INVALID.
  /// </summary>
  private static int ParseInteger(JsonElement value, string name)
  {
    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
    {
      return number;
    }

    if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
    {
      return number;
    }

    throw new EngineException("PARAMETER_INVALID", name + " 必须是整数");
  }

  /// <summary>
  /// Builds one table row per entry, with each cell redacted and HTML-encoded by EncodeHtml, and
  /// redacts the finished page once more. Braces in the style sheet are doubled because the page is
  /// an interpolated string.
  /// </summary>
  private static string BuildEvidenceHtml(IReadOnlyList<EvidenceExportEntry> evidence)
  {
    var rows = string.Join(Environment.NewLine, evidence.Select(entry =>
      $"<tr><td>{EncodeHtml(entry.Timestamp.ToString("O"))}</td><td>{EncodeHtml(entry.Protocol)}</td><td>{EncodeHtml(entry.Direction)}</td><td>{EncodeHtml(Convert.ToString(entry.InteractionId))}</td><td>{EncodeHtml(Convert.ToString(entry.CorrelationId))}</td><td><code>{EncodeHtml(entry.Route)}</code></td><td><code>{EncodeHtml(entry.RawHex)}</code></td><td>{EncodeHtml(entry.ParseError?.ToString())}</td></tr>"));
    return SecretRedactor.Redact($"<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>DRALALIN evidence</title><style>body{{font:13px Segoe UI,sans-serif;margin:28px;color:#172033;background:#f5f7fb}}main{{max-width:1280px;margin:auto}}section{{background:#fff;border:1px solid #dbe2ea;border-radius:8px;padding:20px}}table{{width:100%;border-collapse:collapse}}th,td{{border-bottom:1px solid #e8edf3;padding:8px;text-align:left;vertical-align:top}}th{{background:#f4f7fb}}code{{font-family:Cascadia Mono,monospace;word-break:break-all}}</style></head><body><main><section><h1>DRALALIN protocol evidence</h1><p>Entries: {evidence.Count}</p><table><thead><tr><th>Timestamp</th><th>Protocol</th><th>Direction</th><th>Interaction</th><th>Correlation</th><th>Route</th><th>Raw hex</th><th>Parse error</th></tr></thead><tbody>{rows}</tbody></table></section></main></body></html>") ?? string.Empty;
  }

  /// <summary>
  /// Builds a JUnit-style document with one testcase per entry; entries with status "error" get a
  /// failure element and are counted in the failures attribute. Each testcase is named
  /// direction:interactionId, or direction:Id when there is no interaction id. Its system-out holds
  /// the redacted raw hex, route and payload text.
  /// </summary>
  private static XDocument BuildEvidenceJunit(IReadOnlyList<EvidenceExportEntry> evidence)
  {
    var suite = new XElement("testsuite",
      new XAttribute("name", "DRALALIN protocol evidence"),
      new XAttribute("tests", evidence.Count),
      new XAttribute("failures", evidence.Count(entry => entry.Status == "error")),
      new XAttribute("timestamp", RuntimeClock.UtcNow.ToString("O")));
    foreach (var entry in evidence)
    {
      var testCase = new XElement("testcase",
        new XAttribute("classname", entry.Protocol),
        new XAttribute("name", $"{entry.Direction}:{entry.InteractionId ?? entry.Id}"));
      if (entry.Status == "error")
      {
        testCase.Add(new XElement("failure", new XAttribute("message", SecretRedactor.Redact(entry.ParseError?.ToString()) ?? "Protocol frame failed")));
      }

      testCase.Add(new XElement("system-out", SecretRedactor.Redact($"rawHex={entry.RawHex}{Environment.NewLine}route={entry.Route}{Environment.NewLine}payload={entry.PayloadText}")!));
      suite.Add(testCase);
    }

    return new XDocument(new XElement("testsuites", suite));
  }

  /// <summary>
  /// Redaction runs before encoding, and null becomes an empty string.
  /// </summary>
  private static string EncodeHtml(string? value) =>
    WebUtility.HtmlEncode(SecretRedactor.Redact(value) ?? string.Empty);

  /// <summary>
  /// One exported evidence item. ExportEvidenceAsync always leaves ArtifactRefs empty, and
  /// ProtocolFields holds the stored observation fields.
  /// </summary>
  private sealed record EvidenceExportEntry(
    string? Id,
    DateTimeOffset Timestamp,
    string? SessionId,
    string? Protocol,
    string? Direction,
    object? InteractionId,
    object? CorrelationId,
    object? ResourceId,
    object? PointId,
    object? PointChanges,
    IReadOnlyList<string> ArtifactRefs,
    string? Route,
    string RawHex,
    string PayloadText,
    object? ProtocolFields,
    object? ParseError,
    int ByteLength,
    string? Status);

  /// <summary>
  /// Completed false means the legacy file exists but could not be imported. InitializeAsync then
  /// leaves the marker unset, so the import is tried again at the next start.
  /// </summary>
  private sealed record LegacyMigrationResult(IReadOnlyList<SessionDefinition> Definitions, bool Completed);

  /// <summary>
  /// Writes up to the 2000 newest logs, optionally for one session, as CSV. Text fields are quoted
  /// with inner quotes doubled, so He said "hi" becomes "He said ""hi""", and Length is written
  /// unquoted.
  /// </summary>
  private async Task<object?> ExportLogsAsync(JsonElement parameters, CancellationToken token)
  {
    var path = GetRequiredPath(parameters);
    var sessionId = parameters.TryGetProperty("sessionId", out var session) ? session.GetString() : null;
    var logs = await _store.QueryLogsAsync(2000, sessionId, token: token);
    var builder = new StringBuilder();
    builder.AppendLine("Timestamp,Session,Protocol,Direction,Source,Endpoint,Length,Payload");
    foreach (var log in logs)
    {
      builder.Append('"').Append(log.Timestamp.ToString("O")).Append("\",")
        .Append('"').Append(EscapeCsv(log.SessionName)).Append("\",")
        .Append('"').Append(EscapeCsv(log.Protocol)).Append("\",")
        .Append('"').Append(EscapeCsv(log.Direction)).Append("\",")
        .Append('"').Append(EscapeCsv(log.Source)).Append("\",")
        .Append('"').Append(EscapeCsv(log.Endpoint)).Append("\",")
        .Append(log.Length).Append(',')
        .Append('"').Append(EscapeCsv(log.Payload)).AppendLine("\"");
    }

    await File.WriteAllTextAsync(path, builder.ToString(), Encoding.UTF8, token);
    return new { path, rows = logs.Count };
  }

  /// <summary>
  /// Imports the legacy sessions.json once; a missing file counts as done with no sessions.
  /// Otherwise the file is parsed with default serializer options, each entry is mapped to a
  /// SessionDefinition, the file is copied to a timestamped backup, and the result is saved
  /// atomically. Any failure, including a backup name that already exists, is logged and reported
  /// as not completed with no sessions.
  /// </summary>
  private async Task<LegacyMigrationResult> MigrateLegacySessionsAsync(CancellationToken token)
  {
    var legacyPath = Path.Combine(AppPaths.LegacyDirectory, "sessions.json");
    if (!File.Exists(legacyPath))
    {
      return new LegacyMigrationResult([], Completed: true);
    }

    try
    {
      var json = await File.ReadAllTextAsync(legacyPath, token);
      var legacy = JsonSerializer.Deserialize<List<ConnectionConfig>>(json) ?? [];
      // A blank legacy id gets a new GUID. Protocols other than MQTT, TCP and UDP become TCP, and
      // boolean hex flags become the "Hex" or "Text" format names.
      var result = legacy.Select(x => new SessionDefinition
      {
        Id = string.IsNullOrWhiteSpace(x.Id) ? Guid.NewGuid().ToString("N") : x.Id,
        Name = x.Name,
        Protocol = x.Protocol switch
        {
          ProtocolType.Mqtt => "MQTT",
          ProtocolType.Tcp => "TCP",
          ProtocolType.Udp => "UDP",
          _ => "TCP"
        },
        Host = x.Host,
        Port = x.Port,
        ClientId = x.ClientId,
        Username = x.Username,
        Password = x.Password,
        UseTls = x.UseTls,
        KeepAliveSeconds = x.KeepAliveSeconds,
        CleanSession = x.CleanSession,
        MqttProtocolVersion = x.MqttProtocolVersion,
        TimeoutMs = x.TimeoutMs,
        TcpLineMode = x.TcpLineMode,
        UdpLocalPort = x.UdpLocalPort,
        UdpTargetAddress = x.UdpTargetAddress,
        UdpTargetPort = x.UdpTargetPort,
        UdpBroadcastEnabled = x.UdpBroadcastEnabled,
        Subscriptions = x.Subscriptions.Select(s => new SubscriptionDefinition
        {
          Topic = s.Topic,
          Qos = s.Qos
        }).ToList(),
        ScheduledSend = new ScheduledSendDefinition
        {
          Enabled = x.ScheduledSend.Enabled,
          IntervalMs = x.ScheduledSend.IntervalMs,
          RepeatCount = x.ScheduledSend.RepeatCount,
          SendOnConnect = x.ScheduledSend.SendOnConnect,
          SendImmediately = x.ScheduledSend.SendImmediately,
          Payload = x.ScheduledSend.SendPayload,
          Route = x.ScheduledSend.RouteTopicOrTarget,
          Format = x.ScheduledSend.SendAsHex ? "Hex" : "Text",
          Qos = x.ScheduledSend.Qos,
          Retain = x.ScheduledSend.Retain
        },
        AutoReply = new AutoReplyDefinition
        {
          Enabled = x.AutoReply.Enabled,
          MatchMode = x.AutoReply.MatchMode.ToString(),
          MatchValue = x.AutoReply.MatchValue,
          ResponsePayload = x.AutoReply.ResponsePayload,
          ResponseFormat = x.AutoReply.ResponseAsHex ? "Hex" : "Text",
          ResponseDelayMs = x.AutoReply.ResponseDelayMs,
          UseOriginalRoute = x.AutoReply.UseOriginalRoute,
          TargetRoute = x.AutoReply.TargetRouteOverride,
          MaxPerMinute = x.AutoReply.MaxPerMinute
        }
      }).ToList();

      var backup = legacyPath + $".v1-backup-{RuntimeClock.LocalNow.LocalDateTime:yyyyMMddHHmmss}";
      // The backup is made before the store write, so the original file is copied even if saving
      // then fails.
      File.Copy(legacyPath, backup, false);
      await _store.SaveSessionsAtomicAsync(result, token);
      return new LegacyMigrationResult(result, Completed: true);
    }
    catch (Exception exception)
    {
      AppDiagnostics.Write("LegacyMigration", exception);
      return new LegacyMigrationResult([], Completed: false);
    }
  }

  /// <summary>
  /// Provides default settings per protocol for session.create without a definition; a blank name
  /// becomes the protocol plus a suffix. Only the protocols listed here have defaults, so a
  /// protocol CreateRuntime accepts but this switch lacks, such as IEC103 or OPC_UA, fails here
  /// with PROTOCOL_INVALID.
  /// </summary>
  private static SessionDefinition CreateDefaultDefinition(string name, string protocol)
  {
    var definition = new SessionDefinition
    {
      Name = string.IsNullOrWhiteSpace(name) ? protocol + " 会话" : name,
      Protocol = protocol
    };

    switch (protocol)
    {
      case "MQTT":
        definition.Host = "127.0.0.1";
        definition.Port = 1883;
        // Cut to 18 characters: "dralalin-" plus 13 hex digits.
        definition.ClientId = $"dralalin-{Guid.NewGuid():N}"[..18];
        break;

      case "TCP":
        definition.Host = "127.0.0.1";
        definition.Port = 9000;
        break;

      case "UDP":
        definition.Host = "127.0.0.1";
        definition.Port = 5000;
        definition.UdpLocalPort = 5000;
        definition.UdpTargetAddress = "127.0.0.1";
        definition.UdpTargetPort = 5000;
        break;

      case "ModbusTCP":
        definition.Host = "0.0.0.0";
        definition.Port = 502;
        definition.Transport = "TCP";
        break;

      case "ModbusRTU":
        definition.Host = "127.0.0.1";
        definition.Port = 8899;
        definition.Transport = "TCP";
        break;

      case "JT808":
        definition.Host = "127.0.0.1";
        definition.Port = 7611;
        definition.Transport = "TCP";
        break;

      case "DLT645_1997":
      case "DLT645_2007":
        definition.Host = "127.0.0.1";
        definition.Port = 9000;
        definition.Transport = "TCP";
        definition.Dlt645MeterAddress = "000000000001";
        definition.Dlt645Points =
        [
          new DRALALIN.Protocols.Dlt645.Dlt645PointDefinition
          {
            // The data identifier depends on the protocol version.
            DataIdentifier = protocol == "DLT645_1997" ? "9010" : "00010000",
            ValueHex = "12345678",
            Writable = true
          }
        ];
        break;

      case "IEC104":
        definition.Host = "0.0.0.0";
        definition.Port = 2404;
        definition.Transport = "TCP";
        definition.Iec104CommonAddress = 1;
        // The sample point is at object address 1001 with the boolean value true and quality
        // "GOOD".
        definition.Iec104Points =
        [
          new DRALALIN.Protocols.Iec104.Iec104PointDefinition
          {
            InformationObjectAddress = 1001,
            Type = "M_SP_NA_1",
            Value = JsonSerializer.SerializeToElement(true),
            Quality = "Good".ToUpperInvariant(),
            Writable = true
          }
        ];
        break;

      default:
        throw new EngineException("PROTOCOL_INVALID", "不支持的协议：" + protocol);
    }

    return definition;
  }

  private ISessionRuntime GetRuntime(JsonElement parameters)
  {
    return GetRuntime(GetSessionId(parameters));
  }

  /// <summary>
  /// Unknown ids fail with SESSION_NOT_FOUND, and the message includes the id.
  /// </summary>
  private ISessionRuntime GetRuntime(string id)
  {
    if (_sessions.TryGetValue(id, out var runtime))
    {
      return runtime;
    }

    throw new EngineException("SESSION_NOT_FOUND", "会话不存在：" + id);
  }

  /// <summary>
  /// Gives callers in the assembly a JSON round-trip copy of a live definition, so they can change
  /// it without touching the running session.
  /// </summary>
  internal SessionDefinition CloneSessionDefinitionInternal(string id)
  {
    return JsonSerializer.Deserialize<SessionDefinition>(
      JsonSerializer.Serialize(GetRuntime(id).Definition, DRALALINJson.Options),
      DRALALINJson.Options) ?? throw new EngineException("SESSION_CONFIG_INVALID", "会话配置无效");
  }

  /// <summary>
  /// Creates an in-memory session for agents. The caller's definition is copied first, so later
  /// changes on either side stay independent. The session always gets a new id and is marked
  /// ephemeral, validated and grouped, and if it is ungrouped it also gets a fresh deadline. It is
  /// never stored.
  /// </summary>
  internal async Task<SessionSnapshot> CreateEphemeralSessionAsync(SessionDefinition definition, CancellationToken token)
  {
    await _sessionMutationGate.WaitAsync(token);
    try
    {
      definition = JsonSerializer
        .Deserialize<SessionDefinition>(
          JsonSerializer.Serialize(definition, DRALALINJson.Options), DRALALINJson.Options)
        ?? throw new EngineException("SESSION_CONFIG_INVALID", "会话配置无效");

      definition.Id = Guid.NewGuid().ToString("N");
      definition.IsEphemeral = true;
      SessionDefinitionValidation.ValidateExternal(definition);
      NormalizeSessionMetadata(definition);
      ApplyUngroupedRetentionTransition(definition, string.Empty);
      definition.CreatedAt = _timeProvider.GetLocalNow();
      var runtime = CreateRuntime(definition);
      AddRuntime(runtime);
      _ephemeralSessionIds[definition.Id] = 0;
      Publish("session.created", definition.Id, runtime.Snapshot);
      await Task.CompletedTask;
      return runtime.Snapshot;
    }
    finally
    {
      ScheduleRetentionCleanup();
      _sessionMutationGate.Release();
    }
  }

  /// <summary>
  /// Refuses ids that are not ephemeral, so this path cannot remove a stored session. The actual
  /// delete goes through DeleteSessionAsync and its gate.
  /// </summary>
  internal async Task DeleteEphemeralSessionAsync(string id, CancellationToken token)
  {
    if (!_ephemeralSessionIds.ContainsKey(id))
    {
      throw new EngineException("SESSION_LEASE_INVALID", "Refusing to delete a session that is not owned by an agent lease.");
    }

    await DeleteSessionAsync(id, token);
  }

  internal SessionSnapshot GetSessionSnapshotForAgent(string id)
  {
    return GetRuntime(id).Snapshot;
  }

  internal async Task<SendReceipt> SendWithReceiptForAgentAsync(SendMessageRequest request, CancellationToken token)
  {
    if (GetRuntime(request.SessionId) is not SessionRuntimeBase runtime)
    {
      throw new EngineException("CAPABILITY_NOT_SUPPORTED", "当前会话不支持发送回执");
    }

    return await runtime.SendWithReceiptAsync(request, token);
  }

  internal Task<object?> ExecuteSessionForAgentAsync(string id, string command, JsonElement parameters, CancellationToken token)
  {
    return GetRuntime(id).ExecuteAsync(command, parameters, token);
  }

  internal Task ConnectSessionForAgentAsync(string id, CancellationToken token)
  {
    return GetRuntime(id).ConnectAsync(token);
  }

  internal Task DisconnectSessionForAgentAsync(string id, CancellationToken token)
  {
    return GetRuntime(id).DisconnectAsync(token);
  }

  /// <summary>
  /// In-memory logs come back in arrival order, and the last limit records are the newest; a limit
  /// below 1 is treated as 1. An ephemeral session that has not logged any message has no queue
  /// yet, so the query falls through to the store.
  /// </summary>
  internal Task<IReadOnlyList<LogRecord>> QueryLogsForAgentAsync(string id, int limit, CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    if (_ephemeralLogs.TryGetValue(id, out var queue))
    {
      return Task.FromResult<IReadOnlyList<LogRecord>>(
        queue.ToArray().TakeLast(Math.Max(1, limit)).ToList());
    }

    return _store.QueryLogsAsync(limit, id, token: token);
  }

  internal bool IsEphemeralSession(string id) => _ephemeralSessionIds.ContainsKey(id);

  /// <summary>
  /// PersistMessageAsync logs the sent frame asynchronously, so this polls every 20 ms for up to 3
  /// seconds for the log with the receipt's LogId. A log that is found must be outbound, come from
  /// DeviceStateReport and match the receipt's lowercase hex SHA-256; otherwise
  /// JSON_DEVICE_REPORT_EVIDENCE_MISMATCH is thrown.
  /// </summary>
  private async Task<LogRecord> FindSentReportFrameAsync(
    JsonDeviceStateReportReceipt report, CancellationToken token)
  {
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
    deadline.CancelAfter(TimeSpan.FromSeconds(3));
    // When the 3-second deadline expires, the wait ends with JSON_DEVICE_REPORT_LOG_UNAVAILABLE.
    // Cancellation by the caller is not caught and propagates as cancellation.
    try
    {
      while (true)
      {
        var artifact = (await QueryLogsForAgentAsync(report.SessionId, 5000, deadline.Token))
          .FirstOrDefault(log => log.Id == report.LogId);
        if (artifact is not null)
        {
          if (artifact.Direction != "out" ||
            artifact.Source != "DeviceStateReport" ||
            Convert.ToHexString(SHA256.HashData(artifact.PayloadBytes)).ToLowerInvariant() !=
              report.SendReceipt.PayloadSha256)
          {
            throw new EngineException(
              "JSON_DEVICE_REPORT_EVIDENCE_MISMATCH",
              "Sent report log does not match the send receipt.");
          }

          return artifact;
        }

        await Task.Delay(20, deadline.Token);
      }
    }
    catch (OperationCanceledException) when (!token.IsCancellationRequested)
    {
      throw new EngineException(
        "JSON_DEVICE_REPORT_LOG_UNAVAILABLE",
        "Report was sent but its raw log is unavailable; do not retry this report id.");
    }
  }

  internal int EphemeralSessionCount => _ephemeralSessionIds.Count;

  /// <summary>
  /// The value must be a non-blank JSON string, and it is returned untrimmed, unlike groupId.
  /// </summary>
  private static string GetSessionId(JsonElement parameters)
  {
    if (!parameters.TryGetProperty("sessionId", out var value) || string.IsNullOrWhiteSpace(value.GetString()))
    {
      throw new EngineException("SESSION_ID_REQUIRED", "缺少 sessionId");
    }

    return value.GetString()!;
  }

  private static string GetRequiredPath(JsonElement parameters)
  {
    if (!parameters.TryGetProperty("path", out var value) || string.IsNullOrWhiteSpace(value.GetString()))
    {
      throw new EngineException("FILE_PATH_REQUIRED", "缺少文件路径");
    }

    return value.GetString()!;
  }

  /// <summary>
  /// Lists pinned sessions first, then sorts by name ignoring case in the current culture.
  /// </summary>
  private IReadOnlyList<SessionSnapshot> GetSnapshots()
  {
    return _sessions.Values
      .Select(x => x.Snapshot)
      .OrderByDescending(x => x.Pinned)
      .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
      .ToList();
  }

  /// <summary>
  /// Best effort: a failing disconnect is logged and the remaining sessions are still disconnected.
  /// </summary>
  private async Task DisconnectAllAsync(CancellationToken token)
  {
    foreach (var runtime in _sessions.Values)
    {
      try
      {
        await runtime.DisconnectAsync(token);
      }
      catch (Exception error)
      {
        AppDiagnostics.Write("DisconnectAll", error);
      }
    }
  }

  /// <summary>
  /// Handlers run synchronously on the publishing thread. Each event gets the next sequence number
  /// and the provider's local time.
  /// </summary>
  private void Publish(string eventName, string? sessionId, object? data)
  {
    EventRaised?.Invoke(this, new EngineEvent(
      Interlocked.Increment(ref _sequence),
      eventName,
      sessionId,
      _timeProvider.GetLocalNow(),
      data));
  }

  private void EnsureInitialized()
  {
    if (!_initialized)
    {
      throw new EngineException("APP_NOT_INITIALIZED", "会话引擎尚未初始化");
    }
  }

  private ScenarioRunner Automation => _automation
    ?? throw new EngineException("AUTOMATION_NOT_INITIALIZED", "自动化引擎尚未初始化");

  private DeviceAgentCoordinator DeviceAgents => _deviceAgents
    ?? throw new EngineException("DEVICE_AGENT_NOT_INITIALIZED", "设备代理尚未初始化");

  /// <summary>
  /// Throws on invalid byte sequences instead of substituting characters, which IsMostlyPrintable
  /// uses to detect binary data.
  /// </summary>
  private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

  /// <summary>
  /// An empty payload counts as text. Otherwise the bytes must be valid UTF-8, and at least 85% of
  /// them must be printable ASCII, tab, LF, CR or bytes of 128 and up. Example: 20 bytes with 3
  /// other control bytes give 17 of 20, exactly 85%, so they are text; with 4 control bytes they
  /// give 80% and are logged as hex.
  /// </summary>
  private static bool IsMostlyPrintable(byte[] value)
  {
    if (value.Length == 0)
    {
      return true;
    }

    try
    {
      StrictUtf8.GetCharCount(value);
    }
    catch (DecoderFallbackException)
    {
      return false;
    }

    var printable = value.Count(x => x is >= 32 and <= 126 or 9 or 10 or 13 || x >= 128);
    return printable >= value.Length * 0.85;
  }

  private static string EscapeCsv(string? value)
  {
    return (value ?? string.Empty).Replace("\"", "\"\"");
  }

  /// <summary>
  /// Marks the engine disposed first, so retention code stops scheduling and the inline check in
  /// ExecuteAsync no longer fires, and then disposes the timer. Taking and releasing
  /// _sessionMutationGate waits for any running mutation or cleanup to finish before runtimes are
  /// torn down; later cleanup attempts see _disposed and return. Agents, automation and the
  /// registered runtimes are then disposed, the maps cleared, and finally the store and both gates
  /// disposed.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    _disposed = true;
    Volatile.Write(ref _nextRetentionCheckTicks, long.MaxValue);
    if (_retentionTimer is not null)
    {
      await _retentionTimer.DisposeAsync();
    }

    _retentionTimer = null;
    await _sessionMutationGate.WaitAsync();
    _sessionMutationGate.Release();

    if (_deviceAgents is not null)
    {
      await _deviceAgents.DisposeAsync();
      _deviceAgents = null;
    }

    if (_automation is not null)
    {
      _automation.EventRaised -= OnAutomationEvent;
      await _automation.DisposeAsync();
      _automation = null;
    }

    foreach (var runtime in _sessions.Values)
    {
      runtime.SnapshotChanged -= OnSnapshotChanged;
      runtime.MessageReceived -= OnMessageReceived;
      await runtime.DisposeAsync();
    }

    _sessions.Clear();
    _groups.Clear();
    _ephemeralSessionIds.Clear();
    _ephemeralLogs.Clear();
    await _codex.DisposeAsync();
    await _store.DisposeAsync();
    _lifecycleGate.Dispose();
    _sessionMutationGate.Dispose();
  }
}
