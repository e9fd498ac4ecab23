/*
 * Flow node holding an expression with Then and Else child lists, passing the fixed kind
 * "condition" to its base.
 */
namespace DRALALIN.Automation;

public sealed record class ConditionNode(
    string Id,
    bool Enabled,
    string Expression,
    IReadOnlyList<FlowNode> Then,
    IReadOnlyList<FlowNode> Else) : FlowNode(Id, "condition", Enabled);
