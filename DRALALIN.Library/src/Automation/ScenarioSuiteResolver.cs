using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>
/// Turns the CLI's &lt;file-or-suite&gt; into the scenario files to run. An existing file is itself;
/// anything else is a suite name resolved under the scenario root: a file there (with or without
/// .yaml/.yml), or a folder whose YAML files, in name order, form the suite.
/// </summary>
public static class ScenarioSuiteResolver
{
    private static readonly string[] Extensions = [".yaml", ".yml"];

    public static Task<IEnumerable<string>> ResolveAsync(string fileOrSuite, string? scenarioRoot)
    {
        if (File.Exists(fileOrSuite))
        {
            return Task.FromResult<IEnumerable<string>>([Path.GetFullPath(fileOrSuite)]);
        }
        if (string.IsNullOrWhiteSpace(scenarioRoot))
        {
            throw new EngineException("SCENARIO_MAPPING_REQUIRED", $"'{fileOrSuite}' is not a scenario file; a suite needs --scenario-root or SOLDEBEX_DRALALIN_SCENARIO_ROOT.");
        }
        var root = Path.GetFullPath(scenarioRoot);
        if (!Directory.Exists(root))
        {
            throw new EngineException("SCENARIO_MAPPING_INVALID", $"Scenario root does not exist: {root}");
        }
        var candidate = Path.GetFullPath(Path.Combine(root, fileOrSuite));
        if (Directory.Exists(candidate))
        {
            var files = Directory.EnumerateFiles(candidate)
                .Where(file => Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal)
                .ToArray();
            if (files.Length == 0)
            {
                throw new EngineException("SCENARIO_MAPPING_MISSING", $"Suite '{fileOrSuite}' has no scenario files in {candidate}.");
            }
            return Task.FromResult<IEnumerable<string>>(files);
        }
        foreach (var path in Extensions.Select(extension => candidate + extension).Prepend(candidate))
        {
            if (File.Exists(path)) return Task.FromResult<IEnumerable<string>>([path]);
        }
        throw new EngineException("SCENARIO_MAPPING_MISSING", $"Suite '{fileOrSuite}' was not found under {root}.");
    }
}
