/*
 * Holds one session's configuration as a flat, mutable set of properties for MQTT, TCP, UDP,
 * Modbus, JT808, dlt645, IEC 104 and other protocols, each with a default so a fresh instance
 * already describes an MQTT session over TCP to localhost:1883. Properties are plain get/set with
 * no validation, so out-of-range values are stored as given. IsEphemeral and GroupName carry
 * JsonIgnore, so JSON neither writes nor reads them.
 */
using System.Text.Json.Serialization;
using DRALALIN.Protocols.Dlt645;
using DRALALIN.Protocols.Iec103;
using DRALALIN.Protocols.Iec104;
using DRALALIN.Protocols.Modbus;
using DRALALIN.Protocols.OpcUa;

namespace DRALALIN.Engine;

public sealed class SessionDefinition
{
    /// <summary>
    /// A new instance gets a fresh GUID in 32-digit form without hyphens; deserialization replaces
    /// it when the JSON carries an id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "新建会话";
    /// <summary>
    /// Not serialized, so a session loaded from JSON has IsEphemeral false.
    /// </summary>
    [JsonIgnore]
    public bool IsEphemeral { get; set; }
    public DateTimeOffset CreatedAt { get; set; } = RuntimeClock.LocalNow;
    /// <summary>
    /// New sessions fall in the system-ungrouped group; GroupName comes back as its default after
    /// loading unless set again.
    /// </summary>
    public string GroupId { get; set; } = "system-ungrouped";
    [JsonIgnore]
    public string GroupName { get; set; } = "未分组";
    public DateTimeOffset? UngroupedExpiresAt { get; set; }
    public string Protocol { get; set; } = "MQTT";
    public string Transport { get; set; } = "TCP";
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 1883;
    public int TimeoutMs { get; set; } = 5000;
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectIntervalMs { get; set; } = 3000;
    public int KeepAliveSeconds { get; set; } = 60;
    public bool CleanSession { get; set; } = true;
    public string MqttProtocolVersion { get; set; } = "3.1.1";
    public string MqttWebSocketPath { get; set; } = "/mqtt";
    public bool Pinned { get; set; }
    public string? ClientId { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool UseTls { get; set; }
    public string UdpTargetAddress { get; set; } = "127.0.0.1";
    public int UdpTargetPort { get; set; } = 5000;
    public string? HttpTlsCertificateSha256 { get; set; }
    public int UnitId { get; set; } = 1;
    public int MaxClients { get; set; } = 16;
    public string RequestTopic { get; set; } = "device/modbus/down";
    public string ResponseTopic { get; set; } = "device/modbus/up";
    public int Qos { get; set; } = 1;
    /// <summary>
    /// Collections start empty rather than null, so a fresh instance can be enumerated directly.
    /// </summary>
    public List<ModbusThingModelDefinition> ModbusThingModels { get; set; } = [];
    public string JtVersion { get; set; } = "2019";
    public string TerminalPhone { get; set; } = "018912345678";
    public string AuthCode { get; set; } = string.Empty;
    public string ManufacturerId { get; set; } = "LNKPL";
    public string TerminalModel { get; set; } = "LP-808";
    public string TerminalId { get; set; } = "LP00001";
    public string PlateNumber { get; set; } = "京A88888";
    public int ProvinceId { get; set; } = 11;
    public int CityId { get; set; } = 100;
    public int HeartbeatSeconds { get; set; } = 30;
    public string Dlt645MeterAddress { get; set; } = "000000000001";
    public List<Dlt645PointDefinition> Dlt645Points { get; set; } = [];
    public int Dlt645MaxFrameBytes { get; set; } = 1024;
    public bool Dlt645IncludePreamble { get; set; }
    public int Iec104OriginatorAddress { get; set; }
    public int Iec104CommonAddress { get; set; } = 1;
    /// <summary>
    /// IEC 104 header field lengths in bytes: cause of transmission 2, common address 2,
    /// information object address 3, the widest sizes the standard allows.
    /// </summary>
    public int Iec104CotLength { get; set; } = 2;
    public int Iec104CommonAddressLength { get; set; } = 2;
    public int Iec104IoaLength { get; set; } = 3;
    /// <summary>
    /// Standard k and w windows: up to 12 unacknowledged I-frames may be sent, and an
    /// acknowledgement is due after 8 are received.
    /// </summary>
    public int Iec104K { get; set; } = 12;
    public int Iec104W { get; set; } = 8;
    /// <summary>
    /// The standard t0 to t3 timers in milliseconds: connection setup, wait for acknowledgement of
    /// sent frames, delay before acknowledging received ones, and idle time before a test frame.
    /// </summary>
    public int Iec104T0Ms { get; set; } = 20000;
    public int Iec104T1Ms { get; set; } = 15000;
    public int Iec104T2Ms { get; set; } = 10000;
    public int Iec104T3Ms { get; set; } = 20000;
    public int Iec104MaxClients { get; set; } = 4;
    public int Iec104EventQueueCapacity { get; set; } = 1000;
    public int Iec104SboTimeoutMs { get; set; } = 10000;
    public bool Iec104EmitAfterControl { get; set; } = true;
    public List<Iec104PointDefinition> Iec104Points { get; set; } = [];
    public List<SubscriptionDefinition> Subscriptions { get; set; } = [];
    /// <summary>
    /// ScheduledSend and AutoReply start as new objects, while AutoReplyRules and the per-protocol
    /// device definitions below start null.
    /// </summary>
    public ScheduledSendDefinition ScheduledSend { get; set; } = new();
    public AutoReplyDefinition AutoReply { get; set; } = new();
    public List<AutoReplyDefinition>? AutoReplyRules { get; set; }
    public string? MqttWillTopic { get; set; }
    public string? MqttWillPayload { get; set; }
    public int MqttWillQos { get; set; }
    public bool MqttWillRetain { get; set; }
    public bool TcpLineMode { get; set; }
    public bool TcpPassiveRegistration { get; set; }
    public SerialPortDefinition? SerialPort { get; set; }
    public int UdpLocalPort { get; set; }
    public bool UdpBroadcastEnabled { get; set; }
    public Iec103DeviceDefinition? Iec103 { get; set; }
    public OpcUaDeviceDefinition? OpcUa { get; set; }
    public JsonDeviceDefinition? JsonDevice { get; set; }
}
