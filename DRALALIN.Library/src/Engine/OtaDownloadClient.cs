/*
 * Downloads an OTA image while limiting where it may come from, and checks its SHA-256 as it
 * streams. The default handler turns off automatic redirects and proxies and connects through
 * ConnectPublicAsync. DownloadAsync follows redirects itself and checks every hop against the
 * allowlists and the public-address rule before requesting it. It enforces maxDownloadBytes on
 * both the declared length and the bytes actually read. It compares the digest with expectedSha256
 * using a fixed-time comparison. One timeout covers the whole call. A cancellation becomes
 * OTA_DOWNLOAD_TIMEOUT only when the timeout fired and the caller's own token did not.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace DRALALIN.Engine;

public sealed class OtaDownloadClient : IDisposable
{
    private readonly HttpClient _client;

    /// <summary>
    /// An injected handler is wrapped with disposeHandler false, so the caller still owns it and
    /// disposing this client leaves it alive.
    /// </summary>
    public OtaDownloadClient(HttpMessageHandler? handler = null)
    {
        _client = handler is null
            ? new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                ConnectCallback = ConnectPublicAsync
            }, disposeHandler: true)
            : new HttpClient(handler, disposeHandler: false);
    }

    public async Task<OtaDownloadResult> DownloadAsync(
        OtaUpgradeCommand command,
        OtaDeviceConfiguration configuration,
        CancellationToken token)
    {
        configuration.Validate();
        var current = command.Url;
        // The linked source spans every redirect hop and the body read, so the limit applies to
        // the whole download rather than to each request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(configuration.DownloadTimeoutMs);
        try
        {
            var redirects = 0;
            // The first request plus three followed redirects makes four requests at most. A
            // redirect answer to the fourth request finds redirects equal to 3 and throws.
            while (redirects <= 3)
            {
                await ValidateEndpointAsync(current, configuration, timeout.Token);
                // Reading only the headers first lets the size check run before the body is pulled
                // in.
                using var response = await _client.GetAsync(
                    current,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token);
                if (IsRedirect(response.StatusCode))
                {
                    if (redirects++ == 3 || response.Headers.Location is null)
                        throw new EngineException("OTA_REDIRECT_REJECTED", "OTA download redirect limit exceeded.");
                    current = response.Headers.Location.IsAbsoluteUri
                        ? response.Headers.Location
                        : new Uri(current, response.Headers.Location);
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw new EngineException("OTA_DOWNLOAD_FAILED", $"OTA download returned HTTP {(int)response.StatusCode}.");
                // A missing Content-Length is allowed, and the read loop below still enforces the
                // limit.
                if (response.Content.Headers.ContentLength is { } declared &&
                    declared > configuration.MaxDownloadBytes)
                    throw new EngineException("OTA_DOWNLOAD_TOO_LARGE", "OTA download exceeds maxDownloadBytes.");

                await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[32 * 1024];
                long total = 0;
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, timeout.Token);
                    if (read == 0) break;
                    // The limit is checked after each chunk is added, so reading stops on the
                    // first chunk that goes past maxDownloadBytes. An overflow would raise
                    // OverflowException.
                    total = checked(total + read);
                    if (total > configuration.MaxDownloadBytes)
                        throw new EngineException("OTA_DOWNLOAD_TOO_LARGE", "OTA download exceeds maxDownloadBytes.");
                    hash.AppendData(buffer, 0, read);
                }
                // ExpectedSha256 is decoded as hex. FixedTimeEquals returns false when the two
                // byte arrays differ in length.
                var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                var actual = Convert.FromHexString(digest);
                var expected = Convert.FromHexString(configuration.ExpectedSha256);
                if (!CryptographicOperations.FixedTimeEquals(actual, expected))
                    throw new EngineException("OTA_DOWNLOAD_HASH_MISMATCH", "OTA download SHA-256 does not match expectedSha256.");
                return new OtaDownloadResult(digest, total);
            }
            throw new EngineException("OTA_REDIRECT_REJECTED", "OTA download redirect limit exceeded.");
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !token.IsCancellationRequested)
        {
            // The filter lets a cancellation from the caller's own token pass through unchanged.
            throw new EngineException("OTA_DOWNLOAD_TIMEOUT", "OTA download exceeded downloadTimeoutMs.");
        }
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Covers 301, 302, 303, 307 and 308. Other 3xx codes are not success codes, so they end as
    /// OTA_DOWNLOAD_FAILED.
    /// </summary>
    private static bool IsRedirect(HttpStatusCode status) =>
        status is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.RedirectMethod or
            HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect;

    /// <summary>
    /// The host is matched without regard to case. The port is Uri.Port, which is 443 or 80 when
    /// the URL leaves it out. A literal IP is judged directly. A name must resolve to at least one
    /// address, and every address it resolves to must be public.
    /// </summary>
    private static async Task ValidateEndpointAsync(Uri url, OtaDeviceConfiguration configuration, CancellationToken token)
    {
        if ((url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(url.UserInfo) ||
            url.IsLoopback ||
            !configuration.AllowedHosts.Contains(url.Host, StringComparer.OrdinalIgnoreCase) ||
            !configuration.AllowedPorts.Contains(url.Port))
            throw new EngineException("OTA_ENDPOINT_REJECTED", "OTA download endpoint is outside this session's exact allowlist.");
        if (IPAddress.TryParse(url.Host, out var literal))
        {
            if (!IsPublicAddress(literal))
                throw new EngineException("OTA_ENDPOINT_REJECTED", "OTA download endpoint must be publicly routable.");
            return;
        }
        var addresses = await Dns.GetHostAddressesAsync(url.DnsSafeHost, token);
        if (addresses.Length == 0 || addresses.Any(address => !IsPublicAddress(address)))
            throw new EngineException("OTA_ENDPOINT_REJECTED", "OTA download host resolved to a non-public address.");
    }

    /// <summary>
    /// The name is resolved again at connect time and all addresses must be public. Only the first
    /// one is dialled. When connecting fails the socket is disposed; when it succeeds the returned
    /// stream owns it.
    /// </summary>
    private static async ValueTask<Stream> ConnectPublicAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        var endpoint = context.DnsEndPoint;
        var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, token);
        if (addresses.Length == 0 || addresses.Any(address => !IsPublicAddress(address)))
            throw new EngineException("OTA_ENDPOINT_REJECTED", "OTA download host resolved to a non-public address.");
        var address = addresses[0];
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), token);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    internal static bool IsPublicAddress(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv4MappedToIPv6) return IsPublicAddress(address.MapToIPv4());
            var value = address.GetAddressBytes();
            return !IPAddress.IsLoopback(address) &&
                !address.Equals(IPAddress.IPv6None) &&
                !address.IsIPv6LinkLocal &&
                !address.IsIPv6Multicast &&
                !address.IsIPv6SiteLocal &&
                (value[0] & 0xfe) != 0xfc; // unique-local fc00::/7
        }
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        return b[0] switch
        {
            0 or 10 or 127 => false,
            169 when b[1] == 254 => false,
            172 when b[1] >= 16 && b[1] <= 31 => false,
            192 when b[1] == 168 => false,
            >= 224 => false,
            _ => true
        };
    }
}
