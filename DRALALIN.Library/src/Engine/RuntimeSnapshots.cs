/*
 * Holds the plain data objects passed between the engine and its callers: a session state
 * snapshot, its subscription rows, an outgoing send request and the receipt returned for it, an
 * in-memory message, a log entry and an error shape. None of these types has behaviour beyond
 * default values and derived properties. Timestamps come from RuntimeClock, or from a TimeProvider
 * passed to RuntimeMessage's internal constructor.
 */
using System;
using System.Collections.Generic;
using DRALALIN.Core;

namespace DRALALIN.Engine;

/// <summary>
/// Every property is init-only, so a snapshot cannot change after its object initializer runs.
/// Members marked required must be set in that initializer or the code will not compile.
/// </summary>
public sealed class SessionSnapshot
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Protocol { get; init; }

    /// <summary>
    /// Used when the creator sets no group; GroupName's default is the display label paired with
    /// this id.
    /// </summary>
    public string GroupId { get; init; } = "system-ungrouped";

    public string GroupName { get; init; } = "未分组";

    public required string State { get; init; }

    public required string Host { get; init; }

    public required int Port { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset? UngroupedExpiresAt { get; init; }

    public bool Pinned { get; init; }

    public bool IsEphemeral { get; init; }

    public string LocalEndpoint { get; init; }

    /// <summary>
    /// Both values are preformatted display text, so "--" and "--:--:--" are placeholders rather
    /// than parsed values.
    /// </summary>
    public string LastActivity { get; init; } = "--";

    public string Duration { get; init; } = "--:--:--";

    public string? ClientId { get; init; }

    public string? Username { get; init; }

    public string MqttProtocolVersion { get; init; }

    public int KeepAliveSeconds { get; init; }

    public bool CleanSession { get; init; }

    public bool UseTls { get; init; }

    public string? HttpTlsCertificateSha256 { get; init; }

    public int TimeoutMs { get; init; }

    public bool AutoReconnect { get; init; }

    public int ReconnectIntervalMs { get; init; }

    public bool TcpLineMode { get; init; }

    public int UdpLocalPort { get; init; }

    public string? UdpTargetAddress { get; init; }

    public int UdpTargetPort { get; init; }

    public bool UdpBroadcastEnabled { get; init; }

    public int Unread { get; init; }

    public bool TimerRunning { get; init; }

    public bool AutoReply { get; init; }

    public long UplinkMsgs { get; init; }

    public long DownlinkMsgs { get; init; }

    public long UplinkBytes { get; init; }

    public long DownlinkBytes { get; init; }

    public DateTimeOffset? ConnectedAt { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    public long ConnectionGeneration { get; init; }

    public DateTimeOffset LastStateChangedAt { get; init; }

    public long SubscriptionGeneration { get; init; }

    /// <summary>
    /// The nullable fields from here down are protocol-specific, so a snapshot can leave any of
    /// them unset as null.
    /// </summary>
    public string? AppProtocol { get; init; }

    public string? Transport { get; init; }

    public string? Mode { get; init; }

    public int? UnitId { get; init; }

    public int? ClientCount { get; init; }

    public double? AvgResponseMs { get; init; }

    public string? UpTopic { get; init; }

    public string? DownTopic { get; init; }

    public string? JtVersion { get; init; }

    public string? Phone { get; init; }

    public bool? Registered { get; init; }

    public bool? Authed { get; init; }

    public string? MeterAddress { get; init; }

    public string? DltVersion { get; init; }

    public int? DltPointCount { get; init; }

    public int? Iec104CommonAddress { get; init; }

    public int? Iec104PointCount { get; init; }

    public IReadOnlyList<SubscriptionSnapshot>? Subscriptions { get; init; }
}

/// <summary>
/// As a positional record it compares by value, so two rows with identical fields are equal.
/// </summary>
public sealed record SubscriptionSnapshot(
    string Id,
    string Topic,
    int Qos,
    int Received,
    string LastAt,
    bool Active);

/// <summary>
/// Unlike the snapshot, this request is mutable. Anything the caller leaves unset keeps an empty
/// string, a Format of "Text", a Source of "Manual", or a Qos of 0.
/// </summary>
public sealed class SendMessageRequest
{
    public string SessionId { get; set; } = string.Empty;

    public string Route { get; set; } = string.Empty;

    public string Payload { get; set; } = string.Empty;

    public string Format { get; set; } = "Text";

    public string Source { get; set; } = "Manual";

    public int Qos { get; set; }

    public bool Retain { get; set; }

    public string? ResourceId { get; set; }

    public string? CorrelationId { get; set; }
}

/// <summary>
/// Session carries the whole snapshot taken with the receipt, alongside the send details.
/// </summary>
public sealed record SendReceipt(
    string SessionId,
    string Protocol,
    string Route,
    string Format,
    int Qos,
    bool Retain,
    int ByteLength,
    string PayloadSha256,
    DateTimeOffset SentAt,
    SessionSnapshot Session)
{
    /// <summary>
    /// Stays null unless the creator sets it, since it has no default.
    /// </summary>
    public MqttPublishConfirmation? ProtocolConfirmation { get; init; }

    public string LogId { get; init; } = string.Empty;

    public string InteractionId { get; init; } = string.Empty;

    public string CorrelationId { get; init; } = string.Empty;
}

public sealed class RuntimeMessage
{
    /// <summary>
    /// Delegates to the internal constructor with RuntimeClock.System, so Timestamp is read from
    /// the system clock at construction.
    /// </summary>
    public RuntimeMessage()
        : this(RuntimeClock.System)
    {
    }

    /// <summary>
    /// Each instance gets a fresh id in the "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Source { get; init; } = "System";

    public string Route { get; init; } = string.Empty;

    public Dictionary<string, object?> Metadata { get; init; } = new();

    internal RuntimeMessage(TimeProvider timeProvider)
    {
        // Runs before any object initializer, so a Timestamp given in the initializer replaces
        // this value.
        Timestamp = timeProvider.GetLocalNow();
    }

    public required byte[] Payload { get; init; }

    public required string Direction { get; init; }

    public DateTimeOffset Timestamp { get; init; }
}

public sealed class LogRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Evaluated once per instance at construction, not when the record is later written out.
    /// </summary>
    public DateTimeOffset Timestamp { get; set; } = RuntimeClock.LocalNow;

    public string Direction { get; set; } = "in";

    public string Protocol { get; set; } = string.Empty;

    public string SessionId { get; set; } = string.Empty;

    public string SessionName { get; set; } = string.Empty;

    public string Source { get; set; } = "System";

    public string Endpoint { get; set; } = string.Empty;

    public byte[] PayloadBytes { get; set; } = Array.Empty<byte>();

    public string Payload { get; set; } = string.Empty;

    public string Preview { get; set; } = string.Empty;

    public string Format { get; set; } = "Text";

    public string Status { get; set; } = "ok";

    public string? Error { get; set; }

    public Dictionary<string, object?> Metadata { get; set; } = new();

    /// <summary>
    /// Converts to the machine's local time before formatting. For example, a timestamp at
    /// 14:03:07.125 local time yields "14:03:07.125".
    /// </summary>
    public string Time => Timestamp.ToLocalTime().ToString("HH:mm:ss.fff");

    public string FullTime => Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");

    /// <summary>
    /// Counts the bytes in PayloadBytes, not the characters of Payload. An empty byte array gives
    /// 0.
    /// </summary>
    public int Length => PayloadBytes.Length;
}

/// <summary>
/// Detail defaults to null and Retryable defaults to false when the creator omits them.
/// </summary>
public sealed record BridgeError(string Code, string Message, string? Detail = null, bool Retryable = false);
