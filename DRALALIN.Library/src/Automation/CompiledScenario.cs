/*
 * Pairs a scenario with its flow tree and any warnings produced.
 */
namespace DRALALIN.Automation;

public sealed record CompiledScenario(
    TestScenario Scenario,
    FlowNode Flow,
    IReadOnlyList<string> Warnings);
