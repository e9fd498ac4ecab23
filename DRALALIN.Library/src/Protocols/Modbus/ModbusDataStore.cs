/*
 * Holds the four Modbus areas as full 65536-entry arrays indexed by protocol address, all guarded
 * by one reader-writer lock. Reads copy the requested span into a new array under the read lock.
 * Writes update under the write lock, so a reader never sees a multi-address write half done.
 * Range errors and wrong areas throw ArgumentOutOfRangeException.
 */
namespace DRALALIN.Protocols.Modbus;

/// <summary>
/// 四类 Modbus 数据区的线程安全存储，索引直接对应协议地址。
/// </summary>
public sealed class ModbusDataStore
{
    /// <summary>
    /// One lock covers all four arrays, so a write to any area blocks readers of every area.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new();
    /// <summary>
    /// 0x10000 entries cover every ushort address, so single-address writes need no range check.
    /// </summary>
    private readonly bool[] _coils = new bool[0x10000];
    private readonly bool[] _discreteInputs = new bool[0x10000];
    private readonly ushort[] _holdingRegisters = new ushort[0x10000];
    private readonly ushort[] _inputRegisters = new ushort[0x10000];

    public bool[] ReadBits(ModbusArea area, ushort start, ushort count)
    {
        var source = area switch
        {
            ModbusArea.Coils => _coils,
            ModbusArea.DiscreteInputs => _discreteInputs,
            _ => throw new ArgumentOutOfRangeException(nameof(area))
        };
        // The range check runs before the lock is taken; the array lengths never change.
        EnsureRange(start, count, source.Length);
        var values = new bool[count];
        _lock.EnterReadLock();
        // Copies into a fresh array, so the returned values do not follow later writes.
        try { Array.Copy(source, start, values, 0, count); }
        finally { _lock.ExitReadLock(); }

        return values;
    }

    public ushort[] ReadRegisters(ModbusArea area, ushort start, ushort count)
    {
        var source = area switch
        {
            ModbusArea.HoldingRegisters => _holdingRegisters,
            ModbusArea.InputRegisters => _inputRegisters,
            _ => throw new ArgumentOutOfRangeException(nameof(area))
        };
        EnsureRange(start, count, source.Length);
        var values = new ushort[count];
        _lock.EnterReadLock();
        try { Array.Copy(source, start, values, 0, count); }
        finally { _lock.ExitReadLock(); }

        return values;
    }

    /// <summary>
    /// Unlike the codec, which writes only coils and holding registers, this method also accepts
    /// discrete inputs.
    /// </summary>
    public void WriteBit(ModbusArea area, ushort address, bool value)
    {
        var target = area switch
        {
            ModbusArea.Coils => _coils,
            ModbusArea.DiscreteInputs => _discreteInputs,
            _ => throw new ArgumentOutOfRangeException(nameof(area))
        };
        _lock.EnterWriteLock();
        try { target[address] = value; }
        finally { _lock.ExitWriteLock(); }
    }

    public void WriteBits(ModbusArea area, ushort start, IReadOnlyList<bool> values)
    {
        var target = area switch
        {
            ModbusArea.Coils => _coils,
            ModbusArea.DiscreteInputs => _discreteInputs,
            _ => throw new ArgumentOutOfRangeException(nameof(area))
        };
        // The checked cast throws OverflowException for more than 65535 values instead of
        // wrapping.
        EnsureRange(start, checked((ushort)values.Count), target.Length);
        _lock.EnterWriteLock();
        try { for (var index = 0; index < values.Count; index++) target[start + index] = values[index]; }
        finally { _lock.ExitWriteLock(); }
    }

    public void WriteRegister(ModbusArea area, ushort address, ushort value)
    {
        var target = area switch
        {
            ModbusArea.HoldingRegisters => _holdingRegisters,
            ModbusArea.InputRegisters => _inputRegisters,
            _ => throw new ArgumentOutOfRangeException(nameof(area))
        };
        _lock.EnterWriteLock();
        try { target[address] = value; }
        finally { _lock.ExitWriteLock(); }
    }

    public void WriteRegisters(ModbusArea area, ushort start, IReadOnlyList<ushort> values)
    {
        var target = area switch
        {
            ModbusArea.HoldingRegisters => _holdingRegisters,
            ModbusArea.InputRegisters => _inputRegisters,
            _ => throw new ArgumentOutOfRangeException(nameof(area))
        };
        EnsureRange(start, checked((ushort)values.Count), target.Length);
        _lock.EnterWriteLock();
        try { for (var index = 0; index < values.Count; index++) target[start + index] = values[index]; }
        finally { _lock.ExitWriteLock(); }
    }

    private static void EnsureRange(ushort start, ushort count, int length)
    {
        // The sum is computed as int, so start 65535 with count 2 gives 65537 and is rejected
        // rather than wrapping. A zero count is rejected as well.
        if (count == 0 || start + count > length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
    }
}
