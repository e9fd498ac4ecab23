namespace DRALALIN.Protocols.Iec104;

/// <summary>
/// The type identifications of IEC 60870-5-104 that the outstation supports. Support is
/// Enum.IsDefined, so only these ids are declared.
/// </summary>
public enum Iec104TypeId : byte
{
    M_SP_NA_1 = 1,
    M_DP_NA_1 = 3,
    M_ME_NB_1 = 11,
    M_ME_NC_1 = 13,
    C_SC_NA_1 = 45,
    C_DC_NA_1 = 46,
    C_SE_NB_1 = 49,
    C_SE_NC_1 = 50,
    C_IC_NA_1 = 100,
    C_CS_NA_1 = 103
}

/// <summary>Cause of transmission (6 bits).</summary>
public enum Iec104Cause : byte
{
    Periodic = 1,
    Background = 2,
    Spontaneous = 3,
    Initialized = 4,
    Request = 5,
    Activation = 6,
    ActivationConfirmation = 7,
    Deactivation = 8,
    DeactivationConfirmation = 9,
    ActivationTermination = 10,
    InterrogatedByStation = 20,
    UnknownType = 44,
    UnknownCause = 45,
    UnknownCommonAddress = 46,
    UnknownInformationObjectAddress = 47
}

/// <summary>Quality descriptor bits; 0 is a good value.</summary>
[Flags]
public enum Iec104Quality : byte
{
    Good = 0,
    Overflow = 0x01,
    Blocked = 0x10,
    Substituted = 0x20,
    NotTopical = 0x40,
    Invalid = 0x80
}

/// <summary>U-frame control octet.</summary>
public enum Iec104UFunction : byte
{
    StartDataTransferActivation = 0x07,
    StartDataTransferConfirmation = 0x0B,
    StopDataTransferActivation = 0x13,
    StopDataTransferConfirmation = 0x23,
    TestFrameActivation = 0x43,
    TestFrameConfirmation = 0x83
}

public enum Iec104FrameType
{
    I,
    S,
    U
}

public enum Iec104DoublePointState : byte
{
    Intermediate = 0,
    Off = 1,
    On = 2,
    Indeterminate = 3
}

public enum Iec104FaultType
{
    Drop,
    Delay,
    Fragment,
    Disconnect,
    WrongSequence,
    DuplicateIFrame,
    WrongCommonAddress,
    WrongIoa,
    NegativeConfirmation,
    MalformedLength
}
