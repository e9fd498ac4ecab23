/*
 * Data shapes for scenario automation. A TestScenario read from YAML holds sessions and a tree of
 * TestSteps with their assertions, while TestRunSnapshot, StepResult and AssertionResult carry
 * what a run produces. ValidationResult pairs a parsed scenario with its errors and warnings.
 * Three interfaces mark the seams for evaluating assertions against a protocol observation,
 * writing a run report in a named format, and turning a runtime message into an observation for
 * one protocol.
 */
using DRALALIN.Engine;

namespace DRALALIN.Automation;

/// <summary>A scenario as written in YAML; keys are the camelCase property names.</summary>
public sealed class TestScenario
{
    /// <summary>
    /// A scenario that leaves this key out keeps version 2.
    /// </summary>
    public int SchemaVersion { get; set; } = 2;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = [];
    public Dictionary<string, string> Variables { get; set; } = [];
    public List<string> RequiredEnvironment { get; set; } = [];
    public Dictionary<string, ScenarioSession> Sessions { get; set; } = [];
    public List<TestStep> Steps { get; set; } = [];
    public List<TestStep> Finally { get; set; } = [];
    /// <summary>
    /// Nullable, so a scenario that says nothing about manual readiness can be told apart from one
    /// that says false.
    /// </summary>
    public bool? ManualReady { get; set; }
    public string? ManualStatus { get; set; }
}

/// <summary>A session of a scenario: an existing one by SessionId, or one created from CloneFrom or Definition.</summary>
public sealed class ScenarioSession
{
    public string? SessionId { get; set; }
    public string? CloneFrom { get; set; }
    public SessionDefinition? Definition { get; set; }
    public string? PortVariable { get; set; }
    /// <summary>
    /// A session without an isolation key is marked temporary.
    /// </summary>
    public string Isolation { get; set; } = "temporary";
}

public sealed class TestStep
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// A step counts as enabled unless its YAML sets enabled to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? Session { get; set; }
    public string? Route { get; set; }
    public string? Topic { get; set; }
    public object? Payload { get; set; }
    public string? Format { get; set; }
    public int Qos { get; set; }
    public bool Retain { get; set; }
    /// <summary>
    /// A step without timeoutMs gets 5000 ms, which is five seconds.
    /// </summary>
    public int TimeoutMs { get; set; } = 5000;
    public int Retries { get; set; }
    public int Repeat { get; set; }
    public int MaxConcurrency { get; set; }
    public string? Condition { get; set; }
    public bool ContinueOnFailure { get; set; }
    public string? CorrelationId { get; set; }
    public int DurationMs { get; set; }
    public Dictionary<string, object?> Parameters { get; set; } = [];
    public List<TestAssertion> Assertions { get; set; } = [];
    /// <summary>
    /// Steps, Parallel and Else each hold full TestStep objects, so a step can nest child steps to
    /// any depth, and every child carries the same fields as its parent.
    /// </summary>
    public List<TestStep> Steps { get; set; } = [];
    public List<TestStep> Parallel { get; set; } = [];
    public List<TestStep> Else { get; set; } = [];
}

public sealed class TestAssertion
{
    public string Type { get; set; } = string.Empty;
    public string? Selector { get; set; }
    public string? Operator { get; set; }
    public object? Expected { get; set; }
    public object? Min { get; set; }
    public object? Max { get; set; }
    public bool Negate { get; set; }
    public string? Path { get; set; }
}

public sealed class ValidationResult
{
    /// <summary>
    /// Derived only from Errors, so a result with warnings and no errors is still valid, and adding
    /// any error makes it invalid at once.
    /// </summary>
    public bool Valid => Errors.Count == 0;
    public TestScenario? Scenario { get; set; }
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];
}

public sealed class TestRunSnapshot
{
    /// <summary>
    /// Each new snapshot gets its own id: a GUID in N format, which is 32 lowercase hex digits with
    /// no hyphens.
    /// </summary>
    public string RunId { get; set; } = Guid.NewGuid().ToString("N");
    public string ScenarioId { get; set; } = string.Empty;
    public string ScenarioName { get; set; } = string.Empty;
    public string Status { get; set; } = "pending";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public int TotalSteps { get; set; }
    public int PassedSteps { get; set; }
    public int FailedSteps { get; set; }
    public string? Error { get; set; }
    public Dictionary<string, string> Variables { get; set; } = [];
    public Dictionary<string, object?> Metrics { get; set; } = [];
    public List<StepResult> Steps { get; set; } = [];
    public Dictionary<string, string> Artifacts { get; set; } = [];
}

public sealed class StepResult
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string StepId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? CorrelationId { get; set; }
    /// <summary>
    /// A StepResult starts as running, where a run snapshot starts as pending.
    /// </summary>
    public string Status { get; set; } = "running";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public long ElapsedMs { get; set; }
    public string? OutputJson { get; set; }
    public string? Error { get; set; }
    public List<AssertionResult> Assertions { get; set; } = [];
}

/// <summary>
/// Type, Passed and Message are positional and required; the remaining members are init-only and
/// are set once through an object initializer when the result is made.
/// </summary>
public sealed record AssertionResult(string Type, bool Passed, string Message)
{
    public string? Selector { get; init; }
    public object? Expected { get; init; }
    public object? Actual { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public string? ArtifactId { get; init; }
    public string? ParseError { get; init; }
}

public sealed record ProtocolParseError(string Code, string Message);

public interface IAssertionEngine
{
    /// <summary>
    /// Takes one observation and the whole list of specs at once, and returns a single batch result
    /// for all of them.
    /// </summary>
    AssertionBatchResult Evaluate(ProtocolObservation observation, IReadOnlyList<AssertionSpec> assertions);
}

public interface IRunReportWriter
{
    string Format { get; }
    Task<ReportArtifact> WriteAsync(TestRunSnapshot run, ReportWriteOptions options, CancellationToken token);
}

public interface IProtocolObservationAdapter
{
    string Protocol { get; }
    /// <summary>
    /// Each adapter names its Protocol and maps one RuntimeMessage to one observation.
    /// </summary>
    ProtocolObservation Inspect(RuntimeMessage message);
}

public static class DRALALINAutomationMethods
{
    public const string DeviceAgentGet = "device.agent.get";
}

/// <summary>The life cycle of a device agent, NEW->PREPARED->... as the catalog publishes it.</summary>
public enum DeviceAgentState
{
    New,
    Prepared,
    Connected,
    Paused,
    Disconnected,
    Reconnecting,
    Cleaning,
    Cleaned,
    Failed,
    Blocked
}
