/*
 * Provides one shared TimeProvider: on Windows it reads UTC straight from the system file time,
 * and elsewhere it uses TimeProvider.System; LocalNow and UtcNow both read through it.
 */
using System;
using System.Runtime.InteropServices;

namespace DRALALIN.Engine;

internal static class RuntimeClock
{
    internal static TimeProvider System { get; }
        = OperatingSystem.IsWindows() ? new WindowsFileTimeProvider() : TimeProvider.System;

    internal static DateTimeOffset LocalNow => System.GetLocalNow();

    internal static DateTimeOffset UtcNow => System.GetUtcNow();

    private sealed class WindowsFileTimeProvider : TimeProvider
    {
        [DllImport("kernel32.dll", EntryPoint = "GetSystemTimeAsFileTime", ExactSpelling = true)]
        private static extern void GetSystemTimeAsFileTime(out long fileTime);

        public override DateTimeOffset GetUtcNow()
        {
            GetSystemTimeAsFileTime(out long fileTimeUtc);
            // FromFileTimeUtc yields a Utc-kind DateTime, so the offset here is zero; the
            // inherited GetLocalNow converts it to the local zone.
            return new DateTimeOffset(DateTime.FromFileTimeUtc(fileTimeUtc));
        }
    }
}
