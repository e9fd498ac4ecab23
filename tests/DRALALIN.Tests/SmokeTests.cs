namespace DRALALIN.Tests;

public sealed class SmokeTests
{
    [Fact]
    public async Task AppDiagnosticsReportTheDataDirectory()
    {
        var directory = TestSupport.NewDirectory();
        await using var engine = await TestSupport.StartEngineAsync(directory);
        var diagnostics = await engine.CallAsync("app.getDiagnostics");
        Assert.Equal(directory, diagnostics.GetProperty("dataPath").GetString());
    }
}
