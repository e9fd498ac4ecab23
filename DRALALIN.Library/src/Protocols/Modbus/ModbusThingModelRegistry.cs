/*
 * Keeps a validated list of thing-model definitions and ties each type 1 entry to a range of a
 * shared Modbus data store, caching that entry's last decoded value. Reload validates the list,
 * writes any initial values into the store, then reads each mapped range back to seed the cache.
 * Writes reported through the observe methods or the operator entry points re-read every
 * overlapping property and record which values changed. They then build activities: one for each
 * type 2 entry whose write target exactly equals the range, and one for each type 3 entry whose
 * source property changed. Shared state is guarded by one lock, and activities are raised only
 * after it is released.
 */
using DRALALIN.Engine;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DRALALIN.Protocols.Modbus;

/// <summary>把 Wumei 物模型映射到配置锁定的 Modbus 数据表；本类不接管线程和连接生命周期。</summary>
public sealed partial class ModbusThingModelRegistry
{
    /// <summary>
    /// Checked after NormalizeDataType has upper-cased and de-aliased the input, so "bool" or "
    /// float " pass as BOOLEAN or DECIMAL.
    /// </summary>
    private static readonly HashSet<string> SupportedDataTypes = new(StringComparer.Ordinal)
    {
        "BOOLEAN", "INTEGER", "DECIMAL", "STRING", "ENUM", "ARRAY", "OBJECT"
    };

    private readonly ModbusDataStore _store;
    /// <summary>
    /// Guards _properties, _models and the cached values, so that store reads and cache updates
    /// happen as one step.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds only type 1 entries, keyed case-sensitively by identifier; types 2 and 3 have no
    /// cached value.
    /// </summary>
    private readonly Dictionary<string, PropertyState> _properties = new(StringComparer.Ordinal);
    private List<ModbusThingModelDefinition> _models = [];

    /// <summary>
    /// Invoked once per activity, outside the lock, with function invocations before raised events
    /// for the same write.
    /// </summary>
    public event Action<ModbusThingModelActivity>? Activity;

    public ModbusThingModelRegistry(ModbusDataStore store, IEnumerable<ModbusThingModelDefinition>? models = null)
    {
        _store = store;
        // A null list is treated as empty, so a fresh registry starts with no models instead of
        // failing validation.
        Reload((models ?? []).ToList());
    }

    /// <summary>
    /// Stops at the first problem with an EngineException coded MODBUS_THING_MODEL_INVALID;
    /// cross-entry checks run only after every single entry has passed.
    /// </summary>
    public static void Validate(IReadOnlyList<ModbusThingModelDefinition> models)
    {
        if (models is null) throw Invalid("物模型参数不能为空。");
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var properties = new List<ModbusThingModelDefinition>();
        var functions = new List<ModbusThingModelDefinition>();
        foreach (var model in models)
        {
            if (model is null) throw Invalid("物模型参数不能包含空行。");
            if (string.IsNullOrWhiteSpace(model.ModelName)) throw Invalid("物模型名称不能为空。");
            // Allows 1 to 64 characters, so a 65-character identifier is rejected.
            if (string.IsNullOrWhiteSpace(model.Identifier) || !Regex.IsMatch(model.Identifier, "^[A-Za-z_][A-Za-z0-9_]{0,63}$"))
                throw Invalid("物模型标识符必须以字母或下划线开头，且只能包含字母、数字和下划线。");
            // Uniqueness spans all three types and is case-sensitive, so "Temp" and "temp" may
            // coexist.
            if (!identifiers.Add(model.Identifier)) throw Invalid($"物模型标识符重复：{model.Identifier}。");
            if (model.Type is not (1 or 2 or 3)) throw Invalid($"物模型 {model.Identifier} 的 type 必须为 1、2 或 3。");
            ValidateDataType(model.DataType, model.Identifier);
            switch (model.Type)
            {
                case 1:
                    if (model.Mapping is null) throw Invalid($"属性 {model.Identifier} 必须配置 Modbus 映射。");
                    ValidatePropertyMapping(model);
                    properties.Add(model);
                    break;
                case 2:
                    if (model.IsReadonly) throw Invalid($"功能 {model.Identifier} 不能配置只读标记。");
                    if (model.WriteTarget is null) throw Invalid($"功能 {model.Identifier} 必须配置可写 Modbus 目标。");
                    ValidateWriteTarget(model.WriteTarget, model.Identifier);
                    functions.Add(model);
                    break;
                case 3:
                    if (model.IsReadonly) throw Invalid($"事件 {model.Identifier} 不能配置只读标记。");
                    if (string.IsNullOrWhiteSpace(model.SourcePropertyIdentifier)) throw Invalid($"事件 {model.Identifier} 必须选择来源属性。");
                    break;
            }
        }
        // Sorting by address makes comparing neighbours enough: for example A at 10 with length 2
        // covers 10 and 11, so B at 11 fails (10 + 2 > 11) while B at 12 passes.
        foreach (var area in properties.GroupBy(item => item.Mapping!.DataArea))
        {
            var ordered = area.OrderBy(item => item.Mapping!.Address).ToArray();
            for (var index = 1; index < ordered.Length; index++)
            {
                var previous = ordered[index - 1].Mapping!;
                var current = ordered[index].Mapping!;
                if (previous.Address + previous.Length > current.Address)
                    throw Invalid($"属性映射地址重叠：{ordered[index - 1].Identifier} 与 {ordered[index].Identifier}。");
            }
        }
        // Targets conflict only when area, address and length all match; partly overlapping
        // targets are allowed.
        foreach (var function in functions)
        {
            var conflict = functions.FirstOrDefault(other =>
                !ReferenceEquals(other, function) &&
                other.WriteTarget!.DataArea == function.WriteTarget!.DataArea &&
                other.WriteTarget.Address == function.WriteTarget.Address &&
                other.WriteTarget.Length == function.WriteTarget.Length);
            if (conflict is not null) throw Invalid($"写入目标只能绑定一个功能：{function.Identifier} 与 {conflict.Identifier}。");
        }
        // Runs after the whole list is scanned, so an event may name a property that appears later
        // in the list.
        var propertyIdentifiers = properties.Select(item => item.Identifier).ToHashSet(StringComparer.Ordinal);
        foreach (var evt in models.Where(item => item.Type == 3))
            if (!propertyIdentifiers.Contains(evt.SourcePropertyIdentifier!))
                throw Invalid($"事件 {evt.Identifier} 的来源属性不存在：{evt.SourcePropertyIdentifier}。");
    }

    /// <summary>
    /// Returns false when the range touches any read-only property; function targets and writable
    /// properties never block a write.
    /// </summary>
    public bool CanAcceptExternalWrite(ModbusWriteRange range)
    {
        lock (_gate) return !_properties.Values.Any(state =>
            state.Definition.IsReadonly && Overlaps(state.Definition.Mapping!, range));
    }

    /// <summary>
    /// Does not consult CanAcceptExternalWrite; it only refreshes cached values and raises
    /// activities.
    /// </summary>
    public void ObserveExternalWrite(ModbusWriteRange range) => ObserveWrite(range);

    public void ObserveOperatorWrite(ModbusWriteRange range)
    {
        var external = range;
        // Activities built from this write report "operator" as their origin, whatever origin the
        // caller supplied.
        external.Origin = "operator";
        ObserveWrite(external);
    }

    public void Reload(IReadOnlyList<ModbusThingModelDefinition> models)
    {
        // Validation runs before the lock and before any change, so a rejected list leaves the
        // previous models and values in place.
        Validate(models);
        lock (_gate)
        {
            _models = models.ToList();
            // Old cached values are dropped, and values written by Reload itself raise no events.
            _properties.Clear();
            foreach (var property in _models.Where(item => item.Type == 1))
            {
                _ = property.Mapping!;
                // The initial value goes into the store first, so the cache holds what the codec
                // decodes back from the store rather than the raw JSON.
                if (HasInitialValue(property))
                {
                    WritePropertyValue(property, property.InitialValue!.Value);
                }
                // Entries without an initial value take whatever the store already holds, and
                // every LastChangedAt restarts at reload time.
                _properties[property.Identifier] = new PropertyState(property, ReadPropertyValue(property), RuntimeClock.LocalNow);
            }
        }
    }

    public IReadOnlyList<ModbusThingModelSnapshot> GetSnapshots()
    {
        // Follows model order; function and event rows get null CurrentValue and LastChangedAt
        // because they have no cached state.
        lock (_gate) return _models.Select(model =>
        {
            _properties.TryGetValue(model.Identifier, out var state);
            return new ModbusThingModelSnapshot
            {
                ModelName = model.ModelName,
                Identifier = model.Identifier,
                Type = model.Type,
                DataType = model.DataType,
                IsReadonly = model.IsReadonly,
                InitialValue = model.InitialValue,
                Mapping = model.Mapping,
                WriteTarget = model.WriteTarget,
                SourcePropertyIdentifier = model.SourcePropertyIdentifier,
                CurrentValue = state?.Value,
                LastChangedAt = state?.LastChangedAt
            };
        }).ToArray();
    }

    public void SetOperatorValue(string identifier, JsonElement value)
    {
        ModbusThingModelDefinition definition;
        ModbusPropertyMapping map;
        lock (_gate)
        {
            // Identifiers of functions or events are not in _properties, so they fail here just
            // like unknown ones.
            if (!_properties.TryGetValue(identifier, out var state))
                throw new EngineException("MODBUS_THING_MODEL_NOT_FOUND", $"属性不存在：{identifier}");
            definition = state.Definition;
            // The store write happens under the lock, but observation runs after it is released,
            // as ObserveWrite takes the lock again itself.
            WritePropertyValue(definition, value);
        }
        map = definition.Mapping!;
        // 平台本地设值会直接写 Store，但不会经过 Modbus 报文处理器；这里用可验证范围补发传播钩子。
        ObserveOperatorWrite(checked(new ModbusWriteRange(map.DataArea, (ushort)map.Address, (ushort)map.Length, "external")));
    }

    /// <summary>供平台本地管理台写入内部数据表；写入会交给物模型映射逻辑，但不会伪装成对外 Modbus 请求。</summary>
    public void WriteOperatorBits(ModbusArea area, ushort start, IReadOnlyList<bool> values)
    {
        // The checked cast throws OverflowException when more than 65535 values are passed.
        _store.WriteBits(area, start, values);
        ObserveOperatorWrite(new ModbusWriteRange(area, start, checked((ushort)values.Count), "external"));
    }

    public void WriteOperatorRegisters(ModbusArea area, ushort start, IReadOnlyList<ushort> values)
    {
        _store.WriteRegisters(area, start, values);
        ObserveOperatorWrite(new ModbusWriteRange(area, start, checked((ushort)values.Count), "external"));
    }

    private void ObserveWrite(ModbusWriteRange range)
    {
        var activities = new List<ModbusThingModelActivity>();
        lock (_gate)
        {
            var changed = new Dictionary<string, (object Old, object New)>();
            // Only properties whose mapped range shares at least one address with the write are
            // re-read.
            foreach (var state in _properties.Values.Where(item => Overlaps(item.Definition.Mapping!, range)))
            {
                var value = ReadPropertyValue(state.Definition);
                // Values count as unchanged when their JSON text matches, so rewriting the same
                // value neither updates LastChangedAt nor raises events.
                if (!ValuesEqual(state.Value, value))
                {
                    changed[state.Definition.Identifier] = (state.Value!, value);
                    state.Value = value;
                    state.LastChangedAt = RuntimeClock.LocalNow;
                }
            }
            // A function fires on an exact range match even when no value changed; for example, a
            // target at holding register 100 with length 2 matches a write of 2 at 100 but not one
            // of 4 at 100.
            foreach (var model in _models.Where(model => model.Type == 2 && Matches(model.WriteTarget!, range)))
                activities.Add(new ModbusThingModelActivity
                {
                    Kind = "thingModel.function.invoked",
                    ModelName = model.ModelName,
                    Identifier = model.Identifier,
                    DataArea = range.Area,
                    Address = range.Start,
                    Length = range.Quantity,
                    Origin = range.Origin
                });
            // An event fires only when its source property's cached value changed during this
            // write.
            foreach (var model in _models.Where(model => model.Type == 3))
                if (changed.TryGetValue(model.SourcePropertyIdentifier!, out var change))
                    activities.Add(new ModbusThingModelActivity
                    {
                        Kind = "thingModel.event.raised",
                        ModelName = model.ModelName,
                        Identifier = model.Identifier,
                        OldValue = change.Old,
                        NewValue = change.New,
                        DataArea = range.Area,
                        Address = range.Start,
                        Length = range.Quantity,
                        Origin = range.Origin
                    });
        }
        foreach (var activity in activities) Activity?.Invoke(activity);
    }

    private void WritePropertyValue(ModbusThingModelDefinition property, JsonElement value)
    {
        var map = property.Mapping!;
        // Coils and discrete inputs are encoded as bits from the mapping alone; the other areas
        // are encoded as registers using the whole definition, so the data type can take part.
        if (map.DataArea is ModbusArea.Coils or ModbusArea.DiscreteInputs)
        {
            // The checked cast throws OverflowException instead of wrapping when an address does
            // not fit a ushort.
            _store.WriteBits(map.DataArea, checked((ushort)map.Address), ModbusThingModelValueCodec.EncodeBits(map, value));
            return;
        }
        _store.WriteRegisters(map.DataArea, checked((ushort)map.Address), ModbusThingModelValueCodec.EncodeRegisters(property, value));
    }
    private object ReadPropertyValue(ModbusThingModelDefinition property)
    {
        var map = property.Mapping!;
        if (map.DataArea is ModbusArea.Coils or ModbusArea.DiscreteInputs)
            return ModbusThingModelValueCodec.DecodeBits(map, checked(_store.ReadBits(map.DataArea, (ushort)map.Address, (ushort)map.Length)));
        return ModbusThingModelValueCodec.DecodeRegisters(property, checked(_store.ReadRegisters(map.DataArea, (ushort)map.Address, (ushort)map.Length)));
    }

    private static bool Matches(ModbusWriteTarget functionTarget, ModbusWriteRange range) =>
        functionTarget.DataArea == range.Area && functionTarget.Address == range.Start && functionTarget.Length == range.Quantity;
    /// <summary>
    /// Half-open overlap test on the same area, with EndExclusive as the first address past the
    /// write, so touching ends do not count.
    /// </summary>
    private static bool Overlaps(ModbusPropertyMapping mapping, ModbusWriteRange range) =>
        mapping.DataArea == range.Area && mapping.Address < range.EndExclusive && range.Start < mapping.Address + mapping.Length;
    private static bool ValuesEqual(object? left, object? right) => JsonSerializer.Serialize(left, DRALALINJson.Options) == JsonSerializer.Serialize(right, DRALALINJson.Options);
    /// <summary>
    /// An absent, Undefined or Null element all mean that no initial value is written.
    /// </summary>
    private static bool HasInitialValue(ModbusThingModelDefinition model) => model.InitialValue is { ValueKind: not (JsonValueKind.Undefined or JsonValueKind.Null) };
    private static void ValidateWriteTarget(ModbusWriteTarget target, string identifier)
    {
        // Only coils and holding registers can be written, so function targets are limited to
        // these two areas.
        if (target.DataArea is not (ModbusArea.Coils or ModbusArea.HoldingRegisters)) throw Invalid($"功能 {identifier} 的写入目标只能是 Coils 或 HoldingRegisters。");
        ValidateRange(target.DataArea, target.Address, target.Length, $"功能 {identifier}");
    }
    private static void ValidateRange(ModbusArea area, int address, int length, string label)
    {
        // Addresses are zero-based and the range must end within 65536: address 65535 with length
        // 1 passes, while length 2 is rejected.
        if (address is < 0 or > 65535 || length is < 1 or > 65535 || address + (long)length > 65536)
            throw Invalid($"{label} 的 {area} 零基地址或长度无效。");
    }

    private static void ValidateDataType(string dataType, string identifier)
    {
        // Blank input is rejected before normalization, so no Trim or alias mapping is attempted
        // on it.
        if (string.IsNullOrWhiteSpace(dataType) || !SupportedDataTypes.Contains(NormalizeDataType(dataType))) throw Invalid($"物模型 {identifier} 的 Wumei 数据类型无效。");
    }
    /// <summary>
    /// Unknown names pass through upper-cased, leaving SupportedDataTypes to reject them.
    /// </summary>
    internal static string NormalizeDataType(string value) => value.Trim().ToUpperInvariant() switch
    {
        "BOOL" => "BOOLEAN", "INT" => "INTEGER", "FLOAT" or "DOUBLE" or "NUMBER" => "DECIMAL", "TEXT" => "STRING",
        var normalized => normalized
    };
    /// <summary>
    /// Null input matches the discard arm and throws; HEX is stored as UINT16, and canonical names
    /// come back trimmed and upper-cased.
    /// </summary>
    internal static string NormalizeWireFormat(string? value) => value?.Trim().ToUpperInvariant() switch
    {
        "BOOL" => "BOOLEAN", "INT" => "INT16", "UINT" => "UINT16", "FLOAT" => "FLOAT32", "DOUBLE" => "FLOAT64",
        "STRING" => "ASCII", "HEX" => "UINT16",
        "BOOLEAN" or "FLOAT32" or "FLOAT64" or "INT16" or "INT32" or "ASCII" or "UINT16" or "UINT32" or "ENUM" => value!.Trim().ToUpperInvariant(),
        _ => throw Invalid("不支持的 Modbus 线格式。")
    };

    /// <summary>
    /// Expects a name already returned by NormalizeWireFormat; ASCII takes its register count from
    /// the configured length, while every other format has a fixed width.
    /// </summary>
    internal static int RequiredRegisterLength(string wire, int configuredLength) => wire switch
    {
        "BOOLEAN" or "INT16" or "UINT16" or "ENUM" => 1,
        "FLOAT32" or "INT32" or "UINT32" => 2,
        "FLOAT64" => 4,
        "ASCII" => configuredLength,
        _ => throw Invalid("不支持的 Modbus 线格式。")
    };

    /// <summary>
    /// Null or empty counts as supported, and the match is case-sensitive, so "bigendian" is
    /// rejected.
    /// </summary>
    private static bool IsSupportedByteOrder(string? value) => value is null or "" or "BigEndian" or "LittleEndian";

    private static bool IsSupportedWordOrder(string? value) => value is null or "" or "HighWordFirst" or "LowWordFirst";

    /// <summary>
    /// For example, INTEGER accepts INT32 but not FLOAT32, DECIMAL accepts both, OBJECT accepts any
    /// format, and an unknown data type accepts none.
    /// </summary>
    private static bool IsDataTypeCompatible(string dataType, string wire)
    {
        var normalized = NormalizeDataType(dataType);
        return normalized switch
        {
            "BOOLEAN" => wire == "BOOLEAN",
            "INTEGER" => wire is "INT16" or "UINT16" or "INT32" or "UINT32",
            "DECIMAL" => wire is "INT16" or "UINT16" or "INT32" or "UINT32" or "FLOAT32" or "FLOAT64",
            "STRING" => wire == "ASCII",
            "ENUM" => wire == "ENUM",
            "ARRAY" => wire is "INT16" or "UINT16",
            "OBJECT" => true,
            _ => false
        };
    }

    private static EngineException Invalid(string message) => new("MODBUS_THING_MODEL_INVALID", message);

    /// <summary>
    /// Mutable holder whose Value and LastChangedAt are updated in place by ObserveWrite while the
    /// lock is held.
    /// </summary>
    private sealed class PropertyState(ModbusThingModelDefinition definition, object? value, DateTimeOffset lastChangedAt)
    {
        public ModbusThingModelDefinition Definition { get; } = definition;
        public object? Value { get; set; } = value;
        public DateTimeOffset LastChangedAt { get; set; } = lastChangedAt;
    }
}
