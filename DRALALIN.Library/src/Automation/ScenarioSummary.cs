/*
 * Holds a scenario's Id, Name and UpdatedAt time, which keeps its UTC offset.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DRALALIN.Automation;

public sealed record ScenarioSummary(
    string Id,
    string Name,
    DateTimeOffset UpdatedAt);
