/*
 * Exception for DL/T 645 errors that pairs the message with a stable Code string such as
 * "DLT645_VALUE_HEX_INVALID".
 */
namespace DRALALIN.Protocols.Dlt645;

public sealed class Dlt645FrameException : Exception
{
    public Dlt645FrameException(string code, string message) : base(message)
    {
        Code = code;
    }

    public Dlt645FrameException(string code, string message, Exception inner) : base(message, inner)
    {
        Code = code;
    }

    public string Code { get; }
}
