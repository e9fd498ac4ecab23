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
    try { request = await JsonSerializer.DeserializeAsync<WebRpcRequest>(context.Request.Body, DRALALINJson.Options, context.RequestAborted); }
    catch (JsonException) { }
    if (request is null)
        return Results.Json(WebRpcResponse.Failure(string.Empty, new EngineException("WEB_RPC_INVALID", "网页请求格式无效")), DRALALINJson.Options);
    object response;
    try
    {
        // The engine gets the host's lifetime, not the request's: runtimes tie their receive loops to
        // the token session.connect is given, so a session must outlive the request that connected it.
        response = WebRpcResponse.Success(request.Id, await dispatcher.DispatchAsync(request, app.Lifetime.ApplicationStopping));
    }
    catch (EngineException error)
    {
        response = WebRpcResponse.Failure(request.Id, error);
    }
    catch (Exception error)
    {
        response = WebRpcResponse.Failure(request.Id, error);
    }
    return Results.Json(response, DRALALINJson.Options);
});

app.Run();
