/*
 * Runs the engine's codex.* calls against the executable under stubs/codex, found through a path
 * environment variable, with CODEX_HOME pointed at a new folder for each test. The field
 * initializers save the previous values of both variables, the constructor replaces them, and
 * Dispose restores the saved values. Because xUnit creates a new instance for every test, each
 * change lasts for one test only. The tests control the login state by writing auth.json into that
 * folder or leaving it out.
 */
using DRALALIN.Engine;

namespace DRALALIN.Tests;

/// <summary>
/// codex.* run the codex stand-in of stubs/codex through SOLDEBEX_DRALALIN_CODEX_PATH; its state
/// (login, MCP registrations, threads) lives under CODEX_HOME.
/// </summary>
public sealed class CodexTests : IDisposable
{
    private readonly string _home = TestSupport.NewDirectory();
    /// <summary>
    /// Initializers run before the constructor body, so these hold the values from before the test.
    /// Restoring a null unsets the variable again.
    /// </summary>
    private readonly string? _codexHome = Environment.GetEnvironmentVariable("CODEX_HOME"), _codexPath = Environment.GetEnvironmentVariable("SOLDEBEX_DRALALIN_CODEX_PATH");

    public CodexTests()
    {
        Environment.SetEnvironmentVariable("CODEX_HOME", _home);
        Environment.SetEnvironmentVariable("SOLDEBEX_DRALALIN_CODEX_PATH", Path.Combine(TestSupport.RepositoryRoot, "stubs", "codex", "codex"));
        // codex.install registers the MCP server from the program folder; the test project does not
        // build it there, so a placeholder file stands for it (the stand-in never runs it).
        var mcp = Path.Combine(AppContext.BaseDirectory, "DRALALIN.McpServer.exe");
        if (!File.Exists(mcp)) File.WriteAllText(mcp, "");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CODEX_HOME", _codexHome);
        Environment.SetEnvironmentVariable("SOLDEBEX_DRALALIN_CODEX_PATH", _codexPath);
    }

    [Fact]
    public async Task LoggedInCliIsInstalledAndAnswers()
    {
        // An empty JSON object in auth.json is enough for status to report loggedIn.
        File.WriteAllText(Path.Combine(_home, "auth.json"), "{}");
        await using var engine = await TestSupport.StartEngineAsync();

        var status = await engine.CallAsync("codex.status");
        // Logged in but not yet installed, so status reports the MCP registration as missing;
        // executable is the configured path.
        Assert.Equal("CODEX_MCP_NOT_REGISTERED", status.GetProperty("code").GetString());
        Assert.True(status.GetProperty("loggedIn").GetBoolean());
        Assert.Equal(Environment.GetEnvironmentVariable("SOLDEBEX_DRALALIN_CODEX_PATH"), status.GetProperty("executable").GetString());

        var installed = await engine.CallAsync("codex.install");
        Assert.Equal("READY", installed.GetProperty("code").GetString());
        Assert.True(installed.GetProperty("appServerHealthy").GetBoolean());
        // After install, status reports READY too, so the registration persists beyond the install
        // call.
        Assert.Equal("READY", (await engine.CallAsync("codex.status")).GetProperty("code").GetString());

        var answer = await engine.CallAsync("codex.ask", new { prompt = "Check Modbus register 40001" });
        Assert.Contains("Check Modbus register 40001", answer.GetProperty("response").GetString());

        // configure refuses a path that does not exist.
        Assert.Equal("CODEX_PATH_INVALID", (await engine.CallFailsAsync("codex.configure", new { path = Path.Combine(_home, "missing", "codex") })).Code);
    }

    [Fact]
    public async Task InstallIsRefusedUntilLoggedIn()
    {
        await using var engine = await TestSupport.StartEngineAsync();
        // status reports the login fault as a code inside a successful reply, whereas install
        // fails the call with that same code.
        Assert.Equal("CODEX_NOT_AUTHENTICATED", (await engine.CallAsync("codex.status")).GetProperty("code").GetString());
        Assert.Equal("CODEX_NOT_AUTHENTICATED", (await engine.CallFailsAsync("codex.install")).Code);
        // The refused install registered nothing.
        File.WriteAllText(Path.Combine(_home, "auth.json"), "{}");
        Assert.Equal("CODEX_MCP_NOT_REGISTERED", (await engine.CallAsync("codex.status")).GetProperty("code").GetString());
    }
}
