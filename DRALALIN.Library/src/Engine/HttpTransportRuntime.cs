/*
 * Checks an optional SHA-256 certificate pin on an HTTP session definition, and decides during a
 * TLS handshake whether a server certificate matches it. ValidateDefinition normalizes the stored
 * pin and returns its 32 raw bytes, which a caller passes to Accepts as the expected digest.
 * InvalidSessionRuntime handles a session whose saved definition could not be loaded. It enters
 * the faulted state when constructed and fails connect, send and execute with the stored error.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;

namespace DRALALIN.Engine;

internal static class HttpTlsCertificatePin
{
    internal static byte[]? ValidateDefinition(SessionDefinition definition)
    {
        // A blank or whitespace-only pin is cleared on the definition, and the null return tells
        // callers that no pinning applies.
        var normalized = definition.HttpTlsCertificateSha256?.Trim();
        if (string.IsNullOrEmpty(normalized))
        {
            definition.HttpTlsCertificateSha256 = null;
            return null;
        }
        if (definition.Protocol != "HTTP" || !definition.UseTls)
        {
            throw new EngineException(
                "HTTP_TLS_PIN_REQUIRES_HTTPS",
                "证书摘要仅适用于启用 HTTPS 的 HTTP 会话");
        }
        // Only a bare 64-digit hex string passes; a colon-separated fingerprint such as "AB:CD:…"
        // has the wrong length and is rejected.
        if (normalized.Length != 64 ||
            normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new EngineException(
                "HTTP_TLS_PIN_INVALID",
                "服务器证书 SHA-256 必须为64位十六进制，不含冒号");
        }
        // The definition keeps the uppercase text form, while the returned bytes are the 32-byte
        // digest that Accepts compares against.
        definition.HttpTlsCertificateSha256 = normalized.ToUpperInvariant();
        return Convert.FromHexString(normalized);
    }

    internal static bool Accepts(
        byte[] expected,
        System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? chain,
        SslPolicyErrors errors)
    {
        // Any error other than a chain error, such as a name mismatch or a missing certificate,
        // rejects the certificate even if its hash would match.
        if (certificate is null ||
            (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0)
        {
            return false;
        }
        using var certificate2 =
            new System.Security.Cryptography.X509Certificates.X509Certificate2(
                certificate);
        // Expired or not-yet-valid certificates are refused even when pinned; the NotAfter instant
        // itself already counts as expired.
        var now = DateTime.UtcNow;
        if (now < certificate2.NotBefore.ToUniversalTime() ||
            now >= certificate2.NotAfter.ToUniversalTime())
        {
            return false;
        }
        // The pin covers the whole DER-encoded certificate, not only its public key, so a reissued
        // certificate needs a new pin. FixedTimeEquals returns false when the lengths differ.
        var actual = System.Security.Cryptography.SHA256.HashData(
            certificate2.RawData);
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                expected,
                actual))
        {
            return false;
        }
        if (errors == SslPolicyErrors.None)
        {
            return true;
        }
        // With chain errors, the certificate is accepted only when every status is UntrustedRoot
        // or PartialChain. For example, a pinned self-signed certificate reporting UntrustedRoot
        // passes, while an empty status list or a flag such as Revoked rejects.
        return chain is not null &&
            chain.ChainStatus.Length > 0 &&
            chain.ChainStatus.All(status =>
                (status.Status &
                 ~(System.Security.Cryptography.X509Certificates
                       .X509ChainStatusFlags.UntrustedRoot |
                   System.Security.Cryptography.X509Certificates
                       .X509ChainStatusFlags.PartialChain)) == 0);
    }
}

internal sealed class InvalidSessionRuntime : SessionRuntimeBase
{
    private readonly string _errorCode;
    private readonly string _errorMessage;

    public InvalidSessionRuntime(
        SessionDefinition definition,
        EngineException error,
        TimeProvider timeProvider) : base(definition, timeProvider)
    {
        _errorCode = error.Code;
        _errorMessage =
            "保存的会话配置无法加载，请编辑并保存连接参数。" + error.Message;
        // The message prefixes the load error's text with a prompt to edit and re-save the
        // connection settings, and the state is faulted from construction.
        SetState("faulted", _errorCode, _errorMessage);
    }

    public override Task ConnectAsync(CancellationToken token = default)
    {
        // Cancellation is checked first in each override, so a cancelled token yields
        // OperationCanceledException rather than the configuration error.
        token.ThrowIfCancellationRequested();
        return Task.FromException(ConfigurationError());
    }

    public override Task DisconnectAsync(CancellationToken token = default)
    {
        // Disconnecting completes without error, unlike the other operations.
        token.ThrowIfCancellationRequested();
        return Task.CompletedTask;
    }

    protected override Task SendCoreAsync(
        SendMessageRequest request,
        byte[] payload,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromException(ConfigurationError());
    }

    public override Task<object> ExecuteAsync(
        string command,
        JsonElement parameters,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromException<object>(ConfigurationError());
    }

    private EngineException ConfigurationError() => new(
        _errorCode,
        _errorMessage);
}
