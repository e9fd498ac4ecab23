/*
 * Encrypts secret strings with Windows DPAPI, scoped to the current user, and marks the Base64
 * result with a prefix. Protect skips text that already has the prefix, and Unprotect returns text
 * without it unchanged. Unprotect tries each entropy in turn and returns null if none of them
 * decrypts.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DRALALIN.Infrastructure;

public static class SecretProtector
{
    // v2.4 起改名 DRALALIN;v2.3 及之前叫 LinkPilot
    // 解密时按当前 Entropy 失败则回落到 LegacyEntropy,确保老用户密码能读出来
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DRALALIN.SessionCredential.v1");
    private static readonly byte[] LegacyEntropy = Encoding.UTF8.GetBytes("LinkPilot.SessionCredential.v1");
    private const string Prefix = "dpapi:";

    public static string Protect(string value)
    {
        // Empty input and already-prefixed input are returned as they are, so calling Protect
        // twice does not encrypt twice.
        if (string.IsNullOrEmpty(value) || value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return value;
        }

        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(data);
    }

    public static string? Unprotect(string value)
    {
        // Text without the prefix counts as plaintext: a stored "abc" comes back as "abc".
        if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return value;
        }

        // 想要 Entropy 失败时换 legacy 再试一次,兼容旧用户的加密密码
        foreach (var ent in new[] { Entropy, LegacyEntropy })
        {
            try
            {
                var raw = value[Prefix.Length..];
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(raw), ent, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException)
            {
                continue;
            }
        }
        // Reached only when every entropy throws CryptographicException, so callers must handle
        // null.
        return null;
    }
}
