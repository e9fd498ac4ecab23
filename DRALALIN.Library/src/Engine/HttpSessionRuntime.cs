/*
 * Sends one session's HTTP traffic to the scheme, host and port in its definition: plain requests,
 * multipart uploads, and a stepped ROCIOT command exchange. Every request goes through
 * RequestAsync, which checks the method and path, caps the response, and passes the bytes to
 * Receive. A single-slot gate lets one request run at a time, and a second caller fails at once
 * with HTTP_BUSY instead of waiting. ConnectAsync must succeed before any request. DisconnectAsync
 * cancels the shared lifetime token so that running requests abort. The pending ROCIOT command and
 * a bounded map of sent receipts carry over from one step to the next.
 */
using System.Net.Http.Headers;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace DRALALIN.Engine;

public sealed record HttpDeviceResponse(int StatusCode, string Body);

/// <summary>HTTP 会话运行时：通用 HTTP 请求、多部分上传与 ROCIOT 命令步进。</summary>
public sealed class HttpSessionRuntime : SessionRuntimeBase
{
    public const int MaxBodyBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Caps buffered response bodies and also the multipart event description.
    /// </summary>
    public const int MaxResponseBytes = 256 * 1024;
    /// <summary>
    /// Its own Timeout is switched off in the constructor because each request gets a deadline from
    /// a linked token instead.
    /// </summary>
    private readonly HttpClient _client;
    /// <summary>
    /// Capacity one. Callers use WaitAsync(0), so contention raises HTTP_BUSY instead of queueing.
    /// Only DisposeAsync waits on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps a command sequence number to a fingerprint of the command and the receipt sent for it.
    /// _resultOrder records insertion order so that only the newest 128 entries are kept.
    /// </summary>
    private readonly Dictionary<int, (string Fingerprint, JsonElement Receipt)> _results = []; private readonly Queue<int> _resultOrder = [];
    /// <summary>
    /// Command fetched from the device but not yet answered. When it is null, the next step starts
    /// with a heartbeat.
    /// </summary>
    private JsonElement? _pendingCommand;
    /// <summary>
    /// Cancelled on disconnect to abort requests in flight. It is replaced on reconnect because a
    /// cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    private bool _ready, _disposed;
    public HttpSessionRuntime(SessionDefinition definition) : this(definition, CreateClient(definition)) { }
    public HttpSessionRuntime(SessionDefinition definition, HttpClient client) : base(definition)
    { HttpTlsCertificatePin.ValidateDefinition(definition); _client = client; _client.Timeout = Timeout.InfiniteTimeSpan; }

    private static HttpClient CreateClient(SessionDefinition definition)
    {
        // ValidateDefinition returns the pin or null. When a pin is present, the callback replaces
        // default certificate validation with the pin check.
        var pin = HttpTlsCertificatePin.ValidateDefinition(definition);
        // With redirects off, a response cannot move the request to another host. With cookies
        // off, no cookie state carries over between requests.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false, MaxConnectionsPerServer = 4, PooledConnectionLifetime = TimeSpan.FromMinutes(5), UseCookies = false };
        if (pin is not null)
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, chain, errors) => HttpTlsCertificatePin.Accepts(pin, certificate, chain, errors);
        return new HttpClient(handler);
    }

    public override Task ConnectAsync(CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        token.ThrowIfCancellationRequested();
        // The timeout range is enforced at connect time. For example, 50 ms or 90000 ms makes
        // ConnectAsync throw and leaves the session not ready.
        if (Definition.TimeoutMs is < 100 or > 60000) throw new EngineException("HTTP_TIMEOUT_INVALID", "HTTP 超时必须为100至60000毫秒");
        if (_lifetime.IsCancellationRequested) { _lifetime.Dispose(); _lifetime = new CancellationTokenSource(); }
        _ready = true; SetState("connected"); return Task.CompletedTask;
    }
    public override async Task DisconnectAsync(CancellationToken token = default)
    { if (_disposed) return; _ready = false; _lifetime.Cancel(); await base.ExecuteAsync("schedule.stop", default, token); SetState("disconnected"); }

    protected override async Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token)
    {
        if (!await _gate.WaitAsync(0, token)) throw new EngineException("HTTP_BUSY", "本会话已有 HTTP 请求正在执行");
        try
        {
            using var content = new ByteArrayContent(payload);
            // The response is discarded here, but its bytes still reach Receive inside
            // RequestAsync.
            await RequestAsync("POST", request.Route, content, "application/json", token);
        }
        finally { _gate.Release(); }
    }

    public override async Task<object> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default)
    {
        // Any other command goes to the base class without taking the gate.
        if (command is not ("http.request" or "http.multipart" or "http.rociot.step")) return await base.ExecuteAsync(command, parameters, token);
        if (!await _gate.WaitAsync(0, token)) throw new EngineException("HTTP_BUSY", "本会话已有 HTTP 请求正在执行");
        try
        {
            // The ROCIOT step runs inside the gate, so only one caller at a time touches the
            // pending command and the results map.
            if (command == "http.rociot.step") return await RociotStepAsync(parameters, token);
            var method = Text(parameters, "method", "POST"); var path = Text(parameters, "path", "/");
            if (command == "http.multipart")
            {
                using var parts = new MultipartFormDataContent();
                var info = parameters.TryGetProperty("eventInfo", out var item) ? item.GetRawText() : "{}";
                if (Encoding.UTF8.GetByteCount(info) > MaxResponseBytes)
                    throw new EngineException("HTTP_BODY_LIMIT", "事件描述超过上限");
                parts.Add(new StringContent(info, Encoding.UTF8, "application/json"), "EventInfo", "EventInfo.json");
                // The running total starts with the description's size, so the description and all
                // attachments share one 16 MiB budget.
                var total = Encoding.UTF8.GetByteCount(info);
                if (parameters.TryGetProperty("files", out var files))
                {
                    if (files.ValueKind != JsonValueKind.Array || files.GetArrayLength() > 8) throw new EngineException("HTTP_FILE_LIMIT", "每个事件最多8个附件");
                    foreach (var file in files.EnumerateArray())
                    {
                        // The encoded length is checked before decoding, so an oversized
                        // attachment is rejected before its bytes are allocated. The checked
                        // addition below throws rather than wrapping.
                        var value = Text(file, "base64", ""); if (value.Length > 22369625) throw new EngineException("HTTP_BODY_LIMIT", "附件超过上限");
                        var data = Convert.FromBase64String(value); checked { total += data.Length; }
                        if (total > MaxBodyBytes) throw new EngineException("HTTP_BODY_LIMIT", "附件总大小超过16MiB");
                        var filename = Text(file, "filename", "attachment.bin");
                        // The filename goes into the Content-Disposition header, so path
                        // separators, line breaks and quotes are rejected.
                        if (filename.Length > 200 || filename.IndexOfAny(['/', '\\', '\r', '\n', '"']) >= 0) throw new EngineException("HTTP_FILENAME_INVALID", "附件名无效");
                        var attachment = new ByteArrayContent(data);
                        attachment.Headers.ContentType = MediaTypeHeaderValue.Parse(Text(file, "contentType", "application/octet-stream"));
                        parts.Add(attachment, "file", filename);
                    }
                }
                // A null media type leaves the multipart content with its generated boundary
                // header.
                return await RequestAsync(method, path, parts, null, token);
            }
            // A string body is sent as its text, any other JSON value as raw JSON, and a missing
            // body as {}. For example, "a=1" sends a=1, while {"a":1} sends {"a":1}.
            var body = parameters.TryGetProperty("body", out var value2) ? value2.ValueKind == JsonValueKind.String ? value2.GetString() : value2.GetRawText() : "{}";
            using var requestContent = new ByteArrayContent(Encoding.UTF8.GetBytes(body!));
            return await RequestAsync(method, path, requestContent, Text(parameters, "contentType", "application/json"), token);
        }
        finally { _gate.Release(); }
    }

    private async Task<HttpDeviceResponse> RequestAsync(string method, string path, HttpContent content, string? mediaType, CancellationToken token)
    {
        if (!_ready || _disposed) throw new EngineException("HTTP_NOT_READY", "请先启用 HTTP 会话");
        if (method is not ("GET" or "POST" or "PUT" or "PATCH" or "DELETE")) throw new EngineException("HTTP_METHOD_INVALID", "不支持的 HTTP 方法");
        // The path must be absolute within the current origin. A leading "//" would be read as
        // scheme-relative and could name another host.
        if (!path.StartsWith('/') || path.StartsWith("//", StringComparison.Ordinal) || path.Contains('#') || path.Contains('\\') || path.Contains('\r') || path.Contains('\n') || path.Length > 2048)
            throw new EngineException("HTTP_PATH_INVALID", "HTTP 路径必须是当前目标内的绝对路径");
        // Content with an unknown length has a null ContentLength, which fails the pattern and
        // skips this check.
        if (content.Headers.ContentLength is > MaxBodyBytes) throw new EngineException("HTTP_BODY_LIMIT", "请求超过16MiB");
        var baseUri = new UriBuilder(Definition.UseTls ? "https" : "http", Definition.Host, Definition.Port);
        var target = new Uri(baseUri.Uri, path);
        // The resolved URI is compared again with the base host and port, as a second guard beyond
        // the textual path checks.
        if (target.Host != baseUri.Host || target.Port != baseUri.Port) throw new EngineException("HTTP_PATH_INVALID", "禁止请求切换目标");
        using var request = new HttpRequestMessage(new HttpMethod(method), target);
        // GET requests carry no body, although the caller still owns and disposes the content.
        if (method != HttpMethod.Get.Method) request.Content = content;
        if (mediaType is not null) content.Headers.ContentType = MediaTypeHeaderValue.Parse(mediaType);
        if (!string.IsNullOrWhiteSpace(Definition.Password)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Definition.Password);
        // The request ends at whichever comes first: caller cancellation, disconnect, or
        // TimeoutMs. The deadline covers both the headers and the body read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token); deadline.CancelAfter(Definition.TimeoutMs);
        // Only the headers are awaited here, so the body can be streamed and capped instead of
        // buffered whole.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, deadline.Token);
            if (read == 0) break;
            // The size is checked before each write. A body of exactly 256 KiB passes, and one
            // more byte throws.
            if (output.Length + read > MaxResponseBytes) throw new EngineException("HTTP_RESPONSE_LIMIT", "响应超过256KiB");
            output.Write(buffer, 0, read);
        }
        var data = output.ToArray();
        // The bytes are passed on whatever the status, with the status and method attached.
        Receive(data, target.AbsolutePath, new Dictionary<string, object?>
        { ["httpStatus"] = (int)response.StatusCode, ["httpMethod"] = method });
        return new HttpDeviceResponse((int)response.StatusCode, Encoding.UTF8.GetString(data));
    }

    private async Task<object> RociotStepAsync(JsonElement parameters, CancellationToken token)
    {
        var serial = Definition.ClientId ?? throw new EngineException("HTTP_SERIAL_REQUIRED", "ROCIOT 需要设备序列号");
        var identity = new Dictionary<string, object?> { ["DevType"] = "IPC", ["SerialNum"] = serial, ["LocalTime"] = Clock.GetUtcNow().ToString("yyyy-MM-ddTHH:mm:ssZ") };
        // When no command is pending, a heartbeat is sent first. Only a StartCommand of true leads
        // to fetching a command.
        if (_pendingCommand is null)
        {
            if (!(await JsonRequestAsync("/DeviceEndianHeartbeat", identity, token)).TryGetProperty("StartCommand", out var start) || start.ValueKind != JsonValueKind.True)
                return new { State = "NO_COMMAND" };
            _pendingCommand = await JsonRequestAsync("/DeviceEndianCommand", identity, token);
        }
        // A pending command without an integer CommandSeq is dropped and reported as NO_COMMAND.
        if (_pendingCommand is not { } command || !command.TryGetProperty("CommandSeq", out var sequenceElement) || !sequenceElement.TryGetInt32(out var sequence))
        { _pendingCommand = null; return new { State = "NO_COMMAND" }; }
        // The fingerprint covers the operation, uri, method and body, with object keys sorted. A
        // resent command whose keys are in a different order therefore hashes the same.
        var semanticText = JsonSerializer.Serialize(new { operation = Text(command, "Command", ""), uri = Text(command, "uri", ""), method = Text(command, "method", "GET"), body = command.TryGetProperty("body", out var suppliedBody) ? Canonical(suppliedBody) : null });
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(semanticText)));
        if (_results.TryGetValue(sequence, out var stored) && stored.Fingerprint != fingerprint) throw new EngineException("HTTP_COMMAND_COLLISION", "同一命令序号对应不同内容");
        // A repeated sequence with the same content resends the stored receipt and does not build
        // a new one.
        var duplicate = _results.ContainsKey(sequence);
        if (!duplicate)
        {
            var operation = Text(command, "Command", "");
            // Only getDeviceInfo gets a real result. Every other operation gets an error body.
            var body = operation == "getDeviceInfo" ? JsonSerializer.SerializeToElement(new { result = new { name = Definition.Name, serial, firmware = "DRALALIN", version = "1.0" } }) : JsonSerializer.SerializeToElement(new { errcode = -1, errmsg = "DRALALIN_UNSUPPORTED_COMMAND" });
            // The receipt echoes the identity and the command fields. Once it is stored, entries
            // beyond the newest 128 are evicted, so a sequence that has aged out counts as new
            // again.
            var receipt = new Dictionary<string, object?>(identity, StringComparer.Ordinal) { ["Command"] = operation, ["CommandSeq"] = sequence, ["uri"] = Text(command, "uri", ""), ["method"] = Text(command, "method", "GET"), ["body"] = body };
            // 回执结果必须先记录。若在记录结果前发起
            // 提交请求，一旦响应丢失设备重试时将找不到结果，可能再次
            // 执行可能已生效的操作。
            _results.Add(sequence, (fingerprint, JsonSerializer.SerializeToElement(receipt))); _resultOrder.Enqueue(sequence); while (_resultOrder.Count > 128) _results.Remove(_resultOrder.Dequeue());
        }
        // The receipt is read from the map because a duplicate step never built one.
        var stored2 = _results[sequence]; var confirm = await JsonRequestAsync("/DeviceEndianCommand", stored2.Receipt, token);
        // If the confirmation carries a CommandSeq, it becomes the next pending command, and the
        // next step skips the heartbeat.
        _pendingCommand = confirm.TryGetProperty("CommandSeq", out _) ? confirm : null;
        return new { State = duplicate ? "DUPLICATE" : "RESULT_SENT", CommandSeq = sequence, Receipt = stored2.Receipt };
    }
    private async Task<JsonElement> JsonRequestAsync(string path, object body, CancellationToken token)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await RequestAsync(HttpMethod.Put.Method, path, content, "application/json", token);
        // Any status outside 200–299 ends the step with an exception.
        if (response.StatusCode is < 200 or >= 300) throw new EngineException("HTTP_REQUEST_REJECTED", $"HTTP 返回状态 {response.StatusCode}");
        using var document = JsonDocument.Parse(response.Body);
        // A negative ReturnCode is treated as rejection. A reply without ReturnCode is accepted.
        if (document.RootElement.TryGetProperty("ReturnCode", out var code) && code.GetInt32() < 0) throw new EngineException("HTTP_PROTOCOL_REJECTED", "设备协议请求未被受理");
        // Cloned so the element outlives the disposed document.
        return document.RootElement.Clone();
    }
    /// <summary>
    /// Returns the fallback when the element is not an object, the property is missing, or its
    /// value is not a string. For example, "method": 5 yields the fallback.
    /// </summary>
    private static string Text(JsonElement element, string name, string fallback) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    /// <summary>
    /// Object keys are sorted ordinally, arrays keep their order, null and undefined become null,
    /// and other values are cloned.
    /// </summary>
    private static object? Canonical(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal).ToDictionary(p => p.Name, p => Canonical(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(Canonical).ToArray(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => element.Clone()
    };

    public override async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Disconnecting first cancels any running request. Waiting on the gate then lets it unwind
        // before the client and token source are disposed.
        await DisconnectAsync(); await _gate.WaitAsync();
        try { _disposed = true; _client.Dispose(); _lifetime.Dispose(); _results.Clear(); }
        finally { _gate.Release(); }
    }
}
