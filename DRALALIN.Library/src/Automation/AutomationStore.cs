/*
 * Stores automation scenarios, their version history, test runs and per-step results in a local
 * SQLite database, passing scenario YAML and run data through ScenarioSecrets on writes and again
 * on reads. InitializeAsync must run first: it opens the single connection, creates the schema and
 * prunes old runs, and until then every data method throws through the Connection property. After
 * that, each public read and write waits on a one-slot semaphore, so commands on the shared
 * connection run one at a time. Runs and steps are stored as JSON built with the shared
 * DRALALINJson options.
 */
using Microsoft.Data.Sqlite;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public sealed class AutomationStore : IAsyncDisposable
{
    /// <summary>
    /// Null until InitializeAsync assigns it; data methods reach it through Connection, which
    /// throws while it is null.
    /// </summary>
    private SqliteConnection? _connection;
    /// <summary>
    /// Single-permit lock that serializes the public data methods on the shared connection;
    /// InitializeAsync and ApplyRetentionAsync run without it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task InitializeAsync(CancellationToken token)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        _connection = new SqliteConnection("Data Source=" + AppPaths.DatabasePath + ";Cache=Shared");
        await _connection.OpenAsync(token);
        var command = Connection.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running this against an existing database leaves
        // tables, rows and indexes as they are; existing columns are not altered.
        command.CommandText = """
        CREATE TABLE IF NOT EXISTS scenarios (
            id TEXT PRIMARY KEY,
            name TEXT NOT NULL,
            yaml TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS scenario_versions (
            id TEXT PRIMARY KEY,
            scenario_id TEXT NOT NULL,
            yaml TEXT NOT NULL,
            created_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS test_runs (
            run_id TEXT PRIMARY KEY,
            scenario_id TEXT NOT NULL,
            scenario_name TEXT NOT NULL,
            status TEXT NOT NULL,
            started_at TEXT NOT NULL,
            finished_at TEXT NULL,
            scenario_yaml TEXT NOT NULL,
            run_json TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS test_step_results (
            id TEXT PRIMARY KEY,
            run_id TEXT NOT NULL,
            step_id TEXT NOT NULL,
            status TEXT NOT NULL,
            result_json TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS test_artifacts (
            id TEXT PRIMARY KEY,
            run_id TEXT NOT NULL,
            kind TEXT NOT NULL,
            path TEXT NOT NULL,
            created_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS approval_records (
            id TEXT PRIMARY KEY,
            operation TEXT NOT NULL,
            decision TEXT NOT NULL,
            detail_json TEXT NOT NULL,
            created_at TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS codex_threads (
            id TEXT PRIMARY KEY,
            workspace_id TEXT NOT NULL,
            updated_at TEXT NOT NULL
        );
        CREATE INDEX IF NOT EXISTS idx_test_runs_started ON test_runs(started_at DESC);
        CREATE INDEX IF NOT EXISTS idx_test_steps_run ON test_step_results(run_id);
        """;
        await command.ExecuteNonQueryAsync(token);
        // Retention runs once per initialization, not on later saves.
        await ApplyRetentionAsync(token);
    }

    /// <summary>
    /// Appends a version row and upserts the current scenario row inside one transaction, so both
    /// writes land or neither does; each save adds a version, even when the YAML is unchanged.
    /// </summary>
    public async Task SaveScenarioAsync(TestScenario scenario, string yaml, CancellationToken token)
    {
        yaml = ScenarioSecrets.RedactYaml(yaml);
        // The scenario argument is replaced by one parsed from the redacted YAML, so the stored id
        // and name come from the text actually saved, not from the object passed in.
        scenario = ScenarioSerializer.Parse(yaml);
        await _gate.WaitAsync(token);
        try
        {
            using var tx = Connection.BeginTransaction();
            var versionOnly = Connection.CreateCommand();
            versionOnly.Transaction = tx;
            versionOnly.CommandText = "INSERT INTO scenario_versions(id,scenario_id,yaml,created_at) VALUES($id,$scenario,$yaml,$at)";
            versionOnly.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("N"));
            versionOnly.Parameters.AddWithValue("$scenario", scenario.Id);
            versionOnly.Parameters.AddWithValue("$yaml", yaml);
            versionOnly.Parameters.AddWithValue("$at", RuntimeClock.UtcNow.ToString("O"));
            await versionOnly.ExecuteNonQueryAsync(token);

            var upsert = Connection.CreateCommand();
            upsert.Transaction = tx;
            // On an existing id only name, yaml and updated_at are replaced.
            upsert.CommandText = "INSERT INTO scenarios(id,name,yaml,updated_at) VALUES($id,$name,$yaml,$at)\nON CONFLICT(id) DO UPDATE SET name=excluded.name,yaml=excluded.yaml,updated_at=excluded.updated_at";
            upsert.Parameters.AddWithValue("$id", scenario.Id);
            upsert.Parameters.AddWithValue("$name", scenario.Name);
            upsert.Parameters.AddWithValue("$yaml", yaml);
            upsert.Parameters.AddWithValue("$at", RuntimeClock.UtcNow.ToString("O"));
            await upsert.ExecuteNonQueryAsync(token);
            // If anything throws before Commit, disposing the uncommitted transaction rolls it
            // back, and the finally block still releases the gate.
            tx.Commit();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns id, name and last update time for each scenario, newest first; the sort compares the
    /// stored round-trip strings as text, and an empty table gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ScenarioSummary>> ListScenariosAsync(CancellationToken token)
    {
        var result = new List<ScenarioSummary>();
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT id,name,updated_at FROM scenarios ORDER BY updated_at DESC";
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                result.Add(new ScenarioSummary(reader.GetString(0), reader.GetString(1), DateTimeOffset.Parse(reader.GetString(2))));
        }
        finally { _gate.Release(); }
        return result;
    }

    public async Task<string?> GetScenarioYamlAsync(string id, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT yaml FROM scenarios WHERE id=$id";
            command.Parameters.AddWithValue("$id", id);
            // ExecuteScalarAsync yields null when no row matches, which becomes a null result;
            // found YAML is redacted again before it is returned.
            return await command.ExecuteScalarAsync(token) is string yaml ? ScenarioSecrets.RedactYaml(yaml) : null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Inserts a run on first save and updates it on later saves with the same RunId; scenario_id,
    /// scenario_name and started_at keep the values from the first insert.
    /// </summary>
    public async Task SaveRunAsync(TestRunSnapshot run, string scenarioYaml, CancellationToken token)
    {
        // Secrets are collected from the YAML as passed in, before the lines below redact it, and
        // the run is cloned with them; the stored JSON is built from that clone, not the caller's
        // object.
        var secrets = ScenarioSecrets.Collect(ScenarioSerializer.Parse(scenarioYaml));
        run = ScenarioSecrets.Clone(run, secrets);
        scenarioYaml = ScenarioSecrets.RedactYaml(scenarioYaml);
        // Serialization happens before waiting on the gate, so the lock covers only the database
        // write.
        var json = System.Text.Json.JsonSerializer.Serialize(run, DRALALINJson.Options);
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = @"INSERT INTO test_runs(run_id,scenario_id,scenario_name,status,started_at,finished_at,scenario_yaml,run_json)
VALUES($id,$scenario,$name,$status,$started,$finished,$yaml,$json)
ON CONFLICT(run_id) DO UPDATE SET
    status=excluded.status,finished_at=excluded.finished_at,scenario_yaml=excluded.scenario_yaml,run_json=excluded.run_json";
            command.Parameters.AddWithValue("$id", run.RunId);
            command.Parameters.AddWithValue("$scenario", run.ScenarioId);
            command.Parameters.AddWithValue("$name", run.ScenarioName);
            command.Parameters.AddWithValue("$status", run.Status);
            // Times are stored as UTC round-trip strings, e.g. a start of 10:00+02:00 is written
            // as 08:00 with a Z suffix; these strings drive retention and run ordering.
            command.Parameters.AddWithValue("$started", run.StartedAt.UtcDateTime.ToString("O"));
            // A run with no FinishedAt stores SQL NULL; the cast to object lets the null string
            // fall through to DBNull.Value.
            command.Parameters.AddWithValue("$finished", (object?)run.FinishedAt?.UtcDateTime.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$yaml", scenarioYaml);
            command.Parameters.AddWithValue("$json", json);
            await command.ExecuteNonQueryAsync(token);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Upserts one step result keyed by step.Id, the row id, not by StepId; a repeat save with the
    /// same Id replaces status and JSON but keeps the first run_id and step_id.
    /// </summary>
    public async Task SaveStepAsync(string runId, StepResult step, CancellationToken token)
    {
        step = ScenarioSecrets.Clone(step);
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = @"INSERT INTO test_step_results(id,run_id,step_id,status,result_json)
VALUES($id,$run,$step,$status,$json)
ON CONFLICT(id) DO UPDATE SET status=excluded.status,result_json=excluded.result_json";
            command.Parameters.AddWithValue("$id", step.Id);
            command.Parameters.AddWithValue("$run", runId);
            command.Parameters.AddWithValue("$step", step.StepId);
            command.Parameters.AddWithValue("$status", step.Status);
            command.Parameters.AddWithValue("$json", System.Text.Json.JsonSerializer.Serialize(step, DRALALINJson.Options));
            await command.ExecuteNonQueryAsync(token);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null both when no row matches and when the stored JSON deserializes to null;
    /// otherwise the run is cloned with secrets collected from the stored scenario YAML.
    /// </summary>
    public async Task<TestRunSnapshot?> GetRunAsync(string runId, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT run_json,scenario_yaml FROM test_runs WHERE run_id=$id";
            command.Parameters.AddWithValue("$id", runId);
            await using var reader = await command.ExecuteReaderAsync(token);
            if (!await reader.ReadAsync(token)) return null;
            var run = System.Text.Json.JsonSerializer.Deserialize<TestRunSnapshot>(reader.GetString(0), DRALALINJson.Options);
            return run is null ? null : ScenarioSecrets.Clone(run, ScenarioSecrets.Collect(ScenarioSerializer.Parse(reader.GetString(1))));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns up to limit runs, newest start first; limit is clamped to 1..200, so 0 asks for 1
    /// run and 500 for 200. Rows whose JSON deserializes to null are skipped, so the list can be
    /// shorter than the limit.
    /// </summary>
    public async Task<IReadOnlyList<TestRunSnapshot>> ListRunsAsync(int limit, CancellationToken token)
    {
        var result = new List<TestRunSnapshot>();
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT run_json,scenario_yaml FROM test_runs ORDER BY started_at DESC LIMIT $limit";
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 200));
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                var run = System.Text.Json.JsonSerializer.Deserialize<TestRunSnapshot>(reader.GetString(0), DRALALINJson.Options);
                if (run is not null) result.Add(ScenarioSecrets.Clone(run, ScenarioSecrets.Collect(ScenarioSerializer.Parse(reader.GetString(1)))));
            }
        }
        finally { _gate.Release(); }
        return result;
    }

    /// <summary>
    /// Deletes runs that started more than 30 days before the current RuntimeClock time; started_at
    /// and the cutoff are compared as text.
    /// </summary>
    private async Task ApplyRetentionAsync(CancellationToken token)
    {
        var command = Connection.CreateCommand();
        command.CommandText = "DELETE FROM test_runs WHERE started_at < $cutoff";
        command.Parameters.AddWithValue("$cutoff", RuntimeClock.UtcNow.AddDays(-30).ToString("O"));
        await command.ExecuteNonQueryAsync(token);
    }

    private SqliteConnection Connection => _connection ?? throw new InvalidOperationException("自动化存储尚未初始化");
    /// <summary>
    /// Disposes the connection only if InitializeAsync created one, then the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is not null) await _connection.DisposeAsync();
        _gate.Dispose();
    }
}
