using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Automation;

public static class AutomationJson
{
    /// <summary>
    /// Uses the shared DRALALINJson options, the same ones the store serializes with.
    /// </summary>
    public static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, DRALALINJson.Options);
}
