/*
 * Checks and repairs session definitions before they are used. ValidateExternal walks a fixed
 * sequence of rules and throws an EngineException at the first one broken. NormalizeLegacy instead
 * fills nulls with defaults and clamps numeric ranges. Both trim the name and group id through
 * NormalizeIdentity, but only the normalizing path may replace or shorten a name. AutoReplyRules
 * reconciles the single AutoReply object with the AutoReplyRules list: while the list is null, a
 * configured single reply is exposed as one rule with a fixed id.
 */
namespace DRALALIN.Engine;

public static class SessionDefinitionValidation
{
    /// <summary>
    /// Despite its name, this method also changes the definition: NormalizeIdentity trims the name
    /// and group id, and AutoReplyRules.Validate normalizes each rule in the list in place. Null
    /// checks on subscriptions, scheduledSend and autoReply come after the protocol checks. A
    /// definition with several faults therefore reports the first one met in this order.
    /// </summary>
    public static void ValidateExternal(SessionDefinition definition)
    {
        if (definition is null)
        {
            throw Invalid("session definition cannot be null.");
        }

        // With allowFallback false, an empty name or one over 80 characters throws instead of
        // being replaced or cut.
        NormalizeIdentity(definition, allowFallback: false);

        // The pattern match is ordinal and case-sensitive, so "mqtt" or "Modbustcp" is rejected as
        // unsupported.
        if (string.IsNullOrWhiteSpace(definition.Protocol)
            || definition.Protocol is not (
                "MQTT" or "HTTP" or "TCP" or "UDP" or
                "ModbusTCP" or "ModbusRTU" or "ModbusTCP-over-RTU" or "JT808" or
                "DLT645_1997" or "DLT645_2007" or "IEC104" or "IEC103" or "OPC_UA"))
        {
            throw Invalid($"unsupported protocol: {definition.Protocol ?? "<null>"}.");
        }

        // Port 0 and, for example, 70000 both fail; 1 and 65535 pass.
        if (definition.Port is <= 0 or > 65535)
        {
            throw Invalid("port must be between 1 and 65535.");
        }

        HttpTlsCertificatePin.ValidateDefinition(definition);

        if (definition.Protocol == "MQTT")
        {
            if (definition.Transport is not ("TCP" or "WebSocket"))
            {
                throw Invalid("MQTT transport must be TCP or WebSocket.");
            }

            // For example "/mqtt" passes, while "mqtt", "/mqtt?x=1", "/a#b" and a null path all
            // fail.
            if (definition.Transport == "WebSocket"
                && (definition.MqttWebSocketPath is null
                    || !definition.MqttWebSocketPath.StartsWith('/')
                    || definition.MqttWebSocketPath.Contains('#')
                    || definition.MqttWebSocketPath.Contains('?')))
            {
                throw Invalid("mqttWebSocketPath must be an absolute path without query or fragment.");
            }
        }

        // Transport names are compared ordinally here, so "Serial" in place of "SERIAL" is
        // rejected.
        if (definition.Protocol == "ModbusRTU"
            && definition.Transport is not ("TCP" or "MQTT" or "SERIAL"))
        {
            throw Invalid("Modbus RTU transport must be TCP, MQTT or SERIAL.");
        }

        if (definition.Protocol == "ModbusRTU" && definition.Transport == "SERIAL")
        {
            if (definition.SerialPort is null)
            {
                // A missing serial configuration gets its own error code rather than
                // SESSION_CONFIG_INVALID.
                throw new EngineException(
                    "SERIAL_TRANSPORT_UNAVAILABLE",
                    "SERIAL requires explicit port/baud/data/parity/stop parameters and a managed physical port pair.",
                    false);
            }

            Protocols.Modbus.SerialPortDefinition.Validate(definition.SerialPort);
        }
        else if (definition.SerialPort is not null)
        {
            throw Invalid("serialPort parameters require a ModbusRTU SERIAL session.");
        }

        if (definition.Protocol == "ModbusTCP-over-RTU" && definition.Transport != "TCP")
        {
            throw Invalid("ModbusTCP-over-RTU requires TCP carrying RTU ADUs with CRC, without MBAP.");
        }

        if (definition.TcpPassiveRegistration)
        {
            if (definition.Protocol is not ("ModbusRTU" or "ModbusTCP-over-RTU") || definition.Transport != "TCP")
            {
                throw Invalid("tcpPassiveRegistration requires a passive Modbus RTU TCP session.");
            }

            // Encode is called only so that an unusable ClientId fails here; its result is
            // discarded and anything it throws propagates unwrapped.
            Protocols.FmqPassiveRegistration.Encode(definition.ClientId);
        }

        if (definition.Protocol == "IEC103")
        {
            if (definition.Transport is not ("TCP" or "UDP") || definition.Iec103 is null)
            {
                throw Invalid("IEC103 requires TCP/UDP transparent gateway and explicit device/point parameters.");
            }

            // The device is built only to run its constructor's checks on the IEC103 parameters;
            // the instance is discarded.
            _ = new Protocols.Iec103.Iec103ProtectionDevice(definition.Iec103);
            var configuredMode = definition.Iec103.ConnectionMode;
            if (configuredMode is not null)
            {
                // Any mode starting with "UDP" maps to UDP and everything else to TCP. For
                // example, a mode "UDP_SERVER" on a TCP transport throws.
                var transport = configuredMode.StartsWith("UDP", StringComparison.Ordinal) ? "UDP" : "TCP";
                if (transport != definition.Transport)
                {
                    throw Invalid("IEC103 connectionMode must match the actual TCP/UDP transport.");
                }
            }
        }
        else if (definition.Iec103 is not null)
        {
            throw Invalid("iec103 parameters require IEC103 protocol.");
        }

        if (definition.Protocol == "OPC_UA")
        {
            if (definition.Transport != "TCP" || definition.OpcUa is null)
            {
                throw Invalid("OPC UA requires TCP and node/security configuration.");
            }

            Protocols.OpcUa.OpcUaDeviceDefinition.Validate(definition.OpcUa);
        }
        else if (definition.OpcUa is not null)
        {
            throw Invalid("opcUa parameters require OPC_UA protocol.");
        }

        if (definition.JsonDevice is not null)
        {
            if (definition.Protocol is not ("MQTT" or "TCP" or "UDP"))
            {
                throw Invalid("jsonDevice can only be used by MQTT, TCP or UDP sessions.");
            }

            JsonDeviceDefinition.Validate(definition.JsonDevice);
            // AutoReply is accessed with ?. because its own null check comes later. The conflict
            // arises only when the single reply's Enabled flag is true and at least one effective
            // rule is enabled.
            if (definition.AutoReply?.Enabled == true
                && AutoReplyRules.Effective(definition).Any(rule => rule.Enabled))
            {
                throw Invalid("jsonDevice and static autoReply cannot both be enabled.");
            }

            if (definition.Protocol == "MQTT"
                && string.IsNullOrWhiteSpace(definition.JsonDevice.ResponseRoute))
            {
                throw Invalid("MQTT jsonDevice requires a responseRoute distinct from its downlink subscription.");
            }
        }

        if (definition.Subscriptions is null)
        {
            throw Invalid("subscriptions cannot be null.");
        }

        if (definition.Subscriptions.Any(subscription => subscription is null))
        {
            throw Invalid("subscriptions cannot contain null values.");
        }

        if (definition.Subscriptions.Any(subscription => subscription.Id is null || subscription.Topic is null))
        {
            throw Invalid("subscription id/topic cannot be null.");
        }

        if (definition.ScheduledSend is null)
        {
            throw Invalid("scheduledSend cannot be null.");
        }

        if (definition.ScheduledSend.Payload is null
            || definition.ScheduledSend.Route is null
            || definition.ScheduledSend.Format is null)
        {
            throw Invalid("scheduledSend payload/route/format cannot be null.");
        }

        if (definition.AutoReply is null)
        {
            throw Invalid("autoReply cannot be null.");
        }

        if (definition.AutoReply.MatchMode is null
            || definition.AutoReply.MatchValue is null
            || definition.AutoReply.ResponsePayload is null
            || definition.AutoReply.ResponseFormat is null
            || definition.AutoReply.TargetRoute is null)
        {
            throw Invalid("autoReply string fields cannot be null.");
        }

        if (definition.AutoReplyRules is not null
            && definition.AutoReplyRules.Any(rule => rule is null))
        {
            throw Invalid("autoReplyRules cannot contain null values.");
        }

        // Effective returns the stored list if it is non-null, otherwise a fresh copy of the
        // single reply. Validate normalizes each rule, so stored rules may gain ids and names
        // here.
        foreach (var rule in AutoReplyRules.Effective(definition))
        {
            AutoReplyRules.Validate(rule, definition.Protocol);
        }

        if (definition.Protocol is "DLT645_1997" or "DLT645_2007")
        {
            // Unlike the ordinal transport checks above, this comparison ignores case, so "tcp"
            // passes for DL/T 645.
            if (!string.Equals(definition.Transport, "TCP", StringComparison.OrdinalIgnoreCase))
            {
                throw Invalid("DL/T 645 transport must be TCP for the transparent gateway runtime.");
            }

            // Parsing the version, the meter address and the point list acts only as validation.
            // Any exception is rewrapped as SESSION_CONFIG_INVALID with the original message
            // appended.
            try
            {
                var version = Protocols.Dlt645.Dlt645ProtocolVersionExtensions.Parse(definition.Protocol);
                _ = Protocols.Dlt645.Dlt645Codec.NormalizeAddress(definition.Dlt645MeterAddress);
                _ = new Protocols.Dlt645.Dlt645DataStore(version, definition.Dlt645Points);
            }
            catch (Exception exception)
            {
                throw Invalid($"DL/T 645 配置无效：{exception.Message}");
            }

            // This check sits outside the try block, so it throws its own message instead of the
            // wrapped one.
            if (definition.Dlt645MaxFrameBytes is < 64 or > 4096)
            {
                throw Invalid("dlt645MaxFrameBytes must be between 64 and 4096.");
            }
        }

        // ModbusThingModels must be non-null for every protocol; non-Modbus sessions may only
        // carry an empty list.
        if (definition.ModbusThingModels is null)
        {
            throw Invalid("modbusThingModels cannot be null.");
        }

        if (definition.Protocol is "ModbusTCP" or "ModbusRTU" or "ModbusTCP-over-RTU")
        {
            Protocols.Modbus.ModbusThingModelRegistry.Validate(definition.ModbusThingModels);
        }
        else if (definition.ModbusThingModels.Count > 0)
        {
            throw Invalid("modbusThingModels 只能用于 Modbus 会话。");
        }

        if (definition.Protocol == "IEC104")
        {
            if (!string.Equals(definition.Transport, "TCP", StringComparison.OrdinalIgnoreCase))
            {
                throw Invalid("IEC104 transport must be TCP.");
            }

            if (definition.Iec104CommonAddress is < 1 or > 65534)
            {
                throw Invalid("iec104CommonAddress must be between 1 and 65534.");
            }

            if (definition.Iec104OriginatorAddress is < 0 or > 255)
            {
                throw Invalid("iec104OriginatorAddress must be between 0 and 255.");
            }

            try
            {
                // Building the codec and the point store checks the configured field lengths and
                // points; both instances are discarded.
                _ = new Protocols.Iec104.Iec104Codec(new Protocols.Iec104.Iec104ProtocolOptions
                {
                    CauseOfTransmissionLength = definition.Iec104CotLength,
                    CommonAddressLength = definition.Iec104CommonAddressLength,
                    InformationObjectAddressLength = definition.Iec104IoaLength
                });
                _ = new Protocols.Iec104.Iec104PointStore(definition.Iec104Points);
            }
            catch (Exception exception)
            {
                throw Invalid($"IEC104 配置无效：{exception.Message}");
            }

            // For example k=12 and w=8 pass, while w=13 with k=12 fails because w must not exceed
            // k.
            if (definition.Iec104K is < 1 or > 32767
                || definition.Iec104W is < 1 or > 32767
                || definition.Iec104W > definition.Iec104K)
            {
                throw Invalid("IEC104 requires 1 <= w <= k <= 32767.");
            }

            // t0 must lie in 1000..255000 ms, and t2 must be at least 1000 ms. The strict chain t2
            // < t1 < t3 then keeps t1 and t3 above 1000 ms as well. For example t2=10000, t1=15000
            // and t3=20000 pass, while t1 equal to t2 fails.
            if (definition.Iec104T0Ms is < 1000 or > 255000
                || definition.Iec104T2Ms < 1000
                || definition.Iec104T1Ms <= definition.Iec104T2Ms
                || definition.Iec104T3Ms <= definition.Iec104T1Ms)
            {
                throw Invalid("IEC104 requires t2 < t1 < t3 and all timers >= 1000ms.");
            }

            if (definition.Iec104MaxClients is < 1 or > 32)
            {
                throw Invalid("iec104MaxClients must be between 1 and 32.");
            }

            if (definition.Iec104EventQueueCapacity is < 1 or > 100000)
            {
                throw Invalid("iec104EventQueueCapacity must be between 1 and 100000.");
            }

            if (definition.Iec104SboTimeoutMs is < 100 or > 60000)
            {
                throw Invalid("iec104SboTimeoutMs must be between 100 and 60000.");
            }
        }
    }

    /// <summary>
    /// Rather than rejecting values, this method fills them in. The name falls back and is
    /// truncated, nulls become defaults, and numeric fields are clamped. It can still throw: from
    /// NormalizeIdentity only in ways the fallback does not prevent, and from the DL/T 645 address
    /// normalization.
    /// </summary>
    public static void NormalizeLegacy(SessionDefinition definition)
    {
        NormalizeIdentity(definition, allowFallback: true);
        definition.Subscriptions ??= [];
        // Null entries are removed before the loop so that the property assignments below do not
        // dereference null.
        definition.Subscriptions.RemoveAll(subscription => subscription is null);
        foreach (var subscription in definition.Subscriptions)
        {
            // A subscription with a missing id gets a fresh 32-digit hex GUID.
            subscription.Id ??= Guid.NewGuid().ToString("N");
            subscription.Topic ??= string.Empty;
        }

        definition.ScheduledSend ??= new ScheduledSendDefinition();
        definition.ScheduledSend.Payload ??= string.Empty;
        definition.ScheduledSend.Route ??= string.Empty;
        definition.ScheduledSend.Format ??= "Text";

        definition.AutoReply ??= new AutoReplyDefinition();
        definition.AutoReply.MatchMode ??= "PayloadContains";
        definition.AutoReply.MatchValue ??= string.Empty;
        definition.AutoReply.ResponsePayload ??= string.Empty;
        definition.AutoReply.ResponseFormat ??= "Text";
        definition.AutoReply.TargetRoute ??= string.Empty;
        // A null rule list is left null, so Effective keeps deriving a rule from the single
        // AutoReply.
        if (definition.AutoReplyRules is not null)
        {
            definition.AutoReplyRules.RemoveAll(rule => rule is null);
            foreach (var rule in definition.AutoReplyRules)
            {
                AutoReplyRules.Normalize(rule);
            }
        }

        definition.Dlt645Points ??= [];
        definition.Iec104Points ??= [];
        definition.ModbusThingModels ??= [];
        if (definition.Protocol is "DLT645_1997" or "DLT645_2007")
        {
            definition.Dlt645MeterAddress = Protocols.Dlt645.Dlt645Codec.NormalizeAddress(
                definition.Dlt645MeterAddress);
            // For example 10 becomes 64 and 10000 becomes 4096, matching the range that
            // ValidateExternal enforces.
            definition.Dlt645MaxFrameBytes = Math.Clamp(definition.Dlt645MaxFrameBytes, 64, 4096);
        }

        if (definition.Protocol == "IEC104")
        {
            definition.Transport = "TCP";
            // K is clamped before W so that W's upper bound is the already clamped K. For example
            // K=40000 and W=0 become 32767 and 1, which keeps w <= k. Timer fields are not touched
            // here.
            definition.Iec104K = Math.Clamp(definition.Iec104K, 1, 32767);
            definition.Iec104W = Math.Clamp(definition.Iec104W, 1, definition.Iec104K);
            definition.Iec104MaxClients = Math.Clamp(definition.Iec104MaxClients, 1, 32);
            definition.Iec104EventQueueCapacity = Math.Clamp(definition.Iec104EventQueueCapacity, 1, 100000);
            definition.Iec104SboTimeoutMs = Math.Clamp(definition.Iec104SboTimeoutMs, 100, 60000);
        }
    }

    /// <summary>
    /// Shared constructor for configuration errors, so every message from the session checks
    /// carries the same code.
    /// </summary>
    private static EngineException Invalid(string message)
        => new("SESSION_CONFIG_INVALID", message, false);

    /// <summary>
    /// A null name becomes empty, then is trimmed; for example "  Plant A  " becomes "Plant A".
    /// Truncation counts UTF-16 code units. A blank group id becomes UngroupedId, and any other
    /// value is trimmed, so " g1 " becomes "g1".
    /// </summary>
    private static void NormalizeIdentity(SessionDefinition definition, bool allowFallback)
    {
        definition.Name = definition.Name?.Trim() ?? string.Empty;
        if (allowFallback && definition.Name.Length == 0)
        {
            definition.Name = "未命名连接";
        }

        if (allowFallback && definition.Name.Length > 80)
        {
            definition.Name = definition.Name[..80];
        }

        if (definition.Name.Length is < 1 or > 80)
        {
            throw Invalid("连接名称长度必须为 1 到 80 个字符。");
        }

        if (string.IsNullOrWhiteSpace(definition.GroupId))
        {
            definition.GroupId = SessionGroups.UngroupedId;
        }

        definition.GroupId = definition.GroupId.Trim();
    }
}

/// <summary>
/// Built-in group ids and their display data. NormalizeIdentity assigns UngroupedId to any
/// definition whose group id is blank.
/// </summary>
public static class SessionGroups
{
    public const string ProductionId = "system-production";
    public const string LocalTestId = "system-local-test";
    public const string ProtocolTestId = "system-protocol-test";
    public const string UngroupedId = "system-ungrouped";
    public const string UngroupedName = "未分组";

    /// <summary>
    /// The ungrouped entry has SortOrder 1000, the largest of the four, and is the only one created
    /// with IsSystem true.
    /// </summary>
    public static readonly IReadOnlyList<SessionGroup> Defaults =
    [
        new SessionGroup(ProductionId, "生产环境", 10, false),
        new SessionGroup(LocalTestId, "本地测试", 20, false),
        new SessionGroup(ProtocolTestId, "协议测试", 30, false),
        new SessionGroup(UngroupedId, UngroupedName, 1000, true)
    ];
}

/// <summary>
/// Immutable group descriptor; SortOrder orders the groups, and the defaults use 10, 20, 30 and
/// 1000.
/// </summary>
public sealed record SessionGroup(
    string Id,
    string Name,
    int SortOrder,
    bool IsSystem);

public sealed class SubscriptionDefinition
{
    /// <summary>
    /// Each new instance gets a random 32-digit hex id without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Topic { get; set; } = string.Empty;
    public int Qos { get; set; } = 0;
    public bool Active { get; set; } = true;
    public int Received { get; set; }
    public DateTimeOffset? LastAt { get; set; }
}

public sealed class ScheduledSendDefinition
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to a one-second interval.
    /// </summary>
    public int IntervalMs { get; set; } = 1000;
    public int RepeatCount { get; set; }
    public bool SendOnConnect { get; set; }
    public bool SendImmediately { get; set; }
    public int RetryCount { get; set; }
    public bool ContinueOnError { get; set; } = true;
    public string Payload { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string Format { get; set; } = "Text";
    public int Qos { get; set; }
    public bool Retain { get; set; }
}

/// <summary>
/// The same shape serves both as the session's single AutoReply and as each element of the
/// AutoReplyRules list.
/// </summary>
public sealed class AutoReplyDefinition
{
    public bool Enabled { get; set; }
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string MatchMode { get; set; } = "PayloadContains";
    public string MatchValue { get; set; } = string.Empty;
    public string ResponsePayload { get; set; } = string.Empty;
    public string ResponseFormat { get; set; } = "Text";
    public int ResponseDelayMs { get; set; }
    public bool UseOriginalRoute { get; set; } = true;
    public string TargetRoute { get; set; } = string.Empty;
    public int MaxPerMinute { get; set; }
}

public static class AutoReplyRules
{
    public const string LegacyRuleId = "legacy-auto-reply";
    public const string LegacyRuleName = "默认回复规则";

    /// <summary>
    /// A non-null list is returned as is, even when empty, and the single reply is then ignored.
    /// Otherwise a new copy is built on every call, so edits to that copy are not kept.
    /// </summary>
    public static IReadOnlyList<AutoReplyDefinition> Effective(SessionDefinition definition)
    {
        if (definition.AutoReplyRules is not null)
        {
            return definition.AutoReplyRules;
        }

        return HasLegacyConfiguration(definition.AutoReply)
            ? [LegacyCopy(definition.AutoReply)]
            : [];
    }

    /// <summary>
    /// Unlike Effective, this method stores the derived list on the definition, so later edits
    /// persist. Calls after the first return the same list.
    /// </summary>
    public static List<AutoReplyDefinition> EnsureList(SessionDefinition definition)
    {
        definition.AutoReplyRules ??= HasLegacyConfiguration(definition.AutoReply)
            ? [LegacyCopy(definition.AutoReply)]
            : [];
        return definition.AutoReplyRules;
    }

    public static void Normalize(AutoReplyDefinition rule)
    {
        // A blank id gets a new GUID on each call, so the result differs between calls; a
        // non-blank id is only trimmed.
        rule.Id = string.IsNullOrWhiteSpace(rule.Id) ? Guid.NewGuid().ToString("N") : rule.Id.Trim();
        rule.Name = string.IsNullOrWhiteSpace(rule.Name) ? "回复规则" : rule.Name.Trim();
        rule.MatchMode ??= "PayloadContains";
        rule.MatchValue ??= string.Empty;
        rule.ResponsePayload ??= string.Empty;
        rule.ResponseFormat ??= "Text";
        rule.TargetRoute ??= string.Empty;
    }

    /// <summary>
    /// Normalize runs first and changes the rule in place, so the checks below never see null
    /// strings or blank ids and names.
    /// </summary>
    public static void Validate(AutoReplyDefinition rule, string protocol)
    {
        Normalize(rule);
        if (rule.Name.Length > 80)
        {
            throw new EngineException("AUTO_REPLY_RULE_INVALID", "规则名称不能超过 80 个字符");
        }

        if (rule.MatchMode is not ("Any" or "TopicContains" or "PayloadContains" or "PayloadRegex"))
        {
            throw new EngineException("AUTO_REPLY_MATCH_INVALID", "匹配模式无效");
        }

        if (rule.ResponseFormat is not ("Text" or "JSON" or "Hex"))
        {
            throw new EngineException("AUTO_REPLY_FORMAT_INVALID", "回复格式必须是 Text、JSON 或 Hex");
        }

        if (rule.ResponseDelayMs is < 0 or > 86_400_000)
        {
            throw new EngineException("AUTO_REPLY_DELAY_INVALID", "回复延迟必须在 0 到 86400000ms 之间");
        }

        if (rule.MaxPerMinute is < 0 or > 100_000)
        {
            throw new EngineException("AUTO_REPLY_QUOTA_INVALID", "每分钟最大回复次数必须在 0 到 100000 之间");
        }

        if (rule.MatchMode == "PayloadRegex")
        {
            try
            {
                // The pattern is compiled only to reject bad syntax, which the constructor reports
                // as an ArgumentException. The 250 ms timeout limits later matching, not
                // construction.
                _ = new System.Text.RegularExpressions.Regex(
                    rule.MatchValue,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                    TimeSpan.FromMilliseconds(250));
            }
            catch (ArgumentException exception)
            {
                throw new EngineException("AUTO_REPLY_REGEX_INVALID", "Payload 正则表达式无效", inner: exception);
            }
        }

        // Decoding the payload makes malformed hex fail here; the decoded bytes are discarded.
        if (string.Equals(rule.ResponseFormat, "Hex", StringComparison.OrdinalIgnoreCase))
        {
            SessionRuntimeBase.DecodePayload(rule.ResponsePayload, rule.ResponseFormat);
        }

        // If the original route is not used, a target route is mandatory; blank text counts as
        // missing.
        if (!rule.UseOriginalRoute && string.IsNullOrWhiteSpace(rule.TargetRoute))
        {
            throw new EngineException("AUTO_REPLY_ROUTE_INVALID", "未使用原始路由时必须填写目标路由");
        }

        // MQTT wildcard characters "+" and "#" and any whitespace are rejected in a fixed reply
        // topic. For example "reply/+" fails.
        if (protocol == "MQTT" && !rule.UseOriginalRoute
            && (rule.TargetRoute.Contains('#') || rule.TargetRoute.Contains('+') || rule.TargetRoute.Any(char.IsWhiteSpace)))
        {
            throw new EngineException("AUTO_REPLY_ROUTE_INVALID", "MQTT 回复 Topic 不能包含 +、# 或空白字符");
        }
    }

    /// <summary>
    /// The copy always gets the fixed id and name, so the derived rule keeps the same identity each
    /// time it is produced.
    /// </summary>
    public static AutoReplyDefinition LegacyCopy(AutoReplyDefinition legacy)
    {
        return new AutoReplyDefinition
        {
            Id = LegacyRuleId,
            Name = LegacyRuleName,
            Enabled = legacy.Enabled,
            MatchMode = legacy.MatchMode,
            MatchValue = legacy.MatchValue,
            ResponsePayload = legacy.ResponsePayload,
            ResponseFormat = legacy.ResponseFormat,
            ResponseDelayMs = legacy.ResponseDelayMs,
            UseOriginalRoute = legacy.UseOriginalRoute,
            TargetRoute = legacy.TargetRoute,
            MaxPerMinute = legacy.MaxPerMinute
        };
    }

    /// <summary>
    /// The single reply counts as configured if it is enabled or has a non-blank match value or
    /// payload. A disabled reply with both blank yields no rule.
    /// </summary>
    private static bool HasLegacyConfiguration(AutoReplyDefinition legacy)
        => legacy.Enabled
            || !string.IsNullOrWhiteSpace(legacy.MatchValue)
            || !string.IsNullOrWhiteSpace(legacy.ResponsePayload);
}
