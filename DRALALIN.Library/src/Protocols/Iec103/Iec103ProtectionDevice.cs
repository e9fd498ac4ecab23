/*
 * Simulates an IEC 60870-5-103 protection device that answers primary-station frames. The
 * constructor validates the definition and copies its points into a dictionary keyed by function
 * type and information number. Process decodes a frame, filters by link and common address, and
 * handles link resets, status requests, general interrogation (ASDU 7) and general commands (ASDU
 * 20). When a request repeats the frame count bit, Process replays the stored reply. Emit builds a
 * spontaneous event for one point. Points and link state are read and changed only under one lock.
 */
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Iec103;

public sealed class Iec103ProtectionDevice
{
    private readonly Iec103DeviceDefinition _definition;
    private readonly Dictionary<int, Iec103PointDefinition> _points;
    /// <summary>
    /// FCB of the last recorded request: null after reset function 0, false after reset function 7.
    /// </summary>
    private bool? _lastFcb;
    /// <summary>
    /// Raw bytes and reply of the last request sent with FCV set; a repeated FCB with identical
    /// bytes gets this reply back without executing again.
    /// </summary>
    private byte[]? _lastRequest;
    private Iec103DeviceReply? _lastReply;
    /// <summary>
    /// Counts only accepted ASDU 20 commands; the count is reported in each reply and in Snapshot.
    /// </summary>
    private int _executions;
    private readonly object _gate = new();

    /// <summary>
    /// A null connection mode is accepted. Points are copied, so later changes to the definition's
    /// point objects do not reach the device, and two points with the same key throw.
    /// </summary>
    public Iec103ProtectionDevice(Iec103DeviceDefinition definition)
    {
        if (definition.ConnectionMode is not (null or "TCP" or "UDP" or "TCP_GATEWAY" or "UDP_GATEWAY"))
            throw new EngineException("SESSION_CONFIG_INVALID", "Unsupported IEC103 connection combination.");
        if (definition.LinkAddress is < 1 or > 254 || definition.CommonAddress is < 1 or > 254 ||
            definition.Points == null || definition.Points.Count is < 1 or > 1000 ||
            definition.Points.Any(point => point == null || point.FunctionType is < 0 or > 254 || point.InformationNumber is < 0 or > 255))
            throw new EngineException("SESSION_CONFIG_INVALID", "IEC103 requires valid link/common addresses and 1-1000 distinct points.");
        _definition = definition;
        _points = new Dictionary<int, Iec103PointDefinition>();
        foreach (var point in definition.Points)
        {
            if (!_points.TryAdd(Key(point.FunctionType, point.InformationNumber), new Iec103PointDefinition
            {
                FunctionType = point.FunctionType, InformationNumber = point.InformationNumber,
                Value = point.Value, Writable = point.Writable
            }))
                throw new EngineException("SESSION_CONFIG_INVALID", "IEC103 point address is duplicated.");
        }
    }

    public object Snapshot
    {
        get { lock (_gate) return new
        {
            ExecutionCount = _executions,
            Points = _points.Values.Select(point => new { point.FunctionType, point.InformationNumber, point.Value, point.Writable }).ToArray()
        }; }
    }

    /// <summary>
    /// Optionally sets the point's value first, then returns one event frame with cause 1 and
    /// supplementary 0; unknown points throw.
    /// </summary>
    public byte[] Emit(int function, int information, bool? value = null)
    {
        lock (_gate)
        {
            var point = _points.GetValueOrDefault(Key(function, information)) ?? throw new EngineException("IEC103_POINT_UNKNOWN", "Unknown protection point.");
            if (value.HasValue) point.Value = value.Value;
            return Event(point, 1, 0);
        }
    }

    public Iec103DeviceReply Process(byte[] bytes)
    {
        // Decoding runs before the lock, so a malformed frame throws without touching device
        // state.
        var frame = Iec103Codec.Decode(bytes);
        lock (_gate)
        {
            // A frame for another link address gets an empty reply rather than an error.
            if (frame.LinkAddress != _definition.LinkAddress) return new([], false, false, _executions);
            // Bit 0x40 is PRM, so frames from a secondary station are rejected.
            if ((frame.Control & 0x40) == 0)
                throw new EngineException("IEC103_DIRECTION_INVALID", "Device only executes primary station requests.");
            if (frame.Asdu.Length == 0)
            {
                // Fixed-length frames carry link functions: 0 and 7 are resets acknowledged with
                // function 0, and 9 returns link status with function 11.
                var function = frame.Control & 0x0f;
                if (function is 0 or 7)
                {
                    if ((frame.Control & 0x30) != 0) throw new EngineException("IEC103_RESET_FLAGS_INVALID", "Link reset requires FCB=0 and FCV=0.");
                    // Function 7 records FCB false, so the next confirmed request with FCB=0
                    // counts as a repeat and, with no stored reply, throws; after function 0
                    // either FCB value is accepted.
                    _lastFcb = (frame.Control & 0x0f) == 7 ? false : null;
                    _lastRequest = null;
                    _lastReply = null;
                    return new([Iec103Codec.Fixed(0, frame.LinkAddress)], false, false, _executions);
                }
                if ((frame.Control & 0x0f) == 9) return new([Iec103Codec.Fixed(11, frame.LinkAddress)], false, false, _executions);
                throw new EngineException("IEC103_LINK_FUNCTION_UNSUPPORTED", "Only link reset, FCB reset, status and ASDU 7/20 are supported.");
            }
            // Only function 3 with at least four ASDU bytes and a VSQ of 1 proceeds; index 3 holds
            // the common address.
            if ((frame.Control & 0x0f) != 3 || frame.Asdu.Length < 4 || frame.Asdu[1] != 1)
                throw new EngineException("IEC103_ASDU_UNSUPPORTED", "Requires confirmed user data and one non-sequential information object.");
            if (frame.Asdu[3] != _definition.CommonAddress) return new([], false, false, _executions);
            var fcb = (frame.Control & 0x20) != 0;
            // Only requests with FCV set are compared. An equal FCB means a retransmission:
            // identical bytes get the cached reply marked as a duplicate, and different bytes
            // throw without executing.
            if ((frame.Control & 0x10) != 0 && _lastFcb == fcb)
            {
                if (_lastReply == null) throw new EngineException("IEC103_FCB_INVALID", "First confirmed request after FCB reset must use FCB=1.");
                if (!bytes.SequenceEqual(_lastRequest!)) throw new EngineException("IEC103_FCB_CONFLICT", "FCB was reused with a different request; no device execution.");
                return _lastReply with { Executed = false, Duplicate = true };
            }
            var asdu = frame.Asdu;
            Iec103DeviceReply result;
            // General interrogation needs cause 9, function type 255 and information 0, with
            // asdu[6] as the scan number. The reply is an acknowledgement, one event per point
            // with cause 9, and an ASDU 8 termination with cause 10 carrying the same scan number;
            // nothing is executed.
            if (asdu[0] == 7 && asdu.Length == 7 && asdu[2] == 9 && asdu[4] == 255 && asdu[5] == 0)
            {
                List<byte[]> frames = [Iec103Codec.Fixed(0, frame.LinkAddress)];
                frames.AddRange(_points.Values.Select(point => Event(point, 9, asdu[6])));
                frames.Add(Iec103Codec.Variable(8, (byte)_definition.LinkAddress, [8, 1, 10, (byte)_definition.CommonAddress, 255, 0, asdu[6]]));
                result = new(frames, false, false, _executions, asdu[6]);
            }
            else if (asdu[0] == 20 && asdu.Length == 8 && asdu[2] == 20)
            {
                var point = _points.GetValueOrDefault(Key(asdu[4], asdu[5]));
                // A command is accepted only for a known writable point with DCO 1 or 2, and the
                // point's value becomes true for 2.
                var acknowledge = point is { Writable: true } && asdu[6] is 1 or 2;
                if (acknowledge)
                {
                    point!.Value = asdu[6] == 2;
                    _executions++;
                }
                // Unknown points get a placeholder so the negative acknowledgement, cause 21,
                // still names the addressed point.
                point ??= new Iec103PointDefinition { FunctionType = asdu[4], InformationNumber = asdu[5] };
                List<byte[]> frames = [Iec103Codec.Fixed(0, frame.LinkAddress), Event(point, acknowledge ? (byte)20 : (byte)21, asdu[7])];
                // Accepted commands also emit an event with cause 12; asdu[7] is the return
                // information identifier echoed in each event.
                if (acknowledge) frames.Add(Event(point, 12, asdu[7]));
                result = new(frames, acknowledge, false, _executions, asdu[7]);
            }
            else throw new EngineException("IEC103_ASDU_UNSUPPORTED", "Supported IEC103 subset: ASDU7/COT9 and ASDU20/COT20 with RII, plus ASDU1 time-tagged events and ASDU8 termination.");
            // Recorded only when FCV is set, so the repeat check compares against the last
            // confirmed request.
            if ((frame.Control & 0x10) != 0)
            {
                _lastFcb = fcb;
                _lastRequest = bytes.ToArray();
                _lastReply = result;
            }
            return result;
        }
    }

    /// <summary>
    /// Wraps an event ASDU for the point in a variable-length frame, timestamped with
    /// RuntimeClock.UtcNow.
    /// </summary>
    private byte[] Event(Iec103PointDefinition point, byte cause, byte supplementary) =>
        Iec103Codec.Variable(8, (byte)_definition.LinkAddress,
            Iec103Codec.Event((byte)_definition.CommonAddress, (byte)point.FunctionType, (byte)point.InformationNumber, point.Value, cause, supplementary, RuntimeClock.UtcNow));
    /// <summary>
    /// Puts the function type in the high byte and the information number in the low byte: function
    /// type 160 with information 16 gives 0xA010.
    /// </summary>
    private static int Key(int function, int information) => (function << 8) | information;
}
