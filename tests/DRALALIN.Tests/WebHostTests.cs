/*
 * Starts the built web host once for the test class and tests its /rpc endpoint over plain HTTP.
 * WebHostProcess launches the host's DLL through dotnet on a free loopback port with a fresh data
 * directory. It polls until the host answers and kills its whole process tree on dispose. xunit
 * gives the one fixture to every WebHostTests test, so sessions and data persist between tests in
 * the class. Requests are envelopes with version, id, method and params, and answers carry ok, id,
 * result or error.code.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace DRALALIN.Tests;

/// <summary>The web host started as a user starts it, once for the class.</summary>
public sealed class WebHostProcess : IAsyncLifetime
{
    /// <summary>
    /// Every request uses this timeout, including the start-up polls.
    /// </summary>
    public readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private Process? _host;
    public string Url { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        Url = $"http://127.0.0.1:{TestSupport.FreeTcpPort()}";
        // Takes the name of the test folder's parent. For bin/Release/net10.0 that name is
        // "Release", so the host is loaded from the same build configuration.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(TestSupport.RepositoryRoot, "DRALALINWebHost", "bin", configuration, "net10.0", "DRALALINWebHost.dll"), "--urls", Url },
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The data directory is set only in the child's environment, so the test process's own
        // variable is left as it is.
        start.Environment["SOLDEBEX_DRALALIN_DATA_DIRECTORY"] = TestSupport.NewDirectory();
        _host = Process.Start(start)!;
        // Both streams are redirected and read asynchronously with empty handlers, so the host's
        // output is drained and never fills the pipes.
        _host.OutputDataReceived += (_, _) => { };
        _host.ErrorDataReceived += (_, _) => { };
        _host.BeginOutputReadLine();
        _host.BeginErrorReadLine();
        // Tries up to 150 times, 200 ms apart, and stops early if the host exits. Any HTTP
        // response counts as started, because GetAsync does not throw on an error status.
        for (var attempt = 0; attempt < 150 && !_host.HasExited; attempt++)
        {
            try { await Http.GetAsync(Url); return; }
            catch (HttpRequestException) { await Task.Delay(200); }
        }
        throw new TimeoutException("The web host did not start.");
    }

    public Task DisposeAsync()
    {
        // Killing the entire tree also ends any processes the dotnet launcher started.
        _host?.Kill(entireProcessTree: true);
        _host?.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Calls over HTTP as curl would.</summary>
public sealed class WebHostTests(WebHostProcess host) : IClassFixture<WebHostProcess>
{
    /// <summary>
    /// The body is sent as-is and the status code is not checked. Refused calls are therefore read
    /// from the JSON answer like successful ones.
    /// </summary>
    private async Task<JsonElement> PostAsync(string body)
    {
        using var response = await host.Http.PostAsync(host.Url + "/rpc", new StringContent(body));
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task CreatedSessionIsListed()
    {
        var created = await PostAsync("""{"version":1,"id":"1","method":"session.create","params":{"protocol":"TCP","name":"web-tcp"}}""");
        Assert.True(created.GetProperty("ok").GetBoolean());
        var listed = await PostAsync("""{"version":1,"id":"2","method":"session.list","params":{}}""");
        // The answer echoes the request's id.
        Assert.Equal("2", listed.GetProperty("id").GetString());
        Assert.Contains(listed.GetProperty("result").EnumerateArray(), session => session.GetProperty("name").GetString() == "web-tcp");
    }

    /// <summary>
    /// A client that gives up on session.reconnectAll while one session is still connecting must not
    /// leave the sessions already reconnected deaf: they outlive the request.
    /// </summary>
    [Fact]
    public async Task SessionsKeepReceivingAfterTheConnectingRequestIsAborted()
    {
        // peer accepts the TCP session's connection. stall plays the MQTT broker.
        var peer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        var stall = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        peer.Start();
        stall.Start();
        // The MQTT "broker" never answers CONNECT and drops the link after 1.5 s.
        var stalling = Task.Run(async () =>
        {
            // The accept waits at most 10 s. Disposing the client after 1.5 s closes the link.
            using var client = await stall.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            await Task.Delay(1500);
        });
        // Every call made through this helper uses the id "1".
        Task<JsonElement> CallAsync(string method, object parameters) =>
            PostAsync(JsonSerializer.Serialize(new { version = 1, id = "1", method, @params = parameters }));
        async Task<string> CreateAsync(object definition) =>
            (await CallAsync("session.create", new { persist = false, definition })).GetProperty("result").GetProperty("session").GetProperty("id").GetString()!;
        var tcp = await CreateAsync(new { name = "web-live", protocol = "TCP", host = "127.0.0.1", port = ((System.Net.IPEndPoint)peer.LocalEndpoint).Port });
        var mqtt = await CreateAsync(new { name = "web-stall", protocol = "MQTT", host = "127.0.0.1", port = ((System.Net.IPEndPoint)stall.LocalEndpoint).Port, autoReconnect = false });
        // The token cancels after 500 ms, while the MQTT connect is still waiting on the silent
        // broker. The client abandons session.reconnectAll partway through, and HttpClient reports
        // this as an OperationCanceledException.
        using (var abort = new CancellationTokenSource(500))
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.Http.PostAsync(host.Url + "/rpc",
                new StringContent("""{"version":1,"id":"r","method":"session.reconnectAll","params":{}}"""), abort.Token));
        }

        // An accepted link shows the TCP session connected during the aborted reconnectAll.
        using var link = await peer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // Waiting here lets the stalled MQTT link drop before the TCP session is checked.
        await stalling;
        // The session should log this data as an inbound entry if it is still reading.
        await link.GetStream().WriteAsync("ping"u8.ToArray());
        var received = false;
        // Polls the logs up to 30 times, with 100 ms after each try, for an entry whose direction
        // is "in".
        for (var attempt = 0; attempt < 30 && !received; attempt++, await Task.Delay(100))
        {
            var logs = await CallAsync("logs.query", new { sessionId = tcp });
            received = logs.GetProperty("result").EnumerateArray().Any(log => log.GetProperty("direction").GetString() == "in");
        }

        Assert.True(received);
        // The host is shared by the whole class, so both sessions are deleted before the listeners
        // stop.
        await CallAsync("session.delete", new { sessionId = tcp });
        await CallAsync("session.delete", new { sessionId = mqtt });
        peer.Stop();
        stall.Stop();
    }

    /// <summary>
    /// Each case breaks a different rule. An unknown session id gives SESSION_NOT_FOUND, and app
    /// and window methods are forbidden over the web. config.export needs a transfer endpoint, and
    /// version 2 or array params make the envelope invalid.
    /// </summary>
    [Theory]
    [InlineData("""{"version":1,"id":"3","method":"session.connect","params":{"sessionId":"missing"}}""", "SESSION_NOT_FOUND")]
    [InlineData("""{"version":1,"id":"4","method":"app.shutdown","params":{}}""", "WEB_METHOD_FORBIDDEN")]
    [InlineData("""{"version":1,"id":"5","method":"window.minimize","params":{}}""", "WEB_METHOD_FORBIDDEN")]
    [InlineData("""{"version":1,"id":"6","method":"config.export","params":{}}""", "WEB_TRANSFER_ENDPOINT_REQUIRED")]
    [InlineData("""{"version":2,"id":"7","method":"session.list","params":{}}""", "WEB_RPC_INVALID")]
    [InlineData("""{"version":1,"id":"8","method":"session.list","params":[]}""", "WEB_RPC_INVALID")]
    public async Task RefusedCallsAnswerTheirCode(string body, string code)
    {
        var answer = await PostAsync(body);
        // Every refusal answers ok false and puts its code under error.code.
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(code, answer.GetProperty("error").GetProperty("code").GetString());
    }
}
