/*
 * Engine-side contract for a live session: connect, disconnect, send with or without a receipt,
 * and run named commands with JSON parameters, while SnapshotChanged and MessageReceived push
 * state changes and incoming messages to listeners.
 */
using System.Text.Json;

namespace DRALALIN.Engine;

/// <summary>One live session of any protocol, as the engine keeps it.</summary>
public interface ISessionRuntime : IAsyncDisposable
{
    SessionDefinition Definition { get; }
    SessionSnapshot Snapshot { get; }
    event EventHandler<SessionSnapshot>? SnapshotChanged;
    event EventHandler<RuntimeMessage>? MessageReceived;
    Task ConnectAsync(CancellationToken token = default);
    Task DisconnectAsync(CancellationToken token = default);
    Task SendAsync(SendMessageRequest request, CancellationToken token = default);
    Task<SendReceipt> SendWithReceiptAsync(SendMessageRequest request, CancellationToken token = default);
    Task<object?> ExecuteAsync(string command, JsonElement parameters, CancellationToken token = default);
}
