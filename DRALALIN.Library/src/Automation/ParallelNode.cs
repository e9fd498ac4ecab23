/*
 * Flow node holding children and a MaxConcurrency value, passing the fixed kind "parallel" to its
 * base.
 */
namespace DRALALIN.Automation;

public sealed record class ParallelNode(
    string Id,
    bool Enabled,
    int MaxConcurrency,
    IReadOnlyList<FlowNode> Children) : FlowNode(Id, "parallel", Enabled);
