/*
 * Defines the device agent's operation names, its strict JSON request and contract types, and the
 * checks that guard them. Strict serializer options reject unknown or case-mismatched members, and
 * deserialization failures become REQUEST_INVALID engine errors. A capture contract file is read,
 * hashed over its raw bytes, deserialized, validated in full, and then bound to the run's scenario
 * id by LoadAsync. A DeviceRunContext must pass Validate before its SHA-256 fingerprint is taken.
 * A loopback probe sends the default registration command over TCP or UDP, compares the received
 * frame byte for byte, and for TCP confirms the connection is closed after disconnect.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;
using System.Net.Sockets;
using DRALALIN.Engine;
using DRALALIN.Protocols;

namespace DRALALIN.Automation;

/// <summary>
/// Executes the default registration command against a loopback peer and checks
/// that the encoded registration frame arrives and the socket is released afterwards.
/// </summary>
internal static class DefaultRegistrationCapabilityProbe
{
    /// <summary>
    /// Any transport other than "TCP" takes the UDP path. The whole probe is bounded by a 5-second
    /// deadline linked to the caller's token, so a silent peer ends in cancellation rather than a
    /// hang.
    /// </summary>
    public static async Task ProbeAsync(string transport, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        // Both sockets bind to port 0 so the OS picks free ports, but only the one matching the
        // transport is used as the runtime's target.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The listener must be started before the runtime connects, or the TCP connect is refused.
        listener.Start();
        var port = transport == "TCP"
            ? ((IPEndPoint)listener.LocalEndpoint).Port
            : ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        await using var runtime = new RawSessionRuntime(new SessionDefinition
        {
            Id = "Soldebex_probe_registration_" + transport,
            Protocol = transport,
            Host = "127.0.0.1",
            Port = port,
            ClientId = "Soldebex_registration",
            AutoReconnect = false
        });
        // The listener's backlog lets the TCP handshake complete before AcceptTcpClientAsync runs,
        // so connecting first and accepting second does not deadlock.
        await runtime.ConnectAsync(deadline.Token);
        using var peer = transport == "TCP"
            ? await listener.AcceptTcpClientAsync(deadline.Token)
            : null;
        // The command is sent with an empty JSON object as its arguments.
        await runtime.ExecuteAsync("registration.default.send", JsonSerializer.SerializeToElement(new { }), deadline.Token);
        // The expected bytes come from encoding the same client id that the session definition
        // sets.
        var expected = FmqPassiveRegistration.Encode("Soldebex_registration");
        byte[] actual;
        if (peer is null)
        {
            // UDP takes a single datagram whole, so a frame of the wrong length also fails the
            // comparison below.
            var datagram = await udp.ReceiveAsync(deadline.Token);
            actual = datagram.Buffer;
        }
        else
        {
            // TCP reads exactly the expected length. If fewer bytes arrive, the read waits until
            // the peer closes or the deadline cancels it.
            actual = new byte[expected.Length];
            await peer.GetStream().ReadExactlyAsync(actual, deadline.Token);
        }
        if (!actual.SequenceEqual(expected)) throw new InvalidOperationException("Default registration probe frame mismatch.");
        await runtime.DisconnectAsync(deadline.Token);
        // After disconnect, a read returning 0 means the runtime closed its end. A data byte means
        // the socket is still in use. No data and no close leaves the read waiting until the
        // deadline cancels it. UDP skips this check.
        var peerNotReleased = peer is not null && await peer.GetStream().ReadAsync(new byte[1], deadline.Token) != 0;
        if (peerNotReleased) throw new InvalidOperationException("Default registration socket was not released.");
    }
}

/// <summary>
/// Names of the commands a device agent accepts. All is the set that capture contract stage
/// commands are checked against. Matching is ordinal, so "Publish" is not a valid command.
/// </summary>
public static class DeviceAgentOperations
{
    public const string Prepare = "prepare";
    public const string Connect = "connect";
    public const string Publish = "publish";
    public const string WaitDownlink = "waitDownlink";
    public const string ForceClose = "forceClose";
    public const string AwaitReconnect = "awaitReconnect";
    public const string PublishAgain = "publishAgain";
    public const string Pause = "pause";
    public const string Resume = "resume";
    public const string Replay = "replay";
    public const string Cleanup = "cleanup";
    public const string Get = "get";
    /// <summary>
    /// Returns false for any name outside Idempotent, including unknown names.
    /// </summary>
    public static bool IsIdempotent(string operation) => Idempotent.Contains(operation);
    public static readonly IReadOnlySet<string> All = new HashSet<string>(new[]
    {
        Prepare, Connect, Publish, WaitDownlink, ForceClose, AwaitReconnect,
        PublishAgain, Pause, Resume, Replay, Cleanup, Get
    }, StringComparer.Ordinal);
    /// <summary>
    /// Eight of the twelve operations. Publish, ForceClose, PublishAgain and Replay are left out.
    /// </summary>
    public static readonly IReadOnlySet<string> Idempotent = new HashSet<string>(new[]
    {
        Prepare, Connect, WaitDownlink, AwaitReconnect, Pause, Resume, Cleanup, Get
    }, StringComparer.Ordinal);
}

public static class DeviceAgentJson
{
    /// <summary>
    /// Copies the shared DRALALINJson options, then makes any unknown property an error and
    /// requires property names to match case exactly.
    /// </summary>
    public static readonly JsonSerializerOptions StrictOptions = new(DRALALINJson.Options)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false
    };
    public static T Deserialize<T>(JsonElement value)
    {
        // A JSON literal null deserializes to null and is turned into REQUEST_INVALID. That
        // EngineException is not a JsonException, so it passes through the catch. Parser errors
        // are wrapped with the original exception kept as the inner exception.
        try { return JsonSerializer.Deserialize<T>(value, StrictOptions) ?? throw new EngineException("REQUEST_INVALID", "JSON request is empty."); }
        catch (JsonException exception) { throw new EngineException("REQUEST_INVALID", exception.Message, false, exception); }
    }
}

/// <summary>Planner-owned fields required by every formal device stage.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class DeviceRunContext
{
    public string BatchId { get; set; } = string.Empty;
    public string ScenarioId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string DeviceKey { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Revision { get; set; } = string.Empty;
    public string Digest { get; set; } = string.Empty;
    public string MessageId { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;

    /// <summary>
    /// Checks run in three passes. First, every one of the ten fields must be non-blank, and the
    /// first blank one in dictionary order is reported. Next, BatchId must pass the naming check.
    /// Last, BatchId and ScenarioId are screened so they cannot name a path.
    /// </summary>
    public void Validate()
    {
        foreach (var (name, value) in new Dictionary<string, string>
        {
            [nameof(BatchId)] = BatchId, [nameof(ScenarioId)] = ScenarioId, [nameof(ProductId)] = ProductId,
            [nameof(DeviceKey)] = DeviceKey, [nameof(ClientId)] = ClientId,
            [nameof(Revision)] = Revision, [nameof(Digest)] = Digest, [nameof(MessageId)] = MessageId,
            [nameof(CorrelationId)] = CorrelationId, [nameof(CommandId)] = CommandId
        })
        {
            if (string.IsNullOrWhiteSpace(value)) throw new EngineException("RUN_CONTEXT_INVALID", name + " is required.");
        }
        if (!SoldebexNaming.IsValidIdentifier(BatchId)) throw new EngineException("RUN_CONTEXT_INVALID", "batchId must use the Soldebex_ naming contract.");
        foreach (var (name, value) in new[] { (nameof(BatchId), BatchId), (nameof(ScenarioId), ScenarioId) })
        {
            // Slash and backslash are tested explicitly because the platform's invalid file-name
            // set does not always include both. For example, ScenarioId "a\b" or ".." is rejected
            // on every OS.
            if (value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Contains('/') || value.Contains('\\') ||
                value == "." || value == "..") throw new EngineException("RUN_CONTEXT_INVALID", name + " contains unsafe path characters.");
        }
    }

    /// <summary>
    /// Validate runs first, so an incomplete context throws instead of hashing. The hash covers
    /// compact JSON with fixed camelCase names in a fixed order, so renaming or reordering any
    /// written property changes every fingerprint. The result is 64 lowercase hex characters.
    /// </summary>
    public string ComputeSha256()
    {
        Validate();
        using var stream = new MemoryStream();
        // Disposing the writer at the end of this block flushes its buffer into the stream.
        // Without it, ToArray could miss the final bytes.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("batchId", BatchId);
            writer.WriteString("scenarioId", ScenarioId);
            writer.WriteString("productId", ProductId);
            writer.WriteString("deviceKey", DeviceKey);
            writer.WriteString("clientId", ClientId);
            writer.WriteString("revision", Revision);
            writer.WriteString("digest", Digest);
            writer.WriteString("messageId", MessageId);
            writer.WriteString("correlationId", CorrelationId);
            writer.WriteString("commandId", CommandId);
            writer.WriteEndObject();
        }
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class CaptureContract
{
    public string CaptureContractVersion { get; set; } = string.Empty;
    public string EvidenceContractVersion { get; set; } = string.Empty;
    public string ScenarioId { get; set; } = string.Empty;
    /// <summary>
    /// Null is accepted at deserialization when the JSON sets it explicitly. ValidateContract
    /// reports it.
    /// </summary>
    public List<CaptureStage> Stages { get; set; } = new();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class CaptureStage
{
    public string StageId { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Station { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public int BudgetMs { get; set; }
    public List<string> FeatureIds { get; set; } = new();
}

/// <summary>
/// Valid is true only when Errors is empty. Sha256 is null when the path is blank or the file
/// cannot be read, despite its non-nullable type.
/// </summary>
public sealed record CaptureContractValidationResult(bool Valid, string Path, string Sha256, CaptureContract? Contract, IReadOnlyList<string> Errors);

public static class CaptureContractLoader
{
    /// <summary>
    /// Read, decode, parse and rule failures are all returned as errors rather than thrown,
    /// including cancellation during the read. The hash covers the exact file bytes, so
    /// whitespace-only edits change it. Path is the full path once GetFullPath succeeds and the
    /// caller's string otherwise.
    /// </summary>
    public static async Task<CaptureContractValidationResult> ValidateFileAsync(string path, CancellationToken token = default)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(path)) return new(false, path, null!, null, ["captureContractPath is required."]);
        byte[] bytes;
        string text;
        try
        {
            path = Path.GetFullPath(path);
            bytes = await File.ReadAllBytesAsync(path, token);
            text = Encoding.UTF8.GetString(bytes);
        }
        catch (Exception exception) { return new(false, path, null!, null, ["Cannot read capture contract: " + exception.Message]); }
        CaptureContract? contract = null;
        try
        {
            contract = JsonSerializer.Deserialize<CaptureContract>(text, DeviceAgentJson.StrictOptions);
        }
        catch (JsonException exception)
        {
            // A parse error skips ValidateContract, so only that one message is returned.
            errors.Add(exception.Message);
        }
        // The JSON text "null" yields a null contract without an exception, so it needs its own
        // message.
        if (contract is null && errors.Count == 0)
        {
            errors.Add("Capture contract must be a JSON object and cannot be null.");
        }
        else if (contract is not null)
        {
            ValidateContract(contract, errors);
        }
        // The hash is returned even for an invalid file, but the contract is returned only when
        // there are no errors.
        return new(errors.Count == 0, path, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), errors.Count == 0 ? contract : null, errors);
    }

    public static async Task<(CaptureContract Contract, string Path, string Sha256)> LoadAsync(string path, string expectedScenarioId, CancellationToken token = default)
    {
        var result = await ValidateFileAsync(path, token);
        // All read, parse and rule errors are joined with "; " into one CAPTURE_CONTRACT_INVALID
        // message.
        if (!result.Valid || result.Contract is null || result.Path is null || result.Sha256 is null)
            throw new EngineException("CAPTURE_CONTRACT_INVALID", string.Join("; ", result.Errors));
        // The scenario match is ordinal, so "Scenario1" and "scenario1" differ.
        if (!string.Equals(result.Contract.ScenarioId, expectedScenarioId, StringComparison.Ordinal))
            throw new EngineException("CAPTURE_CONTRACT_IDENTITY_MISMATCH", "Capture contract scenarioId does not match RunContext scenarioId.");
        return (result.Contract, result.Path, result.Sha256);
    }

    /// <summary>
    /// Collects every violation instead of stopping at the first. The exception is a null stages
    /// list, which ends the check early. Version strings must equal "1.0" and "3.0" exactly.
    /// </summary>
    private static void ValidateContract(CaptureContract contract, List<string> errors)
    {
        if (!string.Equals(contract.CaptureContractVersion, "1.0", StringComparison.Ordinal))
            errors.Add("captureContractVersion must be 1.0.");
        if (!string.Equals(contract.EvidenceContractVersion, "3.0", StringComparison.Ordinal))
            errors.Add("evidenceContractVersion must be 3.0.");
        if (string.IsNullOrWhiteSpace(contract.ScenarioId)) errors.Add("scenarioId is required.");
        if (contract.Stages is null)
        {
            errors.Add("stages is required and cannot be null.");
            return;
        }
        if (contract.Stages.Count == 0) errors.Add("At least one stage is required.");
        var stageIds = new HashSet<string>(StringComparer.Ordinal);
        var featureIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var stage in contract.Stages)
        {
            if (stage is null)
            {
                errors.Add("stages cannot contain null values.");
                continue;
            }
            // Stage ids must be unique within the contract. A blank id is reported once and not
            // added to the set.
            if (string.IsNullOrWhiteSpace(stage.StageId)) errors.Add("stageId is required."); else if (!stageIds.Add(stage.StageId)) errors.Add("Duplicate stageId: " + stage.StageId + ".");
            // A null command is also reported as unsupported.
            if (!DeviceAgentOperations.All.Contains(stage.Command)) errors.Add("Unsupported stage command: " + stage.Command + ".");
            if (string.IsNullOrWhiteSpace(stage.Station)) errors.Add("station is required for stage " + stage.StageId + ".");
            if (string.IsNullOrWhiteSpace(stage.Phase)) errors.Add("phase is required for stage " + stage.StageId + ".");
            // Both bounds are inclusive, from 100 ms to one hour. For example, 50 or 3600001 is
            // rejected, while 100 and 3600000 pass.
            if (stage.BudgetMs is < 100 or > 3_600_000) errors.Add("budgetMs for stage " + stage.StageId + " must be between 100 and 3600000.");
            if (stage.FeatureIds is null) errors.Add("featureIds is required for stage " + stage.StageId + " and cannot be null.");
            else
            {
                if (stage.FeatureIds.Count == 0) errors.Add("featureIds is required for stage " + stage.StageId + ".");
                foreach (var featureId in stage.FeatureIds)
                {
                    if (string.IsNullOrWhiteSpace(featureId)) errors.Add("featureIds cannot contain empty values in stage " + stage.StageId + ".");
                    else if (!featureIds.Add(featureId)) errors.Add("Duplicate featureId across capture contract: " + featureId + ".");
                }
            }
        }
    }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PrepareAgentRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string StageId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty context, so it is null only when the JSON sets runContext to null
    /// explicitly.
    /// </summary>
    public DeviceRunContext RunContext { get; set; } = new();
    public string CaptureContractPath { get; set; } = string.Empty;
    public string? CloneSessionId { get; set; }
    public SessionDefinition? SessionDefinition { get; set; }
    public string? PasswordEnvironmentVariable { get; set; }
    public string? EvidenceRoot { get; set; }
    public bool FormalMode { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class ContractValidationRequest
{
    public string Path { get; set; } = string.Empty;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public class AgentCommandRequest
{
    public string AgentId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string StageId { get; set; } = string.Empty;
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class PublishAgentRequest : AgentCommandRequest
{
    public string Route { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "Text" when the JSON omits format.
    /// </summary>
    public string Format { get; set; } = "Text";
    public string? Payload { get; set; }
    public int Qos { get; set; }
    public bool Retain { get; set; }
    public List<string>? Chunks { get; set; }
    public int IntervalMs { get; set; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class WaitDownlinkAgentRequest : AgentCommandRequest
{
    public string Route { get; set; } = string.Empty;
    public List<DownlinkMatcher> Matchers { get; set; } = new();
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class DownlinkMatcher
{
    public string Selector { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "equals" when omitted. Only an explicit blank or null value fails validation.
    /// </summary>
    public string Operator { get; set; } = "equals";
    // Required. A missing matcher value is invalid even though null is valid.
    public JsonElement Expected { get; set; }
}

public static class DeviceAgentRequestValidation
{
    public static void ValidatePrepare(PrepareAgentRequest request)
    {
        // Checks only for null. The context's own fields are left to DeviceRunContext.Validate.
        if (request.RunContext is null) throw new EngineException("REQUEST_INVALID", "runContext is required and cannot be null.");
    }

    /// <summary>
    /// Throws on the first problem found. An empty list and a null list both produce
    /// DOWNLINK_MATCHER_REQUIRED.
    /// </summary>
    public static void ValidateWaitDownlink(WaitDownlinkAgentRequest request)
    {
        if (request.Matchers is null || request.Matchers.Count == 0)
            throw new EngineException("DOWNLINK_MATCHER_REQUIRED", "waitDownlink requires structured matchers.");
        if (request.Matchers.Any(matcher => matcher is null))
            throw new EngineException("DOWNLINK_MATCHER_INVALID", "waitDownlink matchers cannot contain null values.");
        foreach (var matcher in request.Matchers)
        {
            if (string.IsNullOrWhiteSpace(matcher.Selector)) throw new EngineException("DOWNLINK_MATCHER_INVALID", "waitDownlink matcher selector is required.");
            if (string.IsNullOrWhiteSpace(matcher.Operator)) throw new EngineException("DOWNLINK_MATCHER_INVALID", "waitDownlink matcher operator is required.");
            // Undefined means the property was absent from the JSON. An explicit JSON null has
            // kind Null and passes.
            if (matcher.Expected.ValueKind == JsonValueKind.Undefined) throw new EngineException("DOWNLINK_MATCHER_INVALID", "waitDownlink matcher expected is required.");
        }
    }

    /// <summary>
    /// Only the payload-versus-chunks rule is checked here. Route, Qos and IntervalMs are not
    /// validated. An empty-string payload counts as present.
    /// </summary>
    public static void ValidatePublish(PublishAgentRequest request)
    {
        var hasPayload = request.Payload is not null;
        var hasChunks = request.Chunks is not null;
        // Having both or neither fails. For example, payload "x" with chunks [] is rejected.
        if (hasPayload == hasChunks)
            throw new EngineException("PAYLOAD_INVALID", "publish requires exactly one of payload or chunks.");
        if (hasChunks)
        {
            // Chunks must be non-empty and every entry non-null, but empty-string chunks are
            // allowed.
            if (request.Chunks is null || request.Chunks.Count == 0 || request.Chunks.Any(chunk => chunk is null))
                throw new EngineException("CHUNKS_INVALID", "chunks must be a non-empty array of non-null strings.");
        }
    }
}
