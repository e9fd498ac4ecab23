/*
 * Holds plain data classes for the resource catalog: devices, point maps and polling tasks, linked
 * to each other by string ids instead of object references. Nothing here checks those links or the
 * values they carry.
 */
using System.Text.Json;

namespace DRALALIN.Resources;

public sealed class ResourceCatalog
{
    public List<DeviceResource> Devices { get; set; } = [];
    public List<PointMapResource> PointMaps { get; set; } = [];
    public List<PollingTaskResource> PollingTasks { get; set; } = [];
}

public sealed class DeviceResource
{
    public string Id { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string Transport { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    /// <summary>
    /// Kept as raw JSON per key, so settings that differ by transport are not parsed here.
    /// </summary>
    public Dictionary<string, JsonElement> Connection { get; set; } = [];
    public string? PointMapId { get; set; }
    public List<string> PollingTaskIds { get; set; } = [];
    public string UpdatedAt { get; set; } = string.Empty;
}

public sealed class PointMapResource
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    /// <summary>
    /// Points back to a device, while DeviceResource.PointMapId points the other way; nothing here
    /// keeps the two consistent.
    /// </summary>
    public string? DeviceResourceId { get; set; }
    public List<PointDefinition> Points { get; set; } = [];
}

public sealed class PointDefinition
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Repeats the owning map's Id on each point.
    /// </summary>
    public string PointMapId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Address { get; set; }
    public string DataType { get; set; } = string.Empty;
    public string? Unit { get; set; }
    public string? Description { get; set; }
}

public sealed class PollingTaskResource
{
    public string Id { get; set; } = string.Empty;
    public string DeviceResourceId { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>
    /// Entries refer to PointDefinition.Id values.
    /// </summary>
    public List<string> PointIds { get; set; } = [];
}
