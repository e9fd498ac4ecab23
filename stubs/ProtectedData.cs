// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws on Linux.
// Only the members SecretProtector calls. CurrentUser scope: AES-GCM with a random 256-bit key
// kept in a file readable by the current user only; the entropy is bound as associated data, so
// a wrong entropy fails with CryptographicException as DPAPI does.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var cipher = new byte[userData.Length];
        var tag = new byte[TagSize];
        using var aes = new AesGcm(LoadKey(), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] LoadKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ProtectedData");
        var path = Path.Combine(directory, Environment.UserName + ".key");
        lock (KeyGate)
        {
            if (File.Exists(path)) return File.ReadAllBytes(path);
            Directory.CreateDirectory(directory);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(path, key);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return key;
        }
    }
}
