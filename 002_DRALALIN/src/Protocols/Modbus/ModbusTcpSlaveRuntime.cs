// PLACEHOLDER: to be written (issue 4).
using System.Text.Json;
using DRALALIN.Engine;

namespace DRALALIN.Protocols.Modbus;

public sealed class ModbusTcpSlaveRuntime : SessionRuntimeBase, IModbusThingModelRuntime
{
    public ModbusTcpSlaveRuntime(SessionDefinition definition) : this(definition, RuntimeClock.System) { }
    internal ModbusTcpSlaveRuntime(SessionDefinition definition, TimeProvider timeProvider) : base(definition, timeProvider) { }
    public IReadOnlyList<ModbusThingModelSnapshot> GetThingModels() => throw new NotImplementedException();
    public void ReloadThingModels(IReadOnlyList<ModbusThingModelDefinition> models) => throw new NotImplementedException();
    public void SetThingModelValue(string identifier, JsonElement value) => throw new NotImplementedException();
    public override Task ConnectAsync(CancellationToken token = default) => throw new NotImplementedException();
    public override Task DisconnectAsync(CancellationToken token = default) => throw new NotImplementedException();
    protected override Task SendCoreAsync(SendMessageRequest request, byte[] payload, CancellationToken token) => throw new NotImplementedException();
}
