using System.Text.Json;

namespace DRALALIN.WebHost;

/// <summary>One browser call: version 1, the caller's id, the engine method and its parameters.</summary>
public sealed record WebRpcRequest(int Version, string Id, string Method, JsonElement Params);
