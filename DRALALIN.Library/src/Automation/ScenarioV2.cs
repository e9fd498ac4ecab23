/*
 * Validates, upgrades and compiles scenario YAML, and evaluates condition strings against
 * variables. Validate parses through ScenarioSerializer, rewrites the parsed scenario in place to
 * schema 2, then walks Steps and Finally together, adding errors for tree limits; Compile and
 * UpgradeYaml build on its result. ScenarioCompiler turns the step tree into flow nodes.
 */
using System.Collections;
using System.Text.RegularExpressions;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public static class ScenarioV2
{
    /// <summary>
    /// With no parsed scenario the parser's result is returned as is. Ids share one
    /// case-insensitive set across Steps and Finally, so 'A' in Steps and 'a' in Finally are
    /// duplicates, and the 2,000-node limit covers both trees.
    /// </summary>
    public static ValidationResult Validate(string yaml)
    {
        var result = ScenarioSerializer.Validate(yaml);
        if (result.Scenario is null) return result;
        Upgrade(result.Scenario);
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var count = 0;
        ValidateNodes(result.Scenario.Steps, 1, ids, ref count, result);
        ValidateNodes(result.Scenario.Finally, 1, ids, ref count, result);
        if (count > 2000) result.Errors.Add("A scenario cannot contain more than 2,000 nodes.");
        return result;
    }

    /// <summary>
    /// Returns the ValidationResult itself when invalid, otherwise an anonymous object, so callers
    /// receive object and must handle both shapes.
    /// </summary>
    public static object Compile(string yaml)
    {
        var validation = Validate(yaml);
        if (!validation.Valid || validation.Scenario is null) return validation;
        var compiled = ScenarioCompiler.Compile(validation.Scenario);
        return new
        {
            valid = true,
            scenario = validation.Scenario,
            flow = compiled.Flow,
            canonicalYaml = ScenarioSerializer.Serialize(validation.Scenario),
            warnings = validation.Warnings
        };
    }

    public static string UpgradeYaml(string yaml)
    {
        var validation = Validate(yaml);
        return validation.Valid && validation.Scenario is not null ? ScenarioSerializer.Serialize(validation.Scenario) : yaml;
    }

    private static void Upgrade(TestScenario scenario)
    {
        var previous = scenario.SchemaVersion;
        scenario.SchemaVersion = 2;
        // Only version 1 has its manual fields cleared; other versions are just relabelled 2.
        if (previous == 1)
        {
            scenario.ManualReady = null;
            scenario.ManualStatus = null;
        }
        UpgradeNodes(scenario.Steps);
        UpgradeNodes(scenario.Finally);
    }

    private static void UpgradeNodes(IEnumerable<TestStep> nodes)
    {
        foreach (var node in nodes)
        {
            if (string.IsNullOrWhiteSpace(node.Id)) node.Id = Guid.NewGuid().ToString("N");
            // A blank kind is inferred: parallel when Parallel has children, sequence when Steps
            // has children and no Action, otherwise action.
            if (string.IsNullOrWhiteSpace(node.Kind)) node.Kind = node.Parallel.Count > 0 ? "parallel" : node.Steps.Count > 0 && string.IsNullOrWhiteSpace(node.Action) ? "sequence" : "action";
            // Legacy Parallel children move into Steps even over an explicit kind, e.g. kind
            // 'sequence' with 3 Parallel and 0 Steps becomes parallel with 3 Steps.
            if (node.Parallel.Count > 0 && node.Steps.Count == 0) { node.Kind = "parallel"; node.Steps = node.Parallel; node.Parallel = []; }
            UpgradeNodes(node.Steps);
            UpgradeNodes(node.Else);
        }
    }

    private static void ValidateNodes(IEnumerable<TestStep> nodes, int depth, HashSet<string> ids, ref int count, ValidationResult result)
    {
        // Depth starts at 1, so lists at the 21st level add this error and are neither counted nor
        // descended into.
        if (depth > 20) { result.Errors.Add("Scenario nesting cannot exceed 20 levels."); return; }
        foreach (var node in nodes)
        {
            count++;
            if (!ids.Add(node.Id)) result.Errors.Add("Duplicate step id: " + node.Id);
            if (node.Repeat > 1000) result.Errors.Add("Step " + node.Id + " exceeds 1,000 repetitions.");
            if (node.MaxConcurrency > 32) result.Errors.Add("Step " + node.Id + " exceeds concurrency limit 32.");
            if (node.Kind is not ("action" or "sequence" or "parallel" or "repeat" or "condition")) result.Errors.Add("Step " + node.Id + " has unsupported kind '" + node.Kind + "'.");
            ValidateNodes(node.Steps, depth + 1, ids, ref count, result);
            ValidateNodes(node.Else, depth + 1, ids, ref count, result);
        }
    }
}

public static class ScenarioCompiler
{
    public static CompiledScenario Compile(TestScenario scenario)
    {
        var flow = new SequenceNode("root", true, scenario.Steps.Select(ToNode).ToList());
        return new CompiledScenario(scenario, flow, Array.Empty<string>());
    }

    private static FlowNode ToNode(TestStep step)
    {
        var children = step.Steps.Select(ToNode).ToList();
        // Limits are clamped rather than rejected: MaxConcurrency 0 becomes 1, Repeat 5000 becomes
        // 1000; unknown kinds compile to actions, and a null condition becomes empty, which
        // Evaluate treats as true.
        return step.Kind switch
        {
            "sequence" => new SequenceNode(step.Id, step.Enabled, children),
            "parallel" => new ParallelNode(step.Id, step.Enabled, Math.Clamp(step.MaxConcurrency, 1, 32), children),
            "repeat" => new RepeatNode(step.Id, step.Enabled, Math.Clamp(step.Repeat, 1, 1000), children),
            "condition" => new ConditionNode(step.Id, step.Enabled, step.Condition ?? string.Empty, children, step.Else.Select(ToNode).ToList()),
            _ => new ActionNode(step.Id, step.Enabled, step)
        };
    }
}

public static class ScenarioExpression
{
    public static bool Evaluate(string expression, IReadOnlyDictionary<string, string> variables)
    {
        if (string.IsNullOrWhiteSpace(expression)) return true;
        // Each ${name} becomes the variable's value, or empty when undefined, before any test
        // runs.
        var rendered = Regex.Replace(expression, @"\$\{(?<name>[^}]+)\}", match => variables.GetValueOrDefault(match.Groups["name"].Value) ?? string.Empty);
        if (rendered.StartsWith("exists(", StringComparison.OrdinalIgnoreCase) && rendered.EndsWith(')'))
            return variables.ContainsKey(rendered[7..^1].Trim());
        // == is tried before != and its first occurrence splits the text; e.g. ${env} == 'prod'
        // with env=prod renders to prod == 'prod', both sides trim to prod, giving true.
        foreach (var operation in new[] { "==", "!=" })
        {
            var index = rendered.IndexOf(operation, StringComparison.Ordinal);
            if (index < 0) continue;
            var left = rendered[..index].Trim().Trim('"', '\'');
            var right = rendered[(index + operation.Length)..].Trim().Trim('"', '\'');
            var equal = string.Equals(left, right, StringComparison.Ordinal);
            return operation == "==" ? equal : !equal;
        }
        // With no operator the text is true unless blank, 'false' in any case, or '0'; an
        // undefined ${flag} renders empty, so false.
        return !string.IsNullOrWhiteSpace(rendered) && !rendered.Equals("false", StringComparison.OrdinalIgnoreCase) && rendered != "0";
    }
}
