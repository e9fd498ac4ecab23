namespace DRALALIN.Protocols.Dlt645;

/// <summary>The data-identifier length of each edition comes from Dlt645ProtocolVersionExtensions.</summary>
public enum Dlt645ProtocolVersion
{
    Dlt645_1997,
    Dlt645_2007
}

/// <summary>The control code of each operation and edition is fixed in Dlt645Codec.</summary>
public enum Dlt645Operation
{
    ReadData,
    ReadNext,
    ReadAddress,
    WriteData,
    Unsupported
}

public enum Dlt645FaultType
{
    Drop,
    Delay,
    BadChecksum,
    WrongAddress,
    Fragment,
    Abnormal
}
