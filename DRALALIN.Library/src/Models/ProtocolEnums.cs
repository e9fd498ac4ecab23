namespace DRALALIN.Models;

/// <summary>The numbers are those of the legacy v1 session files.</summary>
public enum ProtocolType
{
    Mqtt = 0,
    Tcp = 1,
    Udp = 2
}

public enum SessionState
{
    Disconnected,
    Connecting,
    Connected,
    Faulted
}

public enum MessageDirection
{
    Inbound,
    Outbound
}

/// <summary>The names are the match modes that AutoReplyDefinition accepts.</summary>
public enum AutoReplyMatchMode
{
    Any,
    TopicContains,
    PayloadContains,
    PayloadRegex
}
