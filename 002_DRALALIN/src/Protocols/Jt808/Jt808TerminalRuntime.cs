// PLACEHOLDER: to be written (issue 4).
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Jt808;

public sealed class Jt808TerminalRuntime : SessionRuntimeBase
{
    public Jt808TerminalRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }
    internal Jt808TerminalRuntime(SessionDefinition definition, TimeProvider timeProvider) : base(definition, timeProvider) { }
    public override Task ConnectAsync(CancellationToken token = default) => throw new NotImplementedException();
    public override Task DisconnectAsync(CancellationToken token = default) => throw new NotImplementedException();
    protected override Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token) => throw new NotImplementedException();
}
