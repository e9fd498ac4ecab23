// PLACEHOLDER: to be written (issue 7).
namespace DRALALIN.Automation;

public static class ScenarioSuiteResolver
{
    public static Task<IEnumerable<string>> ResolveAsync(string fileOrSuite, string? scenarioRoot) => throw new NotImplementedException();
}
