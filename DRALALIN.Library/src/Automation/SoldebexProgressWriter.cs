/*
 * Appends each completed step of an automation run to a JSON progress file, keeping the file only
 * inside an artifact directory whose name starts with "Soldebex_". Both the file and the root come
 * from environment variables, and with either missing nothing is written. Each write reads the
 * whole list, adds one entry and replaces the file through a temporary file and a move, all under
 * one process-wide lock. Any exception, including a rejected path, is caught and dropped, so Write
 * never throws.
 */
using System.Text;
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public static class SoldebexProgressWriter
{
    /// <summary>
    /// Serializes the read-modify-write cycle between threads of this process only; other processes
    /// writing the same file are not coordinated.
    /// </summary>
    private static readonly object WriteGate = new();

    public static void Write(AutomationEvent automationEvent)
    {
        if (automationEvent.Event != "run.step.completed") return;
        var progressFile = Environment.GetEnvironmentVariable("SOLDEBEX_PROGRESS_FILE");
        var artifactRoot = Environment.GetEnvironmentVariable("SOLDEBEX_ARTIFACT_ROOT");
        if (string.IsNullOrWhiteSpace(progressFile) || string.IsNullOrWhiteSpace(artifactRoot)) return;
        try
        {
            // Trailing separators are trimmed so DirectoryInfo.Name returns the last folder, e.g.
            // "/out/Soldebex_7/" gives "Soldebex_7".
            var batchRoot = Path.GetFullPath(artifactRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Writes only when the artifact root folder name starts with "Soldebex_", compared
            // without regard to case.
            if (!new DirectoryInfo(batchRoot).Name.StartsWith("Soldebex_", StringComparison.OrdinalIgnoreCase)) return;
            var target = Path.GetFullPath(progressFile);
            EnsureInsideBatch(batchRoot, target);
            var data = JsonSerializer.SerializeToElement<object>(automationEvent.Data, DRALALINJson.Options);
            // Step fields are read from a nested "result" object when present, otherwise from the
            // event data itself; runId always comes from the top level.
            var step = data.TryGetProperty("result", out var result) ? result : data;
            var runId = data.GetProperty("runId").GetString();
            var stepId = step.GetProperty("stepId").GetString();
            var action = step.GetProperty("action").GetString();
            var status = step.GetProperty("status").GetString();
            // GetProperty throws for missing properties and that is swallowed, but
            // present-yet-blank values are skipped here without writing.
            if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(stepId) || string.IsNullOrWhiteSpace(action) || string.IsNullOrWhiteSpace(status)) return;
            lock (WriteGate)
            {
                // The full history is reloaded and rewritten on every event, so cost grows with
                // the number of recorded steps.
                var events = Read(target);
                events.Add(new SoldebexProgressEvent(runId, stepId, action, status));
                WriteAtomically(target, events);
            }
        }
        catch
        {
        }
    }

    private static List<SoldebexProgressEvent> Read(string path)
    {
        if (!File.Exists(path)) return new List<SoldebexProgressEvent>();
        return JsonSerializer.Deserialize<List<SoldebexProgressEvent>>(File.ReadAllText(path, Encoding.UTF8), DRALALINJson.Options) ?? new List<SoldebexProgressEvent>();
    }

    private static void WriteAtomically(string path, List<SoldebexProgressEvent> events)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new EngineException("PROGRESS_PATH_INVALID", "Progress file requires a directory.", false, null);
        Directory.CreateDirectory(directory);
        // The temporary file sits next to the target, so the move stays on the same volume and
        // readers see either the old list or the new one.
        var temp = path + $".tmp-{Guid.NewGuid():N}";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(events, DRALALINJson.Options), new UTF8Encoding(false));
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp path no longer exists; this deletes it only when
            // writing or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private static void EnsureInsideBatch(string root, string candidate)
    {
        // With root "/a/Soldebex_1", "/a/other/p.json" gives "../other/p.json" and is rejected; on
        // Windows a target on another drive comes back rooted and is rejected by the last test.
        var relative = Path.GetRelativePath(root, candidate);
        if (relative == ".."
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
            throw new EngineException("PROGRESS_PATH_FORBIDDEN", "Progress output must stay inside the current Soldebex batch directory.", false, null);
    }
}

/// <summary>
/// One progress entry; the list of these is the whole JSON content of the progress file.
/// </summary>
public sealed record SoldebexProgressEvent(string RunId, string StepId, string Action, string Status);
