/*
 * Persists sessions, session groups, app metadata and traffic logs in one SQLite database file
 * through a single shared connection. InitializeAsync must run first: it opens the connection,
 * creates the schema, seeds default groups, runs the one-time session migration and prunes old
 * logs, in that order. Every other public method goes through the Connection property, which
 * throws until initialization has set the connection and again after disposal. Most operations
 * take the one-slot semaphore, so calls run one at a time on that connection. Session passwords
 * are protected before they are written and unprotected when sessions are loaded, so stored JSON
 * never holds the caller's plain value.
 */
using System.Text.Json;
using DRALALIN.Engine;
using Microsoft.Data.Sqlite;

namespace DRALALIN.Infrastructure;

/// <summary>
/// Owns one SqliteConnection and one semaphore; DisposeAsync releases both, and the store cannot be
/// used again afterwards.
/// </summary>
public sealed class SqliteStore : IAsyncDisposable
{
    /// <summary>
    /// One-slot gate that serializes commands on the shared connection. Each method awaits it
    /// before its try block, so Release in finally runs only after a successful acquire.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until InitializeAsync and again after DisposeAsync; read through Connection, which
    /// turns null into an exception.
    /// </summary>
    private SqliteConnection? _connection;

    /// <summary>
    /// Creates the data directory first, because SQLite creates a missing database file but not a
    /// missing folder.
    /// </summary>
    public async Task InitializeAsync(CancellationToken token = default)
    {
        Directory.CreateDirectory(AppPaths.DataDirectory);
        _connection = new SqliteConnection($"Data Source={AppPaths.DatabasePath};Cache=Shared");
        await _connection.OpenAsync(token);

        var command = _connection.CreateCommand();
        // WAL journaling lets readers proceed while a write is in progress, and synchronous=NORMAL
        // reduces disk syncs in that mode. CREATE ... IF NOT EXISTS makes the script rerunnable on
        // every start. Group names are unique case-insensitively, so two groups whose names differ
        // only in case conflict. Log timestamps are stored as text, and the two indexes serve the
        // newest-first listing with and without a session filter.
        command.CommandText = """
            PRAGMA journal_mode=WAL;
            PRAGMA synchronous=NORMAL;
            CREATE TABLE IF NOT EXISTS sessions (
                id TEXT PRIMARY KEY,
                definition_json TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS app_metadata (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS session_groups (
                id TEXT PRIMARY KEY,
                name TEXT NOT NULL COLLATE NOCASE UNIQUE,
                sort_order INTEGER NOT NULL,
                is_system INTEGER NOT NULL,
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS logs (
                id TEXT PRIMARY KEY,
                timestamp TEXT NOT NULL,
                session_id TEXT NOT NULL,
                session_name TEXT NOT NULL,
                protocol TEXT NOT NULL,
                direction TEXT NOT NULL,
                source TEXT NOT NULL,
                endpoint TEXT NOT NULL,
                payload BLOB NOT NULL,
                payload_text TEXT NOT NULL,
                preview TEXT NOT NULL,
                format TEXT NOT NULL,
                status TEXT NOT NULL,
                error TEXT NULL,
                metadata_json TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_logs_timestamp ON logs(timestamp DESC);
            CREATE INDEX IF NOT EXISTS idx_logs_session_time ON logs(session_id, timestamp DESC);
            """;
        await command.ExecuteNonQueryAsync(token);
        // Seeding needs the session_groups table, so it must follow the schema script; the
        // migration and retention then work on the tables just ensured.
        await EnsureDefaultGroupsAsync(token);
        await MigrateSessionMetadataAsync(token);
        await ApplyRetentionAsync(token);
    }

    /// <summary>
    /// Returns groups ordered by sort_order, with ties broken by name using the column's
    /// case-insensitive collation.
    /// </summary>
    public async Task<IReadOnlyList<SessionGroup>> LoadGroupsAsync(CancellationToken token = default)
    {
        var groups = new List<SessionGroup>();
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT id, name, sort_order, is_system FROM session_groups ORDER BY sort_order, name";
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
                groups.Add(new SessionGroup(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3) != 0));
        }
        finally
        {
            _gate.Release();
        }
        return groups;
    }

    /// <summary>
    /// Returns null when no row matches the key; ExecuteScalar yields null for an empty result.
    /// </summary>
    public async Task<string?> GetMetadataAsync(string key, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT value FROM app_metadata WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);
            var value = await command.ExecuteScalarAsync(token);
            return value is null or DBNull ? null : Convert.ToString(value);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upsert keyed on key: a new key inserts a row, and an existing key has its value and
    /// updated_at overwritten.
    /// </summary>
    public async Task SetMetadataAsync(string key, string value, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = """
                INSERT INTO app_metadata(key, value, updated_at)
                VALUES($key, $value, $updated)
                ON CONFLICT(key) DO UPDATE SET
                    value = excluded.value,
                    updated_at = excluded.updated_at
                """;
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue("$updated", RuntimeClock.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Upsert keyed on id only. created_at is set on first insert and left alone on update. A new
    /// id whose name matches an existing group's name, in any case, violates the UNIQUE constraint
    /// and the command throws.
    /// </summary>
    public async Task SaveGroupAsync(SessionGroup group, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = """
                INSERT INTO session_groups(id, name, sort_order, is_system, created_at, updated_at)
                VALUES($id, $name, $sortOrder, $isSystem, $now, $now)
                ON CONFLICT(id) DO UPDATE SET
                    name = excluded.name,
                    sort_order = excluded.sort_order,
                    is_system = excluded.is_system,
                    updated_at = excluded.updated_at
                """;
            command.Parameters.AddWithValue("$id", group.Id);
            command.Parameters.AddWithValue("$name", group.Name);
            command.Parameters.AddWithValue("$sortOrder", group.SortOrder);
            command.Parameters.AddWithValue("$isSystem", group.IsSystem ? 1 : 0);
            command.Parameters.AddWithValue("$now", RuntimeClock.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Removes only the group row; session definitions keep whatever group id their stored JSON
    /// holds.
    /// </summary>
    public async Task DeleteGroupAsync(string id, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "DELETE FROM session_groups WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync(token);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns sessions ordered by their last save time, oldest first, each with its password
    /// unprotected.
    /// </summary>
    public async Task<IReadOnlyList<SessionDefinition>> LoadSessionsAsync(CancellationToken token = default)
    {
        var result = new List<SessionDefinition>();
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "SELECT definition_json FROM sessions ORDER BY updated_at";
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                var definition = JsonSerializer.Deserialize<SessionDefinition>(reader.GetString(0), DRALALINJson.Options);
                // Rows whose JSON deserializes to null are skipped rather than failing the whole
                // load.
                if (definition is not null)
                {
                    definition.Password = SecretProtector.Unprotect(definition.Password);
                    result.Add(definition);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        return result;
    }

    /// <summary>
    /// Serializes the definition and deserializes it again to get a separate instance. The
    /// protected password is set on that copy, so the caller's object keeps its plain password.
    /// </summary>
    public async Task SaveSessionAsync(SessionDefinition definition, CancellationToken token = default)
    {
        var clone = JsonSerializer.Deserialize<SessionDefinition>(
            JsonSerializer.Serialize(definition, DRALALINJson.Options),
            DRALALINJson.Options) ?? throw new InvalidOperationException("无法复制会话配置");
        clone.Password = SecretProtector.Protect(clone.Password);
        // Serialization happens before the gate is taken, so a serialization failure never holds
        // the gate.
        var json = JsonSerializer.Serialize(clone, DRALALINJson.Options);
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = """
                INSERT INTO sessions(id, definition_json, updated_at)
                VALUES($id, $json, $updated)
                ON CONFLICT(id) DO UPDATE SET
                    definition_json = excluded.definition_json,
                    updated_at = excluded.updated_at
                """;
            // The key comes from the caller's definition, whose Id matches the copy's because the
            // copy is made from the same JSON.
            command.Parameters.AddWithValue("$id", definition.Id);
            command.Parameters.AddWithValue("$json", json);
            command.Parameters.AddWithValue("$updated", RuntimeClock.UtcNow.ToString("O"));
            await command.ExecuteNonQueryAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes all definitions in one transaction, so either every row is upserted or none is.
    /// </summary>
    public async Task SaveSessionsAtomicAsync(
        IReadOnlyList<SessionDefinition> definitions,
        CancellationToken token = default)
    {
        // Copies, protects and serializes every definition up front. If any definition fails here,
        // the exception escapes before the gate or a transaction is taken and nothing is written.
        var serialized = definitions
            .Select(definition =>
            {
                var clone = JsonSerializer.Deserialize<SessionDefinition>(
                    JsonSerializer.Serialize(definition, DRALALINJson.Options),
                    DRALALINJson.Options) ?? throw new InvalidOperationException(
                        "Unable to copy session definition for storage.");
                clone.Password = SecretProtector.Protect(clone.Password);
                // Pairs the key with the finished JSON so the transaction loop only binds strings.
                return new { definition.Id, Json = JsonSerializer.Serialize(clone, DRALALINJson.Options) };
            })
            .ToList();
        await _gate.WaitAsync(token);
        try
        {
            // Each command below must be bound to this transaction explicitly.
            await using var transaction = (SqliteTransaction)await Connection.BeginTransactionAsync(token);
            try
            {
                foreach (var item in serialized)
                {
                    var command = Connection.CreateCommand();
                    command.Transaction = transaction;
                    command.CommandText = """
                        INSERT INTO sessions(id, definition_json, updated_at)
                        VALUES($id, $json, $updated)
                        ON CONFLICT(id) DO UPDATE SET
                            definition_json = excluded.definition_json,
                            updated_at = excluded.updated_at
                        """;
                    command.Parameters.AddWithValue("$id", item.Id);
                    command.Parameters.AddWithValue("$json", item.Json);
                    // Each row gets its own clock reading, so updated_at can differ slightly
                    // between rows in one batch.
                    command.Parameters.AddWithValue("$updated", RuntimeClock.UtcNow.ToString("O"));
                    await command.ExecuteNonQueryAsync(token);
                }
                await transaction.CommitAsync(token);
            }
            catch
            {
                // Rollback uses CancellationToken.None so a cancelled token cannot stop the
                // rollback; the original exception is then rethrown unchanged.
                await transaction.RollbackAsync(CancellationToken.None);
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the session and also every log row recorded under its id. Both statements run in one
    /// command that binds the same $id parameter.
    /// </summary>
    public async Task DeleteSessionAsync(string id, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = """
                DELETE FROM sessions WHERE id = $id;
                DELETE FROM logs WHERE session_id = $id;
                """;
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes only the session row and keeps its logs; DeleteSessionAsync also removes the logs.
    /// </summary>
    public async Task DeleteSessionDefinitionAsync(string id, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = "DELETE FROM sessions WHERE id = $id";
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Inserts one log row; a duplicate record id violates the primary key and the command throws.
    /// </summary>
    public async Task AppendLogAsync(LogRecord record, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            command.CommandText = """
                INSERT INTO logs(
                    id, timestamp, session_id, session_name, protocol, direction, source,
                    endpoint, payload, payload_text, preview, format, status, error, metadata_json)
                VALUES(
                    $id, $timestamp, $sessionId, $sessionName, $protocol, $direction, $source,
                    $endpoint, $payload, $payloadText, $preview, $format, $status, $error, $metadata)
                """;
            command.Parameters.AddWithValue("$id", record.Id);
            // Stores the timestamp as UTC in round-trip format, so string comparison in queries
            // and retention matches chronological order.
            command.Parameters.AddWithValue("$timestamp", record.Timestamp.UtcDateTime.ToString("O"));
            command.Parameters.AddWithValue("$sessionId", record.SessionId);
            command.Parameters.AddWithValue("$sessionName", record.SessionName);
            command.Parameters.AddWithValue("$protocol", record.Protocol);
            command.Parameters.AddWithValue("$direction", record.Direction);
            command.Parameters.AddWithValue("$source", record.Source);
            command.Parameters.AddWithValue("$endpoint", record.Endpoint);
            // The raw bytes go into the BLOB column and the text form into payload_text.
            command.Parameters.AddWithValue("$payload", record.PayloadBytes);
            command.Parameters.AddWithValue("$payloadText", record.Payload);
            command.Parameters.AddWithValue("$preview", record.Preview);
            command.Parameters.AddWithValue("$format", record.Format);
            command.Parameters.AddWithValue("$status", record.Status);
            // A null error is sent as DBNull so the nullable column gets SQL NULL.
            command.Parameters.AddWithValue("$error", (object?)record.Error ?? DBNull.Value);
            // Metadata is stored as one JSON text; QueryLogsAsync turns it back into a dictionary.
            command.Parameters.AddWithValue("$metadata", JsonSerializer.Serialize(record.Metadata, DRALALINJson.Options));
            await command.ExecuteNonQueryAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns logs newest first, optionally filtered by session and by a timestamp upper bound.
    /// Passing the timestamp of the last row received as before returns the next older page.
    /// </summary>
    public async Task<IReadOnlyList<LogRecord>> QueryLogsAsync(
        int limit = 500,
        string? sessionId = null,
        DateTimeOffset? before = null,
        CancellationToken token = default)
    {
        var result = new List<LogRecord>();
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            // The WHERE clause is built only from fixed fragments; the caller's values are always
            // bound as parameters.
            var where = new List<string>();
            // A null, empty or whitespace session id means no session filter.
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                where.Add("session_id = $sessionId");
                command.Parameters.AddWithValue("$sessionId", sessionId);
            }
            if (before.HasValue)
            {
                where.Add("timestamp < $before");
                // Converted the same way AppendLogAsync stores timestamps, so the text comparison
                // in SQL lines up with time order.
                command.Parameters.AddWithValue("$before", before.Value.UtcDateTime.ToString("O"));
            }
            // With both filters set, the clause reads "WHERE session_id = $sessionId AND timestamp
            // < $before"; with neither, the clause is omitted.
            command.CommandText = $"""
                SELECT id, timestamp, session_id, session_name, protocol, direction, source,
                       endpoint, payload, payload_text, preview, format, status, error, metadata_json
                FROM logs
                {(where.Count == 0 ? string.Empty : "WHERE " + string.Join(" AND ", where))}
                ORDER BY timestamp DESC
                LIMIT $limit
                """;
            // The row count is clamped to the range 1 to 5000: a limit of 0 becomes 1, 500 stays
            // 500, and 20000 becomes 5000.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
            await using var reader = await command.ExecuteReaderAsync(token);
            while (await reader.ReadAsync(token))
            {
                // Columns are read by position, so this order must match the SELECT list above.
                result.Add(new LogRecord
                {
                    Id = reader.GetString(0),
                    Timestamp = DateTimeOffset.Parse(reader.GetString(1)),
                    SessionId = reader.GetString(2),
                    SessionName = reader.GetString(3),
                    Protocol = reader.GetString(4),
                    Direction = reader.GetString(5),
                    Source = reader.GetString(6),
                    Endpoint = reader.GetString(7),
                    PayloadBytes = (byte[])reader[8],
                    Payload = reader.GetString(9),
                    Preview = reader.GetString(10),
                    Format = reader.GetString(11),
                    Status = reader.GetString(12),
                    Error = reader.IsDBNull(13) ? null : reader.GetString(13),
                    Metadata = JsonSerializer.Deserialize<Dictionary<string, object?>>(
                        reader.GetString(14), DRALALINJson.Options) ?? new()
                });
            }
        }
        finally
        {
            _gate.Release();
        }
        return result;
    }

    /// <summary>
    /// A null, empty or whitespace session id deletes every log; otherwise only that session's logs
    /// are deleted.
    /// </summary>
    public async Task ClearLogsAsync(string? sessionId = null, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            var command = Connection.CreateCommand();
            if (string.IsNullOrWhiteSpace(sessionId))
                command.CommandText = "DELETE FROM logs";
            else
            {
                command.CommandText = "DELETE FROM logs WHERE session_id = $sessionId";
                command.Parameters.AddWithValue("$sessionId", sessionId);
            }
            await command.ExecuteNonQueryAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Deletes logs more than seven days older than the current clock reading. Does nothing when
    /// the store has no connection, either before initialization or after disposal.
    /// </summary>
    public async Task ApplyRetentionAsync(CancellationToken token = default)
    {
        if (_connection is null) return;
        var command = Connection.CreateCommand();
        command.CommandText = "DELETE FROM logs WHERE timestamp < $cutoff";
        // The cutoff uses the same UTC round-trip format as stored log timestamps, so the text
        // comparison cuts at the right point.
        command.Parameters.AddWithValue("$cutoff", RuntimeClock.UtcNow.AddDays(-7).UtcDateTime.ToString("O"));
        await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>
    /// Inserts the built-in groups within one transaction. ON CONFLICT(id) DO NOTHING leaves any
    /// existing group with the same id untouched, including a changed name or order.
    /// </summary>
    private async Task EnsureDefaultGroupsAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            await using var transaction = (SqliteTransaction)await Connection.BeginTransactionAsync(token);
            foreach (var group in SessionGroups.Defaults)
            {
                var command = Connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
                    INSERT INTO session_groups(id, name, sort_order, is_system, created_at, updated_at)
                    VALUES($id, $name, $sortOrder, $isSystem, $now, $now)
                    ON CONFLICT(id) DO NOTHING
                    """;
                command.Parameters.AddWithValue("$id", group.Id);
                command.Parameters.AddWithValue("$name", group.Name);
                command.Parameters.AddWithValue("$sortOrder", group.SortOrder);
                command.Parameters.AddWithValue("$isSystem", group.IsSystem ? 1 : 0);
                command.Parameters.AddWithValue("$now", RuntimeClock.UtcNow.ToString("O"));
                await command.ExecuteNonQueryAsync(token);
            }
            await transaction.CommitAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// One-time upgrade controlled by the database's user_version. At 0 it rewrites every stored
    /// session and then sets the version to 1; at 1 or above it returns at once.
    /// </summary>
    private async Task MigrateSessionMetadataAsync(CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            var versionCommand = Connection.CreateCommand();
            versionCommand.CommandText = "PRAGMA user_version";
            // The early return still passes through finally, so the gate is released.
            if (Convert.ToInt32(await versionCommand.ExecuteScalarAsync(token)) >= 1) return;

            var sessions = new List<(string Id, string Json)>();
            var read = Connection.CreateCommand();
            read.CommandText = "SELECT id, definition_json FROM sessions";
            // Reads all rows into memory and disposes the reader before the transaction starts and
            // updates begin.
            await using (var reader = await read.ExecuteReaderAsync(token))
            {
                while (await reader.ReadAsync(token))
                    sessions.Add((reader.GetString(0), reader.GetString(1)));
            }

            await using var transaction = (SqliteTransaction)await Connection.BeginTransactionAsync(token);
            foreach (var (id, json) in sessions)
            {
                var definition = JsonSerializer.Deserialize<SessionDefinition>(json, DRALALINJson.Options);
                // Rows that deserialize to null are left as they are.
                if (definition is null) continue;
                // A blank group id becomes "system-ungrouped" and a blank name becomes a fixed
                // default; non-blank values are trimmed.
                definition.GroupId = string.IsNullOrWhiteSpace(definition.GroupId) ? "system-ungrouped" : definition.GroupId.Trim();
                definition.Name = string.IsNullOrWhiteSpace(definition.Name) ? "未命名连接" : definition.Name.Trim();
                // Unprotects and then protects the password again, so the value is stored in the
                // current protected form.
                definition.Password = SecretProtector.Protect(SecretProtector.Unprotect(definition.Password));
                var update = Connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = "UPDATE sessions SET definition_json = $json, updated_at = $updated WHERE id = $id";
                update.Parameters.AddWithValue("$json", JsonSerializer.Serialize(definition, DRALALINJson.Options));
                update.Parameters.AddWithValue("$updated", RuntimeClock.UtcNow.ToString("O"));
                update.Parameters.AddWithValue("$id", id);
                await update.ExecuteNonQueryAsync(token);
            }
            // The version bump runs in the same transaction as the rewrites. The version reaches 1
            // only when every update commits, so an interrupted run repeats on the next start.
            var set = Connection.CreateCommand();
            set.Transaction = transaction;
            set.CommandText = "PRAGMA user_version = 1";
            await set.ExecuteNonQueryAsync(token);
            await transaction.CommitAsync(token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Single access point to the connection; throws when InitializeAsync has not run or the store
    /// has been disposed.
    /// </summary>
    private SqliteConnection Connection => _connection
        ?? throw new InvalidOperationException("SQLite store is not initialized");

    /// <summary>
    /// Disposes the connection, nulls it so later calls fail through Connection, and clears
    /// SQLite's connection pools so pooled handles to the database file close. The gate is disposed
    /// in every case.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
            _connection = null;
            SqliteConnection.ClearAllPools();
        }
        _gate.Dispose();
    }
}
