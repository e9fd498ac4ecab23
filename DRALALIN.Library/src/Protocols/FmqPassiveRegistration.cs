/*
 * Builds the passive TCP registration frame from a checked clientId: its UTF-8 bytes sit between a
 * leading 0x7E, 0x80 pair and a closing 0x7E.
 */
using System.Text;

namespace DRALALIN.Protocols;

public static class FmqPassiveRegistration
{
    public static byte[] Encode(string? clientId)
    {
        var normalized = clientId?.Trim();
        if (string.IsNullOrEmpty(normalized) || normalized.Length > 128 ||
            normalized.Any(character => char.IsControl(character) || character == '~') ||
            normalized.Contains("${", StringComparison.Ordinal))
        {
            throw new Engine.EngineException("TCP_REGISTRATION_ID_INVALID",
                "被动 TCP 注册需要正式 clientId，不能含控制字符、7E 分隔符或未解析变量。");
        }

        byte[] payload = new UTF8Encoding(false, throwOnInvalidBytes: true).GetBytes(normalized);
        // The 128-character check above does not bound the byte count: 100 CJK characters pass it
        // but encode to 300 bytes and are rejected here.
        if (payload.Length > 128)
        {
            throw new Engine.EngineException("TCP_REGISTRATION_ID_INVALID",
                "clientId UTF8 编码不能超过 128 字节。");
        }

        const byte flag = 0x7E;
        const byte subject = 0x80;
        return [flag, subject, ..payload, flag];
    }
}
