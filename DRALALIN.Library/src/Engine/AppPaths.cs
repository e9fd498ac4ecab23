/*
 * Derives the app's storage locations afresh on every access: a data directory taken from an
 * environment override or from the local application data folder, with fixed subfolders and a
 * database file under it. Nothing is cached, so creating a folder or setting the override changes
 * later results.
 */
namespace DRALALIN.Engine;

public static class AppPaths
{
    public static string DataDirectory => ResolveDataDirectory();

    public static string DiagnosticsDirectory => Path.Combine(DataDirectory, "diagnostics");

    public static string ResourcesDirectory => Path.Combine(DataDirectory, "resources");

    public static string DatabasePath =>
        ResolveCompatibleFile(DataDirectory, "dralalin.db", "linkpilot.db");

    public static string LegacyDirectory => ResolveLegacyDirectory();

    private static string ResolveDataDirectory()
    {
        var overridePath = DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_DATA_DIRECTORY");
        if (string.IsNullOrWhiteSpace(overridePath))
        {
            var localApplicationData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            // With no override, the DRALALIN folder is preferred. The LinkPilot folder is used only
            // when DRALALIN holds no product data and LinkPilot does, so older installs keep their
            // data.
            var branded = Path.Combine(localApplicationData, "DRALALIN");
            var previousName = Path.Combine(localApplicationData, "LinkPilot");
            if (!HasProductData(branded) && HasProductData(previousName)) return previousName;
            return branded;
        }

        // A relative override value is resolved against the current working directory at the time
        // of the call.
        return Path.GetFullPath(overridePath);
    }

    private static string ResolveLegacyDirectory()
    {
        // With an override, legacy data is expected in a subfolder of the data directory instead
        // of the local application data folder.
        if (!string.IsNullOrWhiteSpace(DRALALINEnvironment.Get("SOLDEBEX_DRALALIN_DATA_DIRECTORY")))
            return Path.Combine(DataDirectory, "legacy");
        return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "MqttTcpUdpTool");
    }

    public static string ResolveCompatibleFile(
        string directory,
        string currentName,
        string legacyName)
    {
        var current = Path.Combine(directory, currentName);
        var legacy = Path.Combine(directory, legacyName);
        // The legacy name wins only when its file exists and the current one does not; with
        // neither present the current path comes back, so new files get the current name.
        return File.Exists(current) || !File.Exists(legacy) ? current : legacy;
    }

    private static bool HasProductData(string directory) =>
        File.Exists(Path.Combine(directory, "dralalin.db"))
        || File.Exists(Path.Combine(directory, "linkpilot.db"))
        || File.Exists(Path.Combine(directory, "sessions.json"))
        || Directory.Exists(Path.Combine(directory, "resources"));
}
