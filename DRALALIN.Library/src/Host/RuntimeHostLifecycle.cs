/*
 * Shuts a runtime host down and proves it has exited. ShutdownOwnedAsync asks the host over RPC to
 * shut down and waits up to 10 seconds for the PID it reports. StartExitVerifier launches
 * DRALALIN.RuntimeHost.exe with a marker, a runtime PID and an evidence directory;
 * TryParseExitVerifierArguments reads that command line back, and RunExitVerifierAsync waits for
 * the PID to exit, then has DeviceEvidencePackWriter write a verification file.
 * WaitForShutdownVerificationAsync polls for that file until it names the expected PID.
 */
using System.Diagnostics;
using DRALALIN.Engine;

namespace DRALALIN.Host;

public static class RuntimeHostLifecycle
{
    private const string ExitVerifierArgument = "--verify-runtime-exit";
    // The file DeviceEvidencePackWriter.WriteRuntimeShutdownVerificationAsync writes.
    private const string RuntimeShutdownVerificationFileName = "runtime-shutdown-verification.json";

    public static void StartExitVerifier(string evidenceDirectory, int runtimeProcessId)
    {
        var verifierPath = Path.Combine(AppContext.BaseDirectory, "DRALALIN.RuntimeHost.exe");
        if (!File.Exists(verifierPath))
            throw new EngineException("RUNTIME_EXIT_VERIFIER_NOT_FOUND", $"Runtime exit verifier was not found: {verifierPath}");
        var start = new ProcessStartInfo(verifierPath)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        start.ArgumentList.Add(ExitVerifierArgument);
        start.ArgumentList.Add(runtimeProcessId.ToString());
        // The directory is made absolute here because the child runs with the base directory as
        // its working directory, where a relative path would point elsewhere.
        start.ArgumentList.Add(Path.GetFullPath(evidenceDirectory));
        // Only the handle is disposed; the verifier keeps running on its own, and no wait or
        // exit-code check follows.
        using var process = Process.Start(start)
            ?? throw new EngineException("RUNTIME_EXIT_VERIFIER_START_FAILED", "Runtime exit verifier could not be started.");
    }

    public static bool TryParseExitVerifierArguments(
        IReadOnlyList<string> arguments,
        out int runtimeProcessId,
        out string evidenceDirectory)
    {
        runtimeProcessId = 0;
        evidenceDirectory = string.Empty;
        // Example: [--verify-runtime-exit, 4242, out] gives PID 4242 and the full path of out; a
        // count other than three, a PID of 0 or below, or a blank directory returns false.
        if (arguments.Count != 3
            || !string.Equals(arguments[0], ExitVerifierArgument, StringComparison.Ordinal)
            || !int.TryParse(arguments[1], out runtimeProcessId)
            || runtimeProcessId <= 0
            || string.IsNullOrWhiteSpace(arguments[2]))
        {
            return false;
        }
        evidenceDirectory = Path.GetFullPath(arguments[2]);
        return true;
    }

    public static async Task RunExitVerifierAsync(
        int runtimeProcessId,
        string evidenceDirectory,
        CancellationToken token = default)
    {
        // Waiting on its own PID could only end in the 10-second timeout, so it is refused up
        // front.
        if (runtimeProcessId == Environment.ProcessId)
            throw new EngineException("RUNTIME_EXIT_VERIFIER_INVALID", "Runtime exit verifier cannot wait on itself.");
        // The file is written only after the PID is gone; a timeout throws first and nothing is
        // written.
        await WaitForExitAsync(runtimeProcessId, token);
        await DRALALIN.Automation.DeviceEvidencePackWriter.WriteRuntimeShutdownVerificationAsync(
            evidenceDirectory,
            runtimeProcessId,
            token);
    }

    public static async Task<int> WaitForExitAsync(int processId, CancellationToken token = default)
    {
        Process process;
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return processId; }
        using (process)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // The filter separates the two cancellations: the caller's token propagates as
            // cancellation, while only the internal 10-second limit becomes
            // RUNTIME_SHUTDOWN_TIMEOUT.
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { throw new EngineException("RUNTIME_SHUTDOWN_TIMEOUT", $"Runtime Host PID {processId} did not exit within 10 seconds."); }
        }
        return processId;
    }

    public static async Task<int> ShutdownOwnedAsync(RuntimeRpcClient client, CancellationToken token = default)
    {
        var result = await client.RequestAsync("runtime.shutdown", null, token);
        // The reply must carry an integer processId, otherwise this throws; the wait targets the
        // PID the host reports.
        return await WaitForExitAsync(result.GetProperty("processId").GetInt32(), token);
    }

    /// <summary>
    /// Waits, up to 10 seconds like the exit wait, for the verification that the exit verifier
    /// writes into the evidence directory once the runtime PID has exited.
    /// </summary>
    public static async Task WaitForShutdownVerificationAsync(string evidenceDirectory, int runtimeProcessId, CancellationToken token = default)
    {
        var path = Path.Combine(Path.GetFullPath(evidenceDirectory), RuntimeShutdownVerificationFileName);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            while (true)
            {
                if (File.Exists(path) && VerificationNames(path, runtimeProcessId)) return;
                // Polls every 100 ms; when the delay is cancelled, the catch below decides between
                // a timeout error and the caller's cancellation.
                await Task.Delay(100, timeout.Token);
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new EngineException("RUNTIME_SHUTDOWN_VERIFICATION_TIMEOUT", $"Runtime Host PID {runtimeProcessId} shutdown was not verified within 10 seconds: {path}");
        }
    }

    private static bool VerificationNames(string path, int runtimeProcessId)
    {
        // A file still being written, or one left by another runtime, is read again on the next turn.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("runtimePid", out var pid)
                   && pid.TryGetInt32(out var value) && value == runtimeProcessId;
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException or InvalidOperationException)
        {
            return false;
        }
    }
}
