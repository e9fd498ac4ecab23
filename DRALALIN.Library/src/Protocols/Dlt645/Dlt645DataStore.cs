/*
 * Keeps an in-memory table of DL/T 645 data points, each holding bytes and a writable flag, keyed
 * by protocol version, meter address and normalized data identifier. The constructor loads the
 * definitions and keeps deep copies as a baseline that Reset restores. Set replaces values
 * unconditionally, while TryWrite changes only points already marked writable. Snapshot exports
 * every point as hex, ordered by key.
 */
using System.Collections.Concurrent;

namespace DRALALIN.Protocols.Dlt645;

public sealed class Dlt645DataStore
{
    private readonly Dlt645ProtocolVersion _version;
    private readonly string _meterAddress;
    /// <summary>
    /// Baseline filled once after loading; its entries own separate arrays, so later writes to live
    /// points never change it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Entry> _initial;
    /// <summary>
    /// Keys compare case-insensitively, so identifiers that differ only in letter case reach the
    /// same point.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _points = new(StringComparer.OrdinalIgnoreCase);

    public Dlt645DataStore(Dlt645ProtocolVersion version, IEnumerable<Dlt645PointDefinition>? definitions = null, string? meterAddress = null)
    {
        _version = version;
        _meterAddress = Dlt645Codec.NormalizeAddress(meterAddress ?? "000000000000");
        // A definition whose normalized key repeats an earlier one overwrites it.
        foreach (var definition in definitions ?? [])
        {
            SetInitial(definition);
        }
        _initial = _points.ToDictionary(pair => pair.Key, pair => pair.Value.Copy(), StringComparer.OrdinalIgnoreCase);
    }

    public int Count => _points.Count;

    public bool TryRead(string dataIdentifier, out byte[] value, out bool writable)
    {
        var normalized = Dlt645Codec.NormalizeDataIdentifier(_version, dataIdentifier ?? string.Empty);
        var key = StorageKey(normalized);
        if (_points.TryGetValue(key, out var entry))
        {
            // Hands out a copy so callers cannot change the stored bytes.
            value = entry.Value.ToArray();
            writable = entry.Writable;
            return true;
        }
        value = [];
        writable = false;
        return false;
    }

    public void Set(string dataIdentifier, string valueHex, bool? writable = null)
    {
        var normalized = Dlt645Codec.NormalizeDataIdentifier(_version, dataIdentifier ?? string.Empty);
        var key = StorageKey(normalized);
        var value = ParseValue(valueHex);
        // A new point is read-only when writable is null, while an existing point keeps its
        // current flag in that case.
        _points.AddOrUpdate(
            key,
            _ => new Entry(normalized, value, writable ?? false),
            (_, existing) => new Entry(normalized, value, writable ?? existing.Writable));
    }

    public bool TryWrite(string dataIdentifier, ReadOnlySpan<byte> value)
    {
        var normalized = Dlt645Codec.NormalizeDataIdentifier(_version, dataIdentifier ?? string.Empty);
        var key = StorageKey(normalized);
        // Unknown points are refused as well, so writes never create entries.
        if (!_points.TryGetValue(key, out var current) || !current.Writable)
        {
            return false;
        }
        // Keeps the identifier text stored with the point, not the caller's spelling.
        _points[key] = new Entry(current.DataIdentifier, value.ToArray(), true);
        return true;
    }

    public IReadOnlyList<Dlt645PointSnapshot> Snapshot()
        => _points.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => new Dlt645PointSnapshot(pair.Value.DataIdentifier, Convert.ToHexString(pair.Value.Value), pair.Value.Writable))
            .ToArray();

    public void Reset()
    {
        _points.Clear();
        foreach (var pair in _initial)
        {
            _points[pair.Key] = pair.Value.Copy();
        }
    }

    private void SetInitial(Dlt645PointDefinition definition)
    {
        var normalized = Dlt645Codec.NormalizeDataIdentifier(_version, definition.DataIdentifier);
        _points[StorageKey(normalized)] = new Entry(normalized, ParseValue(definition.ValueHex), definition.Writable);
    }

    /// <summary>
    /// Version and meter address are fixed for each store, so all keys share one prefix.
    /// </summary>
    private string StorageKey(string dataIdentifier) => _version.Code() + "|" + _meterAddress + "|" + dataIdentifier;

    private static byte[] ParseValue(string valueHex)
    {
        // Strips "0x" anywhere, plus spaces, dashes, underscores and commas, so "0x12 0x34" and
        // "12-34" both become "1234".
        var normalized = (valueHex ?? string.Empty)
            .Replace("0x", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace(",", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        // An odd length such as "123", or any leftover character that is not hex, throws.
        if (normalized.Length % 2 != 0 || normalized.Any(value => !char.IsAsciiHexDigit(value)))
        {
            throw new Dlt645FrameException("DLT645_VALUE_HEX_INVALID", "DL/T 645 点位值必须是偶数长度十六进制。");
        }
        return Convert.FromHexString(normalized);
    }

    private sealed record Entry(string DataIdentifier, byte[] Value, bool Writable)
    {
        /// <summary>
        /// Copies the byte array, since the with-expression alone would share it.
        /// </summary>
        public Entry Copy() => this with { Value = Value.ToArray() };
    }
}
