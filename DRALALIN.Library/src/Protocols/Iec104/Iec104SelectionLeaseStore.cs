/*
 * Tracks select-before-operate selections. Select records a one-shot lease keyed by connection,
 * common address, object address and command type, holding the selected value and an expiry time.
 * TryConsume removes the lease and accepts only a matching, unexpired value, while HasSelection
 * checks a lease without consuming it and ClearConnection drops all of a connection's leases.
 * Values are compared as invariant-culture strings.
 */
using System.Collections.Concurrent;
using System.Globalization;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Iec104;

public sealed class Iec104SelectionLeaseStore
{
    private readonly TimeSpan _duration;
    private readonly ConcurrentDictionary<Key, Lease> _leases = new();

    public Iec104SelectionLeaseStore(TimeSpan duration)
    {
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromMinutes(1))
            throw new ArgumentOutOfRangeException(nameof(duration));
        _duration = duration;
    }

    public void Select(
        string connectionId,
        int commonAddress,
        int informationObjectAddress,
        Iec104TypeId commandType,
        object? value)
    {
        var key = new Key(connectionId, commonAddress, informationObjectAddress, commandType);
        // Selecting the same key again replaces the lease and restarts its expiry.
        _leases[key] = new Lease(Canonical(value), RuntimeClock.UtcNow + _duration);
    }

    public bool TryConsume(
        string connectionId,
        int commonAddress,
        int informationObjectAddress,
        Iec104TypeId commandType,
        object? value)
    {
        var key = new Key(connectionId, commonAddress, informationObjectAddress, commandType);
        // The lease is removed before any check, so a late or mismatched execute also cancels the
        // selection.
        if (!_leases.TryRemove(key, out var lease))
            return false;
        // Expiry is inclusive: a lease is still valid at exactly its ExpiresAt.
        return lease.ExpiresAt >= RuntimeClock.UtcNow &&
            string.Equals(lease.Value, Canonical(value), StringComparison.Ordinal);
    }

    public bool HasSelection(
        string connectionId,
        int commonAddress,
        int informationObjectAddress,
        Iec104TypeId commandType)
    {
        var key = new Key(connectionId, commonAddress, informationObjectAddress, commandType);
        if (!_leases.TryGetValue(key, out var lease))
            return false;
        if (lease.ExpiresAt >= RuntimeClock.UtcNow)
            return true;
        // An expired lease found here is removed.
        _leases.TryRemove(key, out _);
        return false;
    }

    public void ClearConnection(string connectionId)
    {
        // Keys returns a snapshot, so removing entries while enumerating it is allowed.
        foreach (var key in _leases.Keys.Where(key => string.Equals(
                     key.ConnectionId,
                     connectionId,
                     StringComparison.Ordinal)))
        {
            _leases.TryRemove(key, out _);
        }
    }

    private sealed record Key(
        string ConnectionId,
        int CommonAddress,
        int InformationObjectAddress,
        Iec104TypeId CommandType);
    private sealed record Lease(string Value, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Round-trip formatting keeps float values distinct. Because values are compared as strings,
    /// an int 1 and a double 1.0 both become "1" and match.
    /// </summary>
    private static string Canonical(object? value) =>
        value switch
        {
            null => string.Empty,
            float v => v.ToString("R", CultureInfo.InvariantCulture),
            double v => v.ToString("R", CultureInfo.InvariantCulture),
            IFormattable v => v.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty,
        };
}
