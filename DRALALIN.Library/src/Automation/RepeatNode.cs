/*
 * Flow node holding a Count and child list, passing the fixed kind "repeat" to its base.
 */
namespace DRALALIN.Automation;

public sealed record class RepeatNode(
    string Id,
    bool Enabled,
    int Count,
    IReadOnlyList<FlowNode> Children) : FlowNode(Id, "repeat", Enabled);
