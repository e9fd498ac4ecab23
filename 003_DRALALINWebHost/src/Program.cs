using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.WebHost;

// One engine for the whole host, initialized before the first request and disposed at shutdown.
var engine = new SessionEngine();
await engine.InitializeAsync();
var dispatcher = new WebRpcDispatcher(engine);

var app = WebApplication.CreateBuilder(args).Build();
app.Lifetime.ApplicationStopped.Register(() => engine.DisposeAsync().AsTask().GetAwaiter().GetResult());

app.MapPost("/rpc", async (HttpContext context) =>
{
    WebRpcRequest? request = null;
    object response;
    try
    {
        request = await JsonSerializer.DeserializeAsync<WebRpcRequest>(context.Request.Body, DRALALINJson.Options, context.RequestAborted)
            ?? throw new EngineException("WEB_RPC_INVALID", "网页请求格式无效");
        response = WebRpcResponse.Success(request.Id, await dispatcher.DispatchAsync(request, context.RequestAborted));
    }
    catch (JsonException)
    {
        response = WebRpcResponse.Failure(string.Empty, new EngineException("WEB_RPC_INVALID", "网页请求格式无效"));
    }
    catch (EngineException error)
    {
        response = WebRpcResponse.Failure(request?.Id ?? string.Empty, error);
    }
    catch (Exception error)
    {
        response = WebRpcResponse.Failure(request?.Id ?? string.Empty, error);
    }
    return Results.Json(response, DRALALINJson.Options);
});

app.Run();
