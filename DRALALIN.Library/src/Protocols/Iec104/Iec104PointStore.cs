/*
 * Keeps an in-memory table of IEC 104 points keyed by information object address, each holding a
 * baseline value and a current value. Every definition passes through Normalize, which checks the
 * 24-bit address, accepts only four monitoring types, parses the quality and coerces the value to
 * that type's CLR form. Commands are accepted only when the command type pairs with the point's
 * monitoring type and the point is writable. Set, TryApplyCommand and Reset serialize per address
 * on a shared lock table, and reads return string-formatted snapshots.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace DRALALIN.Protocols.Iec104;

public sealed class Iec104PointStore
{
    /// <summary>
    /// Entries are immutable records that are replaced whole, so lock-free readers in Get and
    /// Snapshot never see a half-written point.
    /// </summary>
    private readonly ConcurrentDictionary<int, Entry> _points = new();
    /// <summary>
    /// One lock object per address, shared by Set, TryApplyCommand and Reset so that their
    /// read-modify-write steps on the same point do not interleave.
    /// </summary>
    private readonly ConcurrentDictionary<int, object> _pointLocks = new();

    public Iec104PointStore(IEnumerable<Iec104PointDefinition> definitions)
    {
        foreach (Iec104PointDefinition definition in definitions ?? Array.Empty<Iec104PointDefinition>())
        {
            PointValue normalized = Normalize(definition);
            // A repeated address aborts construction, for example two definitions both at address
            // 5.
            if (!_points.TryAdd(normalized.InformationObjectAddress, new Entry(normalized, normalized)))
                throw new ArgumentException($"IEC104 信息体地址重复：{normalized.InformationObjectAddress}");
            _pointLocks.TryAdd(normalized.InformationObjectAddress, new object());
        }
    }

    public int Count => _points.Count;

    public Iec104PointSnapshot Get(int informationObjectAddress)
    {
        if (!_points.TryGetValue(informationObjectAddress, out Entry? entry))
            throw new KeyNotFoundException($"IEC104 点位不存在：{informationObjectAddress}");
        return Snapshot(entry.Current);
    }

    public IReadOnlyList<Iec104PointSnapshot> Snapshot() => _points.Values
        .Select(entry => Snapshot(entry.Current))
        .OrderBy(point => point.InformationObjectAddress)
        .ToList();

    public void Set(Iec104PointDefinition definition)
    {
        PointValue normalized = Normalize(definition);
        // The lock is created before the point exists, so a Set on a new address still serializes
        // with concurrent commands on it.
        object pointLock = _pointLocks.GetOrAdd(normalized.InformationObjectAddress, _ => new object());
        lock (pointLock)
        {
            _points.AddOrUpdate(
                normalized.InformationObjectAddress,
                _ => new Entry(normalized, normalized),
                (_, current) => new Entry(current.Initial, normalized));
        }
    }

    public bool TryApplyCommand(Iec104TypeId commandType, int informationObjectAddress, object? value, out string errorCode)
    {
        // Left null on success; callers should read it only after a false return.
        errorCode = null!;
        // A lock is created even for unknown addresses, because the existence check runs inside
        // the lock.
        object pointLock = _pointLocks.GetOrAdd(informationObjectAddress, _ => new object());
        lock (pointLock)
        {
            if (!_points.TryGetValue(informationObjectAddress, out Entry? entry))
            {
                errorCode = "IEC104_POINT_NOT_FOUND";
                return false;
            }
            if (!Matches(commandType, entry.Current.Type))
            {
                errorCode = "IEC104_COMMAND_TYPE_MISMATCH";
                return false;
            }
            if (!entry.Current.Writable)
            {
                errorCode = "IEC104_POINT_READ_ONLY";
                return false;
            }
            // A value that cannot be converted throws here instead of returning an error code, and
            // the stored point stays unchanged.
            object normalized = NormalizeValue(entry.Current.Type, value);
            // Only Value and UpdatedAt change; quality and the writable flag keep their current
            // values.
            PointValue commanded = entry.Current with { Value = normalized, UpdatedAt = Engine.RuntimeClock.UtcNow };
            _points[informationObjectAddress] = entry with { Current = commanded };
            return true;
        }
    }

    /// <summary>
    /// Runs the same three checks as TryApplyCommand but without the lock or a write, so a
    /// concurrent Set can change the answer before a later TryApplyCommand.
    /// </summary>
    public bool CanApplyCommand(Iec104TypeId commandType, int informationObjectAddress, out string errorCode)
    {
        errorCode = null!;
        if (!_points.TryGetValue(informationObjectAddress, out Entry? entry))
        {
            errorCode = "IEC104_POINT_NOT_FOUND";
            return false;
        }
        if (!Matches(commandType, entry.Current.Type))
        {
            errorCode = "IEC104_COMMAND_TYPE_MISMATCH";
            return false;
        }
        if (!entry.Current.Writable)
        {
            errorCode = "IEC104_POINT_READ_ONLY";
            return false;
        }
        return true;
    }

    public void Reset()
    {
        foreach (var pair in _points)
        {
            // The enumeration is live, so points added while Reset runs may or may not be reset.
            object pointLock = _pointLocks.GetOrAdd(pair.Key, _ => new object());
            lock (pointLock)
            {
                // AddOrUpdate 的 update factory 只适合短纯计算；复位需要线程安全序列化，因此在同一临界区完成读-改-写。
                if (_points.TryGetValue(pair.Key, out Entry? entry))
                    _points[pair.Key] = entry with { Current = entry.Initial with { UpdatedAt = Engine.RuntimeClock.UtcNow } };
            }
        }
    }

    public static Iec104TypeId ParseType(string? value)
    {
        if (Enum.TryParse(value?.Trim(), ignoreCase: true, out Iec104TypeId parsed))
        {
            // Any text that Enum.TryParse accepts is checked against the four monitoring types, so
            // command types such as C_SC_NA_1 are rejected.
            return parsed is Iec104TypeId.M_SP_NA_1 or Iec104TypeId.M_DP_NA_1 or Iec104TypeId.M_ME_NB_1 or Iec104TypeId.M_ME_NC_1
                ? parsed
                : throw new ArgumentException("IEC104 点位类型必须为 M_SP_NA_1、M_DP_NA_1、M_ME_NB_1 或 M_ME_NC_1。");
        }
        throw new ArgumentException("IEC104 点位类型必须为 M_SP_NA_1、M_DP_NA_1、M_ME_NB_1 或 M_ME_NC_1。");
    }

    private static PointValue Normalize(Iec104PointDefinition definition)
    {
        int address = definition.InformationObjectAddress;
        // 0xFFFFFF is 16777215, the largest value that fits in three octets.
        if (address < 0 || address > 0xFFFFFF) throw new ArgumentOutOfRangeException(nameof(definition.InformationObjectAddress));
        Iec104TypeId type = ParseType(definition.Type);
        Iec104Quality quality = ParseQuality(definition.Quality);
        object normalized = NormalizeValue(type, definition.Value);
        return new PointValue(definition.InformationObjectAddress, type, normalized, quality, definition.Writable, Engine.RuntimeClock.UtcNow);
    }

    private static Iec104Quality ParseQuality(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Iec104Quality.Good;
        // Numeric quality is accepted only when every set bit lies inside the 0xF1 mask: for 0x02,
        // (0x02 & ~0xF1) is 0x02, so it throws.
        if (byte.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out byte raw))
        {
            if ((raw & ~0xF1) == 0)
                return (Iec104Quality)raw;
            throw new ArgumentException($"IEC104 质量标识非法：{value}");
        }

        Iec104Quality result = Iec104Quality.Good;
        // Named qualities may be joined with '|', ',' or '+' and are OR-ed together, with
        // underscores and case ignored when matching enum names.
        string[] tokens = value.Split(new[] { '|', ',', '+' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) throw new ArgumentException($"IEC104 质量标识非法：{value}");
        foreach (string token in tokens)
        {
            string normalized = token.Replace("_", string.Empty, StringComparison.Ordinal);
            // An unmatched token yields the enum's zero value.
            Iec104Quality match = Enum.GetValues<Iec104Quality>().FirstOrDefault(quality =>
                string.Equals(
                    quality.ToString().Replace("_", string.Empty, StringComparison.Ordinal),
                    normalized,
                    StringComparison.OrdinalIgnoreCase));
            // If that zero value prints as Good while the token was not "Good", the token was
            // unknown and is rejected.
            if (match.ToString().Equals("Good", StringComparison.Ordinal) &&
                !string.Equals(normalized, "Good", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"IEC104 质量标识非法：{value}");
            }
            result |= match;
        }
        return result;
    }

    private static object NormalizeValue(Iec104TypeId type, object? value)
    {
        // JSON numbers are read at the target width, so GetInt16 throws for 40000 or 1.5, and
        // non-M_ME types read them as Int32.
        if (value is JsonElement json)
        {
            value = json.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => type == Iec104TypeId.M_ME_NB_1 ? json.GetInt16()
                    : type == Iec104TypeId.M_ME_NC_1 ? json.GetSingle()
                    : json.GetInt32(),
                JsonValueKind.String => json.GetString(),
                _ => throw new ArgumentException("IEC104 点值必须是布尔、数字或双点状态字符串。")
            };
        }
        return type switch
        {
            Iec104TypeId.M_SP_NA_1 => value is bool b ? b : bool.Parse(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty),
            Iec104TypeId.M_DP_NA_1 => value is Iec104DoublePointState state ? state
                : Enum.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), ignoreCase: true, out Iec104DoublePointState parsedState)
                    ? parsedState
                    : throw new ArgumentException("IEC104 双点值必须为 Intermediate、Off、On 或 Indeterminate。"),
            Iec104TypeId.M_ME_NB_1 => Convert.ToInt16(value, CultureInfo.InvariantCulture),
            Iec104TypeId.M_ME_NC_1 => Convert.ToSingle(value, CultureInfo.InvariantCulture),
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };
    }

    /// <summary>
    /// Each of the four set-point command types pairs with exactly one monitoring type; every other
    /// command type matches nothing.
    /// </summary>
    private static bool Matches(Iec104TypeId command, Iec104TypeId monitoring) => command switch
    {
        Iec104TypeId.C_SC_NA_1 => monitoring == Iec104TypeId.M_SP_NA_1,
        Iec104TypeId.C_DC_NA_1 => monitoring == Iec104TypeId.M_DP_NA_1,
        Iec104TypeId.C_SE_NB_1 => monitoring == Iec104TypeId.M_ME_NB_1,
        Iec104TypeId.C_SE_NC_1 => monitoring == Iec104TypeId.M_ME_NC_1,
        _ => false
    };

    /// <summary>
    /// Quality is uppercased, so a flags combination prints as its uppercased enum names.
    /// </summary>
    private static Iec104PointSnapshot Snapshot(PointValue point) => new(
        point.InformationObjectAddress,
        point.Type.ToString(),
        point.Value,
        point.Quality.ToString().ToUpperInvariant(),
        point.Writable,
        point.UpdatedAt);

    private sealed record PointValue(
        int InformationObjectAddress,
        Iec104TypeId Type,
        object Value,
        Iec104Quality Quality,
        bool Writable,
        DateTimeOffset UpdatedAt);

    private sealed record Entry(PointValue Initial, PointValue Current);
}
