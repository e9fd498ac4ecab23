/*
 * Holds the settable settings for one connection session, with defaults that apply when nothing is
 * assigned. Examples are host localhost, port 1883, MQTT version 3.1.1 over TCP, a 60-second
 * keep-alive, a 3000 ms timeout and reconnecting every 3000 ms. The subscription list and the
 * nested scheduled-send and auto-reply objects start non-null, so readers can use them without
 * null checks.
 */
namespace DRALALIN.Models;

public sealed class ConnectionConfig
{
    /// <summary>
    /// A new config gets a fresh GUID in the 32-digit "N" form with no hyphens, so configs built
    /// without an explicit Id still get distinct keys.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Session";
    public ProtocolType Protocol { get; set; }
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 1883;
    public string? ClientId { get; set; }
    public int KeepAliveSeconds { get; set; } = 60;
    public bool CleanSession { get; set; } = true;
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool UseTls { get; set; }
    public string MqttProtocolVersion { get; set; } = "3.1.1";
    public string Transport { get; set; } = "TCP";
    public string MqttWebSocketPath { get; set; } = "/mqtt";
    public int TimeoutMs { get; set; } = 3000;
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectIntervalMs { get; set; } = 3000;
    public string? MqttWillTopic { get; set; }
    public string? MqttWillPayload { get; set; }
    public int MqttWillQos { get; set; }
    public bool MqttWillRetain { get; set; }
    public bool TcpLineMode { get; set; }
    public int UdpLocalPort { get; set; }
    public string UdpTargetAddress { get; set; } = "127.0.0.1";
    public int UdpTargetPort { get; set; } = 7000;
    public bool UdpBroadcastEnabled { get; set; }
    public List<SubscriptionItem> Subscriptions { get; set; } = [];
    public ScheduledSendConfig ScheduledSend { get; set; } = new();
    public AutoReplyRule AutoReply { get; set; } = new();
}

/// <summary>
/// Settings for a repeated outgoing send. It starts disabled, with a 1000 ms interval, an empty
/// payload and an empty route.
/// </summary>
public sealed class ScheduledSendConfig
{
    public bool Enabled { get; set; }
    public int IntervalMs { get; set; } = 1000;
    public int RepeatCount { get; set; }
    public bool SendOnConnect { get; set; }
    public bool SendImmediately { get; set; }
    public string SendPayload { get; set; } = string.Empty;
    public string RouteTopicOrTarget { get; set; } = string.Empty;
    public int Qos { get; set; }
    public bool Retain { get; set; }
    public bool SendAsHex { get; set; }
}

/// <summary>
/// Auto-reply settings. They start disabled, with payload-contains matching, an empty match value
/// and UseOriginalRoute switched on.
/// </summary>
public sealed class AutoReplyRule
{
    public bool Enabled { get; set; }
    public AutoReplyMatchMode MatchMode { get; set; } = AutoReplyMatchMode.PayloadContains;
    public string MatchValue { get; set; } = string.Empty;
    public string ResponsePayload { get; set; } = string.Empty;
    public int ResponseDelayMs { get; set; }
    public bool UseOriginalRoute { get; set; } = true;
    public string TargetRouteOverride { get; set; } = string.Empty;
    public bool ResponseAsHex { get; set; }
    public int MaxPerMinute { get; set; }
}
