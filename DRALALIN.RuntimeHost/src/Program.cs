/*
 * Runs the runtime host in one of two modes. If the arguments parse as exit-verifier arguments, it
 * runs only that verifier. Otherwise it initializes a session engine, starts an RPC server over
 * it, and idles until one shared token is cancelled by a shutdown request, Ctrl+C, or the owner
 * process ending. Teardown awaits the watchdog, then disposes the server and then the engine.
 */
using DRALALIN.Engine;
using DRALALIN.Host;
using System.Diagnostics;

internal class Program
{
    private static async Task Main(string[] args)
    {
        if (RuntimeHostLifecycle.TryParseExitVerifierArguments(args, out var parentProcessId, out var testToken))
        {
            await RuntimeHostLifecycle.RunExitVerifierAsync(parentProcessId, testToken);
            return;
        }

        var engine = new SessionEngine();
        await engine.InitializeAsync();
        var host = new RuntimeRpcServer(engine);
        await host.StartAsync();
        using var cancellation = new CancellationTokenSource();
        var ownerWatchdog = WatchPackagedParent(cancellation);
        host.ShutdownRequested += (_, _) => cancellation.Cancel();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel stops Ctrl+C from ending the process at once, so the disposal steps
            // below still run.
            e.Cancel = true;
            cancellation.Cancel();
        };
        try
        {
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        cancellation.Cancel();
        await ownerWatchdog;
        await host.DisposeAsync();
        await engine.DisposeAsync();
    }

    internal static Task WatchPackagedParent(CancellationTokenSource cancellation)
    {
        var ownerPid = DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_RUNTIME_OWNER_PID");
        // The watchdog runs only when the ephemeral flag is exactly "1" and the owner id parses as
        // a positive integer; otherwise the completed task lets Main's await return immediately.
        if (!string.Equals(Environment.GetEnvironmentVariable("SOLDEBEX_RUNTIME_EPHEMERAL"), "1", StringComparison.Ordinal)
            || !int.TryParse(ownerPid, out var ownerProcessId)
            || ownerProcessId <= 0)
        {
            return Task.CompletedTask;
        }

        return Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    using var owner = Process.GetProcessById(ownerProcessId);
                    if (owner.HasExited)
                    {
                        cancellation.Cancel();
                        break;
                    }
                }
                catch (ArgumentException)
                {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // is treated as the owner having exited.
                    cancellation.Cancel();
                    break;
                }

                try
                {
                    // Polls about every 500 ms, and cancellation from another source ends the wait
                    // and the loop early.
                    await Task.Delay(500, cancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        });
    }
}
