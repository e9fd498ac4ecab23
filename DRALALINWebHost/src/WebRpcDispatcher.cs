using System.Collections.Concurrent;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.WebHost;

public sealed class WebRpcDispatcher
{
    /// <summary>
    /// Method names that must go through the upload or download endpoints instead of this
    /// dispatcher. Matching is ordinal, so only exact, case-sensitive names are caught.
    /// </summary>
    private static readonly HashSet<string> BrowserManagedMethods = new(StringComparer.Ordinal)
    {
        "config.export",
        "config.import",
        "logs.export"
    };

    /// <summary>
    /// Host-local methods the web side may never call. Ordinal matching, as in the set above.
    /// </summary>
    private static readonly HashSet<string> ForbiddenMethods = new(StringComparer.Ordinal)
    {
        "app.shutdown",
        "codex.configure",
        "codex.selectExecutable",
        "device.contract.validate",
        "resource.import",
        "resource.export"
    };

    private readonly SessionEngine _engine;

    public WebRpcDispatcher(SessionEngine engine)
    {
        _engine = engine;
    }

    public async Task<object?> DispatchAsync(WebRpcRequest request, CancellationToken token)
    {
        // The version must be exactly 1, and Params must be a JSON object. A request whose params
        // are an array or null is rejected. This runs first, so Method is known to be non-blank
        // before the set lookups.
        if (request.Version != 1 ||
            string.IsNullOrWhiteSpace(request.Id) ||
            string.IsNullOrWhiteSpace(request.Method) ||
            request.Params.ValueKind != JsonValueKind.Object)
        {
            throw new EngineException("WEB_RPC_INVALID", "网页请求格式无效");
        }

        if (BrowserManagedMethods.Contains(request.Method))
        {
            throw new EngineException(
                "WEB_TRANSFER_ENDPOINT_REQUIRED",
                "网页端方法 " + request.Method + " 必须通过受控上传或下载接口调用");
        }

        // Besides the listed names, any method with the "window." prefix is rejected, for example
        // "window.close".
        if (ForbiddenMethods.Contains(request.Method) ||
            request.Method.StartsWith("window.", StringComparison.Ordinal))
        {
            throw new EngineException("WEB_METHOD_FORBIDDEN", "网页端不允许调用宿主本地方法：" + request.Method);
        }

        // Only requests that pass every check reach the engine. Its result is returned unwrapped,
        // for the caller to put into an envelope.
        return await _engine.ExecuteAsync(request.Method, request.Params, token);
    }
}

public static class WebRpcResponse
{
    /// <summary>
    /// Every envelope echoes the request id and version 1. The ok flag tells whether it carries
    /// result or error.
    /// </summary>
    public static object Success(string id, object? result)
    {
        return new
        {
            version = 1,
            id,
            ok = true,
            result
        };
    }

    /// <summary>
    /// Keeps the engine's own code, message and retryable flag, and sends the inner exception's
    /// message as detail.
    /// </summary>
    public static object Failure(string id, EngineException exception)
    {
        return new
        {
            version = 1,
            id,
            ok = false,
            error = new BridgeError(
                exception.Code,
                exception.Message,
                exception.InnerException?.Message,
                exception.Retryable)
        };
    }

    /// <summary>
    /// Any other exception becomes a fixed, non-retryable INTERNAL_ERROR with its message as
    /// detail. An argument whose static type is EngineException binds to the overload above
    /// instead.
    /// </summary>
    public static object Failure(string id, Exception exception)
    {
        return new
        {
            version = 1,
            id,
            ok = false,
            error = new BridgeError("INTERNAL_ERROR", "网页请求执行失败", exception.Message, false)
        };
    }
}
