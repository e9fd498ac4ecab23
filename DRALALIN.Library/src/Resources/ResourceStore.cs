/*
 * Keeps a catalog of device resources, point maps and polling tasks in memory and mirrors it to a
 * JSON file. A single SemaphoreSlim serializes every read and write of the catalog. Each mutating
 * path changes the in-memory catalog under that gate and then calls SaveUnsafeAsync, which writes
 * a temp file and moves it over the real one. InitializeAsync loads the file, and
 * SyncSessionsAsync reconciles devices against the current session definitions. SaveAsync and
 * DeleteAsync keep the device-to-point-map binding one-to-one and list each polling task id only
 * on its owning device. Readers get JSON-round-tripped copies, never the live objects.
 */
using System.Linq;
using System.Text.Json;
using DRALALIN.Engine;
using DRALALIN.Protocols.Dlt645;

namespace DRALALIN.Resources;

public sealed class ResourceStore
{
    /// <summary>
    /// The gate is not reentrant, so code that holds it must not call another public method that
    /// waits on it; this is why GetAsync hands off to ListAsync before acquiring it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path = AppPaths.ResolveCompatibleFile(AppPaths.ResourcesDirectory, "dralalin-resources.json", "linkpilot-resources.json");
    /// <summary>
    /// InitializeAsync and ImportAsync replace this catalog wholesale, so list references taken
    /// from it go stale; all access goes through the gate.
    /// </summary>
    private ResourceCatalog _catalog = new();

    public async Task InitializeAsync(CancellationToken token = default)
    {
        Directory.CreateDirectory(AppPaths.ResourcesDirectory);
        // A missing file is not an error: the catalog stays empty until a later write creates the
        // file.
        if (!File.Exists(_path)) return;
        await _gate.WaitAsync(token);
        try
        {
            var text = await File.ReadAllTextAsync(_path, token);
            // A JSON document that is just null deserializes to null and falls back to an empty
            // catalog. Normalize then fills any null lists so later code can enumerate them
            // without checks.
            _catalog = JsonSerializer.Deserialize<ResourceCatalog>(text, DRALALINJson.Options) ?? new ResourceCatalog();
            Normalize(_catalog);
        }
        catch (JsonException exception)
        {
            // Only malformed JSON is swallowed and reset to an empty catalog; I/O errors propagate
            // to the caller.
            AppDiagnostics.Write("Resources", exception);
            _catalog = new ResourceCatalog();
        }
        finally { _gate.Release(); }
    }

    public async Task SyncSessionsAsync(IEnumerable<SessionDefinition> definitions, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            foreach (var definition in definitions)
            {
                // Devices are matched by Id, not SessionId, so a device saved through SaveAsync
                // with the same Id as a session is updated here too.
                var device = _catalog.Devices.FirstOrDefault(item => item.Id == definition.Id);
                if (device is null)
                {
                    device = new DeviceResource { Id = definition.Id, SessionId = definition.Id, Role = "MasterClient" };
                    _catalog.Devices.Add(device);
                }
                device.Name = definition.Name; device.Protocol = definition.Protocol; device.Transport = definition.Transport;
                // Role changes only at creation or for JT808, DLT645_ and Modbus protocols; with
                // any other protocol an existing device keeps its stored role.
                if (definition.Protocol == "JT808") device.Role = "Terminal";
                else if (definition.Protocol.StartsWith("DLT645_", StringComparison.OrdinalIgnoreCase) ||
                         definition.Protocol.StartsWith("Modbus", StringComparison.OrdinalIgnoreCase))
                {
                    device.Role = "SlaveSimulator";
                }
                // The connection map is rebuilt on every sync, so any Connection saved through
                // SaveAsync for a matching device is overwritten; a null ClientId is stored as an
                // empty string.
                var connection = new Dictionary<string, JsonElement>
                {
                    ["host"] = JsonSerializer.SerializeToElement(definition.Host),
                    ["port"] = JsonSerializer.SerializeToElement(definition.Port),
                    ["unitId"] = JsonSerializer.SerializeToElement(definition.UnitId),
                    ["requestTopic"] = JsonSerializer.SerializeToElement(definition.RequestTopic),
                    ["responseTopic"] = JsonSerializer.SerializeToElement(definition.ResponseTopic),
                    ["clientId"] = JsonSerializer.SerializeToElement(definition.ClientId ?? string.Empty)
                };
                if (definition.Protocol.StartsWith("DLT645_", StringComparison.OrdinalIgnoreCase))
                {
                    connection["meterAddress"] = JsonSerializer.SerializeToElement(definition.Dlt645MeterAddress);
                    connection["dlt645Points"] = JsonSerializer.SerializeToElement(definition.Dlt645Points);
                }
                device.Connection = connection;
                device.UpdatedAt = RuntimeClock.UtcNow.ToString("O");
                if (definition.Protocol.StartsWith("Modbus", StringComparison.OrdinalIgnoreCase))
                {
                    // A point map id is assigned only if none is set, e.g. session m1 gets
                    // pointmap-m1. A default map is added only when no map with that id exists, so
                    // an edited map survives later syncs.
                    device.PointMapId ??= "pointmap-" + definition.Id;
                    if (_catalog.PointMaps.All(item => item.Id != device.PointMapId))
                        _catalog.PointMaps.Add(CreateDefaultPointMap(device));
                }
            }
            // Pruning runs after the upsert loop. Devices whose non-blank SessionId is no longer
            // among the definitions are dropped; devices with a blank SessionId are never pruned
            // here.
            var sessionIds = definitions.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            _catalog.Devices.RemoveAll(device => !string.IsNullOrWhiteSpace(device.SessionId) && !sessionIds.Contains(device.SessionId));
            var deviceIds = _catalog.Devices.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
            // Point maps bound to a removed device are dropped; maps with a blank DeviceResourceId
            // are kept.
            _catalog.PointMaps.RemoveAll(pointMap => !string.IsNullOrWhiteSpace(pointMap.DeviceResourceId) && !deviceIds.Contains(pointMap.DeviceResourceId));
            // Each remaining device's PollingTaskIds is trimmed to ids of tasks that still exist,
            // then de-duplicated; this runs against the task list as it was before the removal
            // below.
            foreach (var device in _catalog.Devices)
                device.PollingTaskIds = device.PollingTaskIds
                    .Where(id => _catalog.PollingTasks.Any(task => task.Id == id))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
            // A task is removed when its DeviceResourceId matches no remaining device; unlike
            // point maps, a blank reference gets no exemption.
            _catalog.PollingTasks.RemoveAll(task => !deviceIds.Contains(task.DeviceResourceId));
            await SaveUnsafeAsync(token);
        }
        finally { _gate.Release(); }
    }

    public async Task<object> SnapshotAsync(CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        // Round-trips through JSON into object, which System.Text.Json materializes as a detached
        // JsonElement tree, so callers cannot change the catalog through the result.
        try { return JsonSerializer.Deserialize<object>(JsonSerializer.Serialize(_catalog, DRALALINJson.Options), DRALALINJson.Options)!; }
        finally { _gate.Release(); }
    }

    public async Task<object> ListAsync(string kind, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            // Returns detached copies, not the live lists. Only plural names are matched; any other
            // kind, including "device", returns the whole catalog.
            return kind.ToLowerInvariant() switch
            {
                "devices" => Clone(_catalog.Devices),
                "pointmaps" => Clone(_catalog.PointMaps),
                "polling" or "pollingtasks" => Clone(_catalog.PollingTasks),
                _ => Clone(_catalog)
            };
        }
        finally { _gate.Release(); }
    }

    public async Task<object?> GetAsync(string kind, string id, CancellationToken token = default)
    {
        // This check runs before taking the gate because ListAsync acquires it too. A blank id
        // returns the whole listing instead of one item.
        if (string.IsNullOrWhiteSpace(id)) return await ListAsync(kind, token);
        await _gate.WaitAsync(token);
        try
        {
            // Both singular and plural kinds are accepted. An unknown kind returns null, and so
            // does an id with no match, because Clone of null comes back null.
            return kind.ToLowerInvariant() switch
            {
                "device" or "devices" => Clone(_catalog.Devices.FirstOrDefault(item => item.Id == id)),
                "pointmap" or "pointmaps" => Clone(_catalog.PointMaps.FirstOrDefault(item => item.Id == id)),
                "polling" or "pollingtasks" => Clone(_catalog.PollingTasks.FirstOrDefault(item => item.Id == id)),
                _ => null
            };
        }
        finally { _gate.Release(); }
    }

    public async Task<object> SaveAsync(string kind, JsonElement value, CancellationToken token = default)
    {
        await _gate.WaitAsync(token);
        try
        {
            switch (kind.ToLowerInvariant())
            {
                case "device" or "devices":
                {
                    var device = JsonSerializer.Deserialize<DeviceResource>(value, DRALALINJson.StrictOptions) ??
                        throw new EngineException("RESOURCE_INVALID", "device resource is invalid");
                    // All reference checks run before Upsert, so a rejected payload leaves the
                    // catalog untouched.
                    if (!string.IsNullOrWhiteSpace(device.PointMapId) && _catalog.PointMaps.All(item => item.Id != device.PointMapId))
                        throw new EngineException("RESOURCE_REFERENCE_INVALID", "Device resource references an unknown point map");
                    // Upsert replaces the whole stored object, so fields such as PollingTaskIds or
                    // Connection take the payload's values and are not merged from the existing
                    // entry.
                    Upsert(_catalog.Devices, device);
                    // Keeps the binding one-to-one. Maps that pointed at this device but are not
                    // its selection are unbound, any other device holding the selected map loses
                    // it, and the selected map is pointed back at this device.
                    foreach (var pointMap in _catalog.PointMaps.Where(item => item.Id != device.PointMapId && item.DeviceResourceId == device.Id))
                        pointMap.DeviceResourceId = null;
                    if (!string.IsNullOrWhiteSpace(device.PointMapId))
                    {
                        foreach (var other in _catalog.Devices.Where(item => item.Id != device.Id && item.PointMapId == device.PointMapId))
                            other.PointMapId = null;
                        // First cannot throw here: this map's existence was checked before the
                        // upsert.
                        var selectedPointMap = _catalog.PointMaps.First(item => item.Id == device.PointMapId);
                        selectedPointMap.DeviceResourceId = device.Id;
                    }
                    break;
                }
                case "pointmap" or "pointmaps":
                {
                    var pointMap = JsonSerializer.Deserialize<PointMapResource>(value, DRALALINJson.StrictOptions) ??
                        throw new EngineException("RESOURCE_INVALID", "point map resource is invalid");
                    if (!string.IsNullOrWhiteSpace(pointMap.DeviceResourceId) && _catalog.Devices.All(item => item.Id != pointMap.DeviceResourceId))
                        throw new EngineException("RESOURCE_REFERENCE_INVALID", "Point map references an unknown device resource");
                    // Every point must carry this map's Id; an empty Points list passes.
                    if (pointMap.Points.Any(point => point.PointMapId != pointMap.Id))
                        throw new EngineException("RESOURCE_REFERENCE_INVALID", "Point definition references a different point map");
                    Upsert(_catalog.PointMaps, pointMap);
                    // Mirrors the device case. Devices holding this map but not named by it are
                    // cleared; then the named device's other maps are unbound and its PointMapId
                    // is set to this map.
                    foreach (var device in _catalog.Devices.Where(item => item.Id != pointMap.DeviceResourceId && item.PointMapId == pointMap.Id))
                        device.PointMapId = null;
                    if (!string.IsNullOrWhiteSpace(pointMap.DeviceResourceId))
                    {
                        var device = _catalog.Devices.First(item => item.Id == pointMap.DeviceResourceId);
                        foreach (var other in _catalog.PointMaps.Where(item => item.DeviceResourceId == device.Id && item.Id != pointMap.Id))
                            other.DeviceResourceId = null;
                        device.PointMapId = pointMap.Id;
                    }
                    break;
                }
                case "polling" or "pollingtasks":
                {
                    var polling = JsonSerializer.Deserialize<PollingTaskResource>(value, DRALALINJson.StrictOptions) ??
                        throw new EngineException("RESOURCE_INVALID", "polling resource is invalid");
                    // Only disabled tasks can be stored.
                    if (polling.Enabled)
                        throw new EngineException("CAPABILITY_NOT_SUPPORTED", "Dedicated point-map polling is not provided by this runtime; save the task disabled.");
                    if (_catalog.Devices.All(item => item.Id != polling.DeviceResourceId))
                        throw new EngineException("RESOURCE_REFERENCE_INVALID", "Polling task references an unknown device resource");
                    var pollingDevice = _catalog.Devices.First(item => item.Id == polling.DeviceResourceId);
                    // The device's map is found either by its PointMapId or by a map bound back to
                    // it; whichever comes first in the list wins.
                    var pointMap = _catalog.PointMaps.FirstOrDefault(item => item.Id == pollingDevice.PointMapId || item.DeviceResourceId == pollingDevice.Id);
                    // An empty PointIds list skips the point check, even when the device has no
                    // map. With a map holding p1 and p2, PointIds [p1] passes and [p3] is
                    // rejected.
                    if (polling.PointIds.Count > 0 && (pointMap is null || polling.PointIds.Any(id => pointMap.Points.All(point => point.Id != id))))
                        throw new EngineException("RESOURCE_REFERENCE_INVALID", "Polling task references points outside of its device point map");
                    Upsert(_catalog.PollingTasks, polling);
                    // The id is removed from every device before being added to the owner.
                    // Re-saving a task with a different DeviceResourceId therefore moves it
                    // between devices instead of listing it twice.
                    foreach (var device in _catalog.Devices) device.PollingTaskIds.Remove(polling.Id);
                    if (!pollingDevice.PollingTaskIds.Contains(polling.Id)) pollingDevice.PollingTaskIds.Add(polling.Id);
                    break;
                }
                default: throw new EngineException("RESOURCE_KIND_INVALID", "Unknown resource kind: " + kind);
            }
            await SaveUnsafeAsync(token);
            // Returns the caller's JSON unchanged, not the stored object.
            return value;
        }
        finally { _gate.Release(); }
    }

    public async Task<bool> DeleteAsync(string kind, string id, CancellationToken token = default)
    {
        // A blank id throws here, whereas GetAsync treats it as a list request.
        if (string.IsNullOrWhiteSpace(id)) throw new EngineException("RESOURCE_ID_REQUIRED", "Resource id is required");
        await _gate.WaitAsync(token);
        try
        {
            bool removed;
            switch (kind.ToLowerInvariant())
            {
                case "device" or "devices":
                    // A device cannot be deleted while a point map is bound to it or a polling
                    // task refers to it.
                    if (_catalog.PointMaps.Any(item => item.DeviceResourceId == id) || _catalog.PollingTasks.Any(item => item.DeviceResourceId == id))
                        throw new EngineException("RESOURCE_IN_USE", "Device resource is referenced by another resource");
                    // Returns false without writing when no device has the id.
                    removed = _catalog.Devices.RemoveAll(item => item.Id == id) > 0;
                    if (removed) await SaveUnsafeAsync(token);
                    return removed;
                case "pointmap" or "pointmaps":
                    // Only a device's PointMapId blocks deletion; the map's own DeviceResourceId
                    // does not.
                    if (_catalog.Devices.Any(item => item.PointMapId == id)) throw new EngineException("RESOURCE_IN_USE", "Point map is still referenced by a device");
                    removed = _catalog.PointMaps.RemoveAll(item => item.Id == id) > 0;
                    if (removed) await SaveUnsafeAsync(token);
                    return removed;
                case "polling" or "pollingtasks":
                    removed = _catalog.PollingTasks.RemoveAll(item => item.Id == id) > 0;
                    // Device lists are stripped even when no task matched, but the file is
                    // rewritten only when a task was removed.
                    foreach (var device in _catalog.Devices) device.PollingTaskIds.Remove(id);
                    if (removed) await SaveUnsafeAsync(token);
                    return removed;
                default: throw new EngineException("RESOURCE_KIND_INVALID", "Unknown resource kind: " + kind);
            }
        }
        finally { _gate.Release(); }
    }

    public async Task<string> ExportAsync(string path, CancellationToken token = default)
    {
        var full = Path.GetFullPath(path);
        // The directory is created before waiting on the gate; only serialization and the write
        // run under it.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await _gate.WaitAsync(token);
        try
        {
            // Writes the live catalog, indented, straight to the target without the temp-file step
            // used by SaveUnsafeAsync.
            await File.WriteAllTextAsync(full, JsonSerializer.Serialize(_catalog, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true }), token);
            return full;
        }
        finally { _gate.Release(); }
    }

    public async Task ImportAsync(string path, CancellationToken token = default)
    {
        // Reading, strict parsing and Normalize all happen outside the gate, so a failed import
        // leaves the current catalog and file untouched. References between resources are not
        // checked.
        var imported = JsonSerializer.Deserialize<ResourceCatalog>(await File.ReadAllTextAsync(Path.GetFullPath(path), token), DRALALINJson.StrictOptions) ??
            throw new EngineException("RESOURCE_INVALID", "Resource file is invalid");
        Normalize(imported);
        await _gate.WaitAsync(token);
        // The imported catalog replaces the old one entirely and is persisted at once.
        try { _catalog = imported; await SaveUnsafeAsync(token); }
        finally { _gate.Release(); }
    }

    private async Task SaveUnsafeAsync(CancellationToken token)
    {
        // Callers must hold _gate. The catalog is written to a .tmp file and then moved over the
        // real one, so a failed serialization or write leaves the real file as it was.
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(_catalog, new JsonSerializerOptions(DRALALINJson.Options) { WriteIndented = true }), token);
        File.Move(temp, _path, true);
    }

    private static T Clone<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, DRALALINJson.Options), DRALALINJson.Options)!;

    private static void Upsert<T>(List<T> list, T item) where T : class
    {
        // Identity is read by reflection from a public Id property and compared as strings; a type
        // without Id, or with a blank Id, is rejected.
        var id = item.GetType().GetProperty("Id")?.GetValue(item)?.ToString();
        if (string.IsNullOrWhiteSpace(id)) throw new EngineException("RESOURCE_INVALID", "Resource id is required");
        var index = list.FindIndex(existing => existing.GetType().GetProperty("Id")?.GetValue(existing)?.ToString() == id);
        // An existing entry is replaced in place, keeping list order; a new one is appended.
        if (index >= 0) list[index] = item; else list.Add(item);
    }

    private static void Normalize(ResourceCatalog catalog)
    {
        // Lists may be null after deserializing a file that omits them or sets them to null.
        catalog.Devices ??= [];
        catalog.PointMaps ??= [];
        catalog.PollingTasks ??= [];
        foreach (var pointMap in catalog.PointMaps) pointMap.Points ??= [];
    }

    /// <summary>
    /// Requires device.PointMapId to be set first, as SyncSessionsAsync does. For pointmap-m1 it
    /// creates pointmap-m1-temperature at address 0 and pointmap-m1-pressure at address 1, and
    /// binds the map back to the device.
    /// </summary>
    private static PointMapResource CreateDefaultPointMap(DeviceResource device) => new()
    {
        Id = device.PointMapId!, Name = device.Name + " point map", Protocol = device.Protocol,
        DeviceResourceId = device.Id, Points =
        [
            new PointDefinition { Id = device.PointMapId! + "-temperature", PointMapId = device.PointMapId!, Name = "Temperature", Address = 0, DataType = "Int16", Unit = "°C", Description = "Holding Register 40001" },
            new PointDefinition { Id = device.PointMapId! + "-pressure", PointMapId = device.PointMapId!, Name = "Pressure", Address = 1, DataType = "UInt16", Unit = "kPa", Description = "Holding Register 40002" }
        ]
    };
}
