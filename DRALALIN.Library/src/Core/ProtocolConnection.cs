/*
 * Protocol connections share one contract: connect, disconnect, send, subscribe and unsubscribe,
 * with StateChanged and MessageReceived events for what the link reports. The base class holds the
 * configuration and the last reported state, and subclasses can raise both events only through its
 * protected helpers. The factory picks the MQTT, TCP or UDP implementation from the
 * configuration's Protocol.
 */
using DRALALIN.Models;
using DRALALIN.Protocols;

namespace DRALALIN.Core;

public interface IProtocolConnection : IAsyncDisposable
{
    event EventHandler<ConnectionStateEventArgs>? StateChanged;
    event EventHandler<ProtocolMessageEventArgs>? MessageReceived;
    bool IsConnected { get; }
    Task ConnectAsync(CancellationToken token = default);
    Task DisconnectAsync();
    Task SendAsync(ProtocolSendRequest request, CancellationToken token = default);
    Task SubscribeAsync(string topic, int qos = 0, CancellationToken token = default);
    Task UnsubscribeAsync(string topic, int qos = 0, CancellationToken token = default);
}

/// <summary>
/// Shared state and events of the MQTT, TCP and UDP connections. IsConnected follows the last
/// state that the connection reported.
/// </summary>
public abstract class ProtocolConnectionBase : IProtocolConnection
{
    protected ProtocolConnectionBase(ConnectionConfig config) => Config = config;

    public event EventHandler<ConnectionStateEventArgs>? StateChanged;
    public event EventHandler<ProtocolMessageEventArgs>? MessageReceived;
    public ConnectionConfig Config { get; }
    /// <summary>
    /// Starts as Disconnected until a subclass reports a state.
    /// </summary>
    public SessionState State { get; private set; } = SessionState.Disconnected;
    public bool IsConnected => State == SessionState.Connected;

    public abstract Task ConnectAsync(CancellationToken token = default);
    public abstract Task DisconnectAsync();
    public abstract Task SendAsync(ProtocolSendRequest request, CancellationToken token = default);
    public abstract Task SubscribeAsync(string topic, int qos = 0, CancellationToken token = default);
    public abstract Task UnsubscribeAsync(string topic, int qos = 0, CancellationToken token = default);
    /// <summary>
    /// The default has nothing to release.
    /// </summary>
    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;

    protected void OnStateChanged(SessionState state, string message)
    {
        // State is set before handlers run, so a handler that reads IsConnected or State already
        // sees the new value.
        State = state;
        StateChanged?.Invoke(this, new ConnectionStateEventArgs(state, message));
    }

    /// <summary>
    /// Raises the event synchronously and returns a completed task, so awaiting it adds no delay.
    /// </summary>
    protected Task SetStateAsync(SessionState state, string message, CancellationToken token = default)
    {
        OnStateChanged(state, message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null topic or address becomes an empty string, and metadata entries with null values are
    /// dropped while null metadata stays null. The timestamp is taken in UTC when the event is
    /// raised.
    /// </summary>
    protected void OnMessage(byte[] payload, string? topicOrAddress, MessageDirection direction, Dictionary<string, object?>? metadata = null)
        => MessageReceived?.Invoke(this, new ProtocolMessageEventArgs(payload, topicOrAddress ?? string.Empty, direction, DateTime.UtcNow,
            metadata?.Where(item => item.Value is not null).ToDictionary(item => item.Key, item => item.Value!)));
}

public static class ProtocolConnectionFactory
{
    /// <summary>
    /// Any other protocol value throws ArgumentOutOfRangeException naming config.
    /// </summary>
    public static IProtocolConnection Create(ConnectionConfig config) => config.Protocol switch
    {
        ProtocolType.Mqtt => new MqttProtocolConnection(config),
        ProtocolType.Tcp => new TcpProtocolConnection(config),
        ProtocolType.Udp => new UdpProtocolConnection(config),
        _ => throw new ArgumentOutOfRangeException(nameof(config), config.Protocol, "Unknown protocol")
    };
}

/// <summary>The broker's answer to one publish, as sent back in a send receipt.</summary>
public sealed record MqttPublishConfirmation(
    int Qos,
    ushort? PacketIdentifier,
    bool IsSuccess,
    string ReasonCode,
    string AcknowledgementType,
    DateTimeOffset ConfirmedAt);
