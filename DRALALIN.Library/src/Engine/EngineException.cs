/*
 * Exception that carries a machine-readable error code and a flag saying whether a retry may
 * succeed.
 */
namespace DRALALIN.Engine;

public sealed class EngineException : Exception
{
    public EngineException(string code, string message, bool retryable = false, Exception? inner = null)
        : base(message, inner) { Code = code; Retryable = retryable; }
    public string Code { get; }
    public bool Retryable { get; }
}
