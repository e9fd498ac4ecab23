/*
 * Runs two loopback self-tests that drive a protocol runtime end to end and throw
 * InvalidOperationException on the first mismatch. The HTTP probe routes an HttpSessionRuntime
 * through an in-process handler that plays the device, checks each route's payload and counts
 * calls. The OPC UA probe starts a worker-hosted server on a free loopback port, asks the worker
 * to exercise it, checks the reported values and counters, and then rebinds the port to show the
 * worker let it go. Each probe needs nothing outside the process.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols;
using DRALALIN.Protocols.Iec103;
using DRALALIN.Protocols.Modbus;
using DRALALIN.Protocols.OpcUa;

namespace DRALALIN.Automation;

public static class HttpDeviceCapabilityProbe
{
    public static async Task ProbeAsync(CancellationToken token = default)
    {
        // The definition goes through the same external validation as user sessions, so the probe
        // fails if the validator rejects this shape; the loopback address and port are never
        // contacted because every request is answered by ProbeHandler.
        var definition = new SessionDefinition { Protocol = "HTTP", Host = "127.0.0.1", Port = 18085, ClientId = "Soldebex_probe_http", Name = "Soldebex_probe_http" };
        SessionDefinitionValidation.ValidateExternal(definition);
        using ProbeHandler handler = new();
        // The HttpClient is built on the probe's handler, so every request the runtime sends lands
        // in ProbeHandler.SendAsync and bumps Calls.
        await using var runtime = new HttpSessionRuntime(definition, new HttpClient(handler));
        await runtime.ConnectAsync(token);
        // The response is cast straight to HttpDeviceResponse; any other result type throws
        // InvalidCastException here rather than failing the status check.
        var methodProbe = (HttpDeviceResponse)await runtime.ExecuteAsync("http.request", JsonSerializer.SerializeToElement(new { method = "PUT", path = "/probe", body = new { clientId = definition.ClientId } }), token);
        if (methodProbe.StatusCode != 200) throw new InvalidOperationException("HTTP method probe failed");
        _ = await runtime.ExecuteAsync("http.multipart", JsonSerializer.SerializeToElement(new { path = "/event", fields = new { client_id = definition.ClientId }, files = new[] { new { filename = "Soldebex_probe.bin", contentType = "application/octet-stream", base64 = Convert.ToBase64String(new byte[] { 1, 2, 3 }) } } }), token);
        // The step result is re-serialized to JSON only so its State property can be read by name.
        var command = JsonSerializer.SerializeToElement(await runtime.ExecuteAsync("http.rociot.step", default, token));
        // Five is the total number of requests the handler must have seen from connect through the
        // step; one more or one fewer request anywhere in the sequence fails this check.
        if (command.GetProperty("State").GetString() != "RESULT_SENT" || handler.Calls != 5) throw new InvalidOperationException("HTTP command/result probe failed");
        await runtime.DisconnectAsync(token);
        if (runtime.Snapshot.State != "disconnected") throw new InvalidOperationException("HTTP resource cleanup probe failed");
    }

    /// <summary>
    /// Stands in for the device, answering by URL path, and throws for any unexpected path or
    /// payload, which surfaces as a failed runtime call.
    /// </summary>
    private sealed class ProbeHandler : HttpMessageHandler
    {
        public int Calls { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Calls++;
            // Requests without content read as an empty payload, so the Contains checks on the
            // routes below simply fail instead of throwing on null.
            var payload = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
            var path = request.RequestUri!.AbsolutePath;
            // The command route answers a request without "CommandSeq" by handing out a command,
            // and answers one that carries it (the posted result) with an empty object; this
            // two-call exchange is what the step must finish to reach RESULT_SENT.
            string json = path switch
            {
                "/probe" => request.Method == HttpMethod.Put && payload.Contains("Soldebex_probe_http") ? "{}" : throw new InvalidOperationException("HTTP request probe differs from device payload"),
                "/event" => request.Content!.Headers.ContentType!.MediaType == "multipart/form-data" && payload.Contains("EventInfo") && payload.Contains("Soldebex_probe.bin") ? "{}" : throw new InvalidOperationException("HTTP attachment probe missing multipart content"),
                "/DeviceEndianHeartbeat" => "{\"ReturnCode\":0,\"StartCommand\":true}",
                "/DeviceEndianCommand" => payload.Contains("CommandSeq") ? "{}" : "{\"Command\":\"getDeviceInfo\",\"CommandSeq\":1,\"uri\":\"/ROC/System/deviceInfo\",\"method\":\"GET\",\"body\":{}}",
                _ => throw new InvalidOperationException("Unexpected HTTP probe path")
            };
            return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }
}

internal static class OpcUaCapabilityProbe
{
    public static async Task ProbeAsync(CancellationToken token)
    {
        // The linked source cancels on the caller's token or after 15 seconds, whichever comes
        // first, and every worker request uses it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so only
        // the number is kept and reused for the server endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var endpoint = $"opc.tcp://127.0.0.1:{port}/Soldebex/";
        await using (var worker = new OpcUaDeviceWorker())
        {
            await worker.RequestAsync("start", new { endpoint, definition = new OpcUaDeviceDefinition { Nodes = { new OpcUaNodeDefinition { NodeId = "ns=2;s=Soldebex_setpoint", Writable = true, Value = JsonSerializer.SerializeToElement(0.0) } }, Methods = { new OpcUaMethodDefinition { NodeId = "ns=2;s=Soldebex_incrementOnce", BrowseName = "Soldebex_incrementOnce", Operation = "IncrementOnce" } } } }, deadline.Token);
            var probe = await worker.RequestAsync("probe", new { endpoint }, deadline.Token);
            // The setpoint starts at 0.0 and must read 43, with write and method counters at
            // exactly 1 each, so a repeated or missing execution fails the probe.
            if (probe.GetProperty("nodes").GetProperty("ns=2;s=Soldebex_setpoint").GetDouble() != 43 || probe.GetProperty("writeExecutionCount").GetInt32() != 1 || probe.GetProperty("methodExecutionCount").GetInt32() != 1) throw new InvalidOperationException("OPC UA SDK services did not prove write/read, method execution and duplicate isolation.");
        }
        // Binding the same port again after the worker is disposed throws SocketException if the
        // server still holds it, which is how release of the port is checked.
        using var held = new TcpListener(IPAddress.Loopback, port);
        held.Start();
        held.Stop();
    }
}
