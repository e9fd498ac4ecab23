/*
 * Immutable record of one engine event: its sequence number, event name, session, timestamp and
 * payload.
 */
using System.Text.Json;
using System.Collections.Concurrent;

namespace DRALALIN.Engine;

public sealed record EngineEvent(long Sequence, string Event, string SessionId, DateTimeOffset Timestamp, object Data);
