/*
 * Runs a line-delimited JSON-RPC loop on standard input and output that exposes a fixed set of MCP
 * tools and forwards each tool call to a runtime RPC method. Each tool is declared once with an
 * input schema, and the serialized schemas are indexed by tool name for validation. Each call
 * checks its arguments against that schema, swaps the runtime client for a fresh connection, and
 * then sends the request. The JSON result is wrapped as text content, and failures become JSON-RPC
 * errors whenever the request carries an id.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DRALALIN.Host;

await RunAsync(args);

async Task RunAsync(string[] args)
{
    // Connects before the loop starts and outside its try block, so a failure here ends the
    // program rather than producing a JSON-RPC error.
    RuntimeRpcClient current = await RuntimeRpcClient.ConnectOrStartAsync(default);
    // Anonymous member names already start lowercase, so camelCase leaves keys such as inputSchema
    // and protocolVersion unchanged.
    var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static object Tool(string name, string description, object inputSchema) =>
        new { name, description, inputSchema };
    // Builds a closed object schema from name/type/required triples; "array" is always emitted as
    // an array of strings, and any other type string is copied through as-is. With no fields, it
    // yields empty properties and an empty required array, which ValidateSchema needs because it
    // reads both keys with GetProperty.
    static object ObjectSchema(params (string Name, string Type, bool Required)[] fields)
    {
        var properties = fields.ToDictionary(
            x => x.Name,
            x => x.Type == "array"
                ? (object)new { type = "array", items = new { type = "string" } }
                : new { type = x.Type });
        return new
        {
            type = "object",
            properties,
            required = fields.Where(x => x.Required).Select(x => x.Name).ToArray(),
            additionalProperties = false
        };
    }

    static object DeviceAgentSchema(string operation) => DRALALIN.Automation.DeviceAgentSchemaCatalog.GetSchema(operation);
    // Both fields are optional at the top level; oneOf then demands exactly one of yaml or
    // scenarioId, and environment may accompany either.
    static object ScenarioSaveSchema() => new
    {
        type = "object",
        properties = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            ["yaml"] = new { type = "string", minLength = 1 },
            ["scenarioId"] = new { type = "string", minLength = 1 },
            ["environment"] = new { type = "object", additionalProperties = new { type = "string" } }
        },
        required = Array.Empty<string>(),
        oneOf = new object[]
        {
            new { required = new[] { "yaml" }, not = new { required = new[] { "scenarioId" } } },
            new { required = new[] { "scenarioId" }, not = new { required = new[] { "yaml" } } }
        },
        additionalProperties = false
    };
    // Checks only field names: unknown keys, missing required keys, and the oneOf count; the
    // declared value types and minLength are not compared here.
    static void ValidateSchema(string toolName, JsonElement arguments, JsonElement schema)
    {
        if (arguments.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException($"MCP tool {toolName} arguments must be a JSON object.");
        var properties = schema.GetProperty("properties");
        foreach (var property in arguments.EnumerateObject())
        {
            if (!properties.TryGetProperty(property.Name, out _))
                throw new InvalidOperationException($"MCP tool {toolName} contains unknown field '{property.Name}'.");
        }
        foreach (var requiredField in schema.GetProperty("required").EnumerateArray())
        {
            var name = requiredField.GetString() ?? string.Empty;
            if (!arguments.TryGetProperty(name, out _))
                throw new InvalidOperationException($"MCP tool {toolName} is missing required field '{name}'.");
        }
        // Example with the scenario schema: {yaml} matches only the first alternative (count 1,
        // accepted). Supplying both fields or neither matches none (count 0), which throws.
        if (schema.TryGetProperty("oneOf", out var alternatives) &&
            alternatives.EnumerateArray().Count(alternative => MatchesAlternative(arguments, alternative)) != 1)
            throw new InvalidOperationException($"MCP tool {toolName} arguments must satisfy exactly one schema alternative.");
    }
    // An alternative matches when all of its required names are present and, if it has
    // not.required, at least one of those forbidden names is absent.
    static bool MatchesAlternative(JsonElement arguments, JsonElement alternative)
    {
        if (alternative.TryGetProperty("required", out var required) &&
            required.EnumerateArray().Any(item => !arguments.TryGetProperty(item.GetString() ?? string.Empty, out _)))
            return false;
        if (alternative.TryGetProperty("not", out var not) &&
            not.TryGetProperty("required", out var forbidden) &&
            forbidden.EnumerateArray().All(item => arguments.TryGetProperty(item.GetString() ?? string.Empty, out _)))
            return false;
        return true;
    }

    var tools = new object[]
    {
        Tool("capabilities_get", "Get DRALALIN automation actions, selectors and limits", ObjectSchema()),
        Tool("contract_validate", "Validate a strict DRALALIN capture contract", ObjectSchema(("path", "string", true))),
        Tool("device_agent_prepare", "Prepare a leased DRALALIN device agent", DeviceAgentSchema("prepare")),
        Tool("device_agent_connect", "Connect a prepared device agent", DeviceAgentSchema("connect")),
        Tool("device_agent_publish", "Publish a real MQTT/TCP device message", DeviceAgentSchema("publish")),
        Tool("device_agent_wait_downlink", "Wait for a real device downlink", DeviceAgentSchema("waitDownlink")),
        Tool("device_agent_force_close", "Force-close the device transport", DeviceAgentSchema("forceClose")),
        Tool("device_agent_await_reconnect", "Wait for a new connection generation", DeviceAgentSchema("awaitReconnect")),
        Tool("device_agent_publish_again", "Republish original bytes after reconnect", DeviceAgentSchema("publishAgain")),
        Tool("device_agent_pause", "Pause new device sends and replays", DeviceAgentSchema("pause")),
        Tool("device_agent_resume", "Resume a paused device agent", DeviceAgentSchema("resume")),
        Tool("device_agent_replay", "Explicitly replay original bytes for MQ recovery", DeviceAgentSchema("replay")),
        Tool("device_agent_cleanup", "Idempotently release all leased resources", DeviceAgentSchema("cleanup")),
        Tool("device_agent_get", "Get device agent state and lease snapshot", DeviceAgentSchema("get")),
        Tool("sessions_list", "List protocol sessions", ObjectSchema()),
        Tool("session_connect", "Connect a session", ObjectSchema(("sessionId", "string", true))),
        Tool("session_disconnect", "Disconnect a session", ObjectSchema(("sessionId", "string", true))),
        Tool("message_send", "Send a protocol message", ObjectSchema(
            ("sessionId", "string", true), ("route", "string", false), ("payload", "string", true),
            ("format", "string", false), ("qos", "integer", false), ("retain", "boolean", false),
            ("source", "string", false))),
        Tool("message_wait", "Wait for a protocol message", ObjectSchema(
            ("sessionId", "string", true), ("route", "string", false), ("direction", "string", false),
            ("timeoutMs", "integer", false))),
        Tool("scenario_validate", "Validate DRALALIN YAML v1/v2", ObjectSchema(("yaml", "string", true))),
        Tool("scenario_save", "Save a versioned scenario", ObjectSchema(("yaml", "string", true))),
        Tool("scenario_run", "Start a deterministic scenario run", ScenarioSaveSchema()),
        Tool("run_get", "Get a test run snapshot", ObjectSchema(("runId", "string", true))),
        Tool("run_cancel", "Cancel a test run", ObjectSchema(("runId", "string", true))),
        Tool("run_report_export", "Export HTML, JSON and JUnit reports", ObjectSchema(
            ("runId", "string", true), ("path", "string", false), ("formats", "array", false))),
        Tool("artifact_get", "Read a small run artifact", ObjectSchema(
            ("runId", "string", true), ("artifactId", "string", true))),
        Tool("logs_query", "Query protocol logs", ObjectSchema(
            ("sessionId", "string", false), ("limit", "integer", false), ("before", "string", false))),
        Tool("jt808_fleet_start", "Start centralized JT808 fleet simulation", ObjectSchema(
            ("host", "string", true), ("port", "integer", true), ("version", "string", false),
            ("terminalCount", "integer", false), ("basePhone", "string", false), ("authCode", "string", false),
            ("manufacturerId", "string", false), ("terminalModel", "string", false),
            ("connectTimeoutMs", "integer", false), ("connectPerSecond", "integer", false),
            ("heartbeatSeconds", "integer", false), ("locationIntervalMs", "integer", false),
            ("startLatitude", "number", false), ("startLongitude", "number", false), ("speedKph", "number", false))),
        Tool("jt808_fleet_get", "Get JT808 fleet metrics", ObjectSchema()),
        Tool("jt808_fleet_stop", "Stop JT808 fleet simulation", ObjectSchema())
    };
    // Serializes each tool and keys its inputSchema by name; Clone detaches the schema from the
    // temporary document, and a duplicate tool name would make ToDictionary throw.
    var toolSchemas = tools
        .Select(tool => JsonSerializer.SerializeToElement(tool, jsonOptions))
        .ToDictionary(
            tool => tool.GetProperty("name").GetString() ?? string.Empty,
            tool => tool.GetProperty("inputSchema").Clone(),
            StringComparer.Ordinal);
    // Maps MCP tool names to runtime RPC methods. Every key must also exist in tools, because
    // toolSchemas[name] is indexed right after a successful lookup here.
    var methodMap = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["capabilities_get"] = "automation.catalog.get",
        ["contract_validate"] = "device.contract.validate",
        ["device_agent_prepare"] = "device.agent.prepare",
        ["device_agent_connect"] = "device.agent.connect",
        ["device_agent_publish"] = "device.agent.publish",
        ["device_agent_wait_downlink"] = "device.agent.waitDownlink",
        ["device_agent_force_close"] = "device.agent.forceClose",
        ["device_agent_await_reconnect"] = "device.agent.awaitReconnect",
        ["device_agent_publish_again"] = "device.agent.publishAgain",
        ["device_agent_pause"] = "device.agent.pause",
        ["device_agent_resume"] = "device.agent.resume",
        ["device_agent_replay"] = "device.agent.replay",
        ["device_agent_cleanup"] = "device.agent.cleanup",
        ["device_agent_get"] = "device.agent.get",
        ["sessions_list"] = "session.list",
        ["session_connect"] = "session.connect",
        ["session_disconnect"] = "session.disconnect",
        ["message_send"] = "message.send",
        ["message_wait"] = "message.wait",
        ["scenario_validate"] = "scenario.validate",
        ["scenario_save"] = "scenario.save",
        ["scenario_run"] = "scenario.run",
        ["run_get"] = "run.get",
        ["run_cancel"] = "run.cancel",
        ["run_report_export"] = "run.report.export",
        ["artifact_get"] = "artifact.get",
        ["logs_query"] = "logs.query",
        ["jt808_fleet_start"] = "jt808.fleet.start",
        ["jt808_fleet_get"] = "jt808.fleet.get",
        ["jt808_fleet_stop"] = "jt808.fleet.stop"
    };

    static object Success(JsonElement id, object result) => new { jsonrpc = "2.0", id, result };
    // Turns an operation back into a runtime method: "get" uses the catalog constant, and any
    // other value is prefixed again, so "waitDownlink" requests "device.agent.waitDownlink".
    static async Task<JsonElement> DeviceAgentAsync(RuntimeRpcClient current, string operation, JsonElement request)
        => await current.RequestAsync(string.Equals(operation, "get", StringComparison.Ordinal)
            ? DRALALIN.Automation.DRALALINAutomationMethods.DeviceAgentGet
            : $"device.agent.{operation}", request, default);

    while (true)
    {
        // A null line means end of input and stops the server; blank lines are ignored.
        var line = await Console.In.ReadLineAsync();
        if (line is null)
            break;
        if (string.IsNullOrWhiteSpace(line))
            continue;
        object response;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // A missing method property throws here and is answered as an error if an id can still
            // be found.
            var method = root.GetProperty("method").GetString();
            // Messages without an id are notifications and get no response at all.
            if (!root.TryGetProperty("id", out var rawId))
                continue;
            // The id is cloned because the response is serialized after the parsed document is
            // disposed.
            var id = rawId.Clone();

            // Answers the MCP handshake with tool support, server identity and usage instructions
            // for the client.
            if (method == "initialize")
            {
                response = Success(id, new
                {
                    protocolVersion = "2025-03-26",
                    capabilities = new { tools = new { listChanged = false } },
                    serverInfo = new { name = "DRALALIN", version = DRALALIN.Automation.DRALALINVersion.ProductVersion },
                    instructions = "Validate scenarios before running. Use isolated sessions. Export reports after terminal runs. Stop JT808 fleet tasks during cleanup."
                });
            }
            else if (method == "tools/list")
            {
                response = Success(id, new { tools });
            }
            else if (method == "tools/call")
            {
                var parameters = root.GetProperty("params");
                var name = parameters.GetProperty("name").GetString() ?? string.Empty;
                // An unknown tool name throws before any schema lookup or runtime traffic takes
                // place.
                if (!methodMap.TryGetValue(name, out var runtimeMethod))
                    throw new InvalidOperationException($"Unknown DRALALIN tool: {name}");
                // When arguments are absent, an empty object is used, so tools with no required
                // fields still pass validation.
                var arguments = parameters.TryGetProperty("arguments", out var rawArguments)
                    ? rawArguments.Clone()
                    : JsonSerializer.SerializeToElement(new { });
                ValidateSchema(name, arguments, toolSchemas[name]);
                // Each call gets a fresh client from ConnectOrStartAsync instead of reusing the
                // startup one; the one before it is disposed, so no pipe stays open.
                await current.DisposeAsync();
                current = await RuntimeRpcClient.ConnectOrStartAsync(default);
                // Device-agent methods are sliced back to their operation name and routed through
                // DeviceAgentAsync; all other methods go directly to the runtime.
                var result = runtimeMethod.StartsWith("device.agent.", StringComparison.Ordinal)
                    ? await DeviceAgentAsync(current, runtimeMethod["device.agent.".Length..], arguments)
                    : await current.RequestAsync(runtimeMethod, arguments, default);
                // After a successful cleanup in ephemeral mode (environment variable exactly "1")
                // that reports runtimeShutdownRequired, the response is held until the runtime
                // process has exited and shutdown has been verified.
                if (name == "device_agent_cleanup" &&
                    result.TryGetProperty("status", out var resultStatus) &&
                    resultStatus.GetString() == "SUCCESS" &&
                    Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL") == "1" &&
                    result.GetProperty("output").TryGetProperty("runtimeShutdownRequired", out var shutdownRequired) &&
                    shutdownRequired.GetBoolean())
                {
                    // The pid is read from output.lease.runtimePid; a missing path throws and
                    // becomes an error response.
                    var runtimePid = result.GetProperty("output").GetProperty("lease").GetProperty("runtimePid").GetInt32();
                    await RuntimeHostLifecycle.WaitForExitAsync(runtimePid, default);
                    await RuntimeHostLifecycle.WaitForShutdownVerificationAsync(
                        result.GetProperty("output").GetProperty("evidenceRoot").GetString()
                            ?? throw new InvalidOperationException("cleanup response did not include evidenceRoot."),
                        runtimePid,
                        default);
                }
                // The runtime's raw JSON is returned as a single text content item, while runtime
                // failures surface as JSON-RPC errors through the catch block.
                response = Success(id, new { content = new[] { new { type = "text", text = result.GetRawText() } }, isError = false });
            }
            else
            {
                // Any other method that carries an id receives an empty result object.
                response = Success(id, new { });
            }
        }
        catch (Exception error)
        {
            // The line is parsed again because the first parse may have failed before the id was
            // read; if it cannot be parsed, the id stays null.
            JsonElement? id = null;
            try
            {
                using var document = JsonDocument.Parse(line);
                if (document.RootElement.TryGetProperty("id", out var rawId))
                    id = rawId.Clone();
            }
            catch
            {
            }

            // Without a recoverable id, the error is dropped and nothing is written.
            if (id is null)
                continue;
            response = new { jsonrpc = "2.0", id, error = new { code = -32000, message = error.Message } };
        }

        // Each response takes exactly one line and is flushed at once, so the client reads it
        // without waiting for more output.
        await Console.Out.WriteLineAsync(JsonSerializer.Serialize(response, jsonOptions));
        await Console.Out.FlushAsync();
    }
}
