/*
 * Plain data types for the JT808 code: a location report that BuildLocationBody serializes, a
 * trajectory point and a fleet event record.
 */
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Jt808;

public sealed class Jt808Location
{
    public uint Alarm { get; set; }

    public uint Status { get; set; } = 0x00000003;

    public double Latitude { get; set; } = 39.908600;

    public double Longitude { get; set; } = 116.397400;

    public int Altitude { get; set; } = 48;

    public double SpeedKph { get; set; } = 60.3;

    public int Direction { get; set; } = 125;

    /// <summary>
    /// The default is taken from RuntimeClock.LocalNow when the instance is created.
    /// </summary>
    public DateTimeOffset Time { get; set; } = RuntimeClock.LocalNow;

    /// <summary>
    /// Keys become extra item ids and values their bytes. BuildLocationBody rejects values longer
    /// than 255 bytes.
    /// </summary>
    public Dictionary<byte, byte[]> Extras { get; set; } = [];
}

public sealed class TrajectoryPoint
{
    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public int Altitude { get; set; }

    public double SpeedKph { get; set; } = 60;

    public int Direction { get; set; }

    public int DwellSeconds { get; set; }
}

public sealed record Jt808FleetEvent(string Event, string TerminalId, object? Data);
