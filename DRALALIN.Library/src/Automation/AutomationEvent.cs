/*
 * Immutable event record holding an event name, session id and payload.
 */
namespace DRALALIN.Automation;

public sealed record AutomationEvent(string Event, string SessionId, object Data);
