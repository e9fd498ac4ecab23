/*
 * Immutable shapes passed between protocol code and its listeners: a send request, a log entry for
 * one message, and event data for messages and connection state changes.
 */
using System;
using System.Collections.Generic;

namespace DRALALIN.Models;

public sealed record ProtocolSendRequest(string Topic, byte[] Payload, int Qos = 0, bool Retain = false, bool IsHex = false);

public sealed record MessageLog(
    string SessionId,
    string SessionName,
    string Protocol,
    DateTime Timestamp,
    MessageDirection Direction,
    int Size,
    string TopicOrAddress,
    string PayloadText,
    string PayloadHex);

public sealed class ProtocolMessageEventArgs : EventArgs
{
    public ProtocolMessageEventArgs(byte[] payload, string topicOrAddress, MessageDirection direction, DateTime timestamp, IReadOnlyDictionary<string, object>? metadata = null)
    {
        Payload = payload;
        TopicOrAddress = topicOrAddress;
        Direction = direction;
        Timestamp = timestamp;
        // A null argument gives an empty dictionary, never null. Otherwise the entries are copied
        // into a new dictionary, so later changes to the caller's dictionary do not show here.
        Metadata = metadata == null
            ? new Dictionary<string, object>()
            : new Dictionary<string, object>(metadata);
    }

    /// <summary>
    /// The payload array is kept as passed, not copied as Metadata is.
    /// </summary>
    public byte[] Payload { get; }
    public string TopicOrAddress { get; }
    public MessageDirection Direction { get; }
    public DateTime Timestamp { get; }
    public IReadOnlyDictionary<string, object> Metadata { get; }
}

public sealed record ConnectionStateEventArgs(SessionState State, string Message);
