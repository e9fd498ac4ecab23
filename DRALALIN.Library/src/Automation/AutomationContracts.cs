namespace DRALALIN.Automation;

public sealed record ProtocolObservation(
    long Sequence,
    string SessionId,
    string Protocol,
    string Direction,
    DateTimeOffset Timestamp,
    byte[]? RawPayload,
    string? TextPayload,
    string Route,
    string Source,
    IReadOnlyDictionary<string, object?> Fields,
    ProtocolParseError? ParseError);

/// <summary>
/// Expected, Min and Max are all nullable, and Negate defaults to false.
/// </summary>
public sealed record AssertionSpec(
    string Selector,
    string Operator,
    object? Expected,
    object? Min,
    object? Max,
    bool Negate = false);

public sealed record AssertionBatchResult(bool Passed, IReadOnlyList<AssertionResult> Results);

/// <summary>
/// Kind is set by each derived record, "action" or "sequence", and is never passed in by callers.
/// The derived types are listed so scenario.compile returns the whole tree, not only the root's
/// base fields.
/// </summary>
[System.Text.Json.Serialization.JsonDerivedType(typeof(ActionNode))]
[System.Text.Json.Serialization.JsonDerivedType(typeof(SequenceNode))]
[System.Text.Json.Serialization.JsonDerivedType(typeof(ParallelNode))]
[System.Text.Json.Serialization.JsonDerivedType(typeof(RepeatNode))]
[System.Text.Json.Serialization.JsonDerivedType(typeof(ConditionNode))]
public abstract record FlowNode(string Id, string Kind, bool Enabled);

public sealed record ActionNode(string Id, bool Enabled, TestStep Step) : FlowNode(Id, "action", Enabled);

public sealed record SequenceNode(string Id, bool Enabled, IReadOnlyList<FlowNode> Children) : FlowNode(Id, "sequence", Enabled);
