/*
 * Self-test that runs the OTA path from start to end without touching the network. It builds a
 * command and sends it through the real parser. It downloads through a stub handler that returns
 * fixed bytes and checks that the hash and length match. It then builds a failure reply and checks
 * that its code is the integer 200. Any failed step throws, and success returns with nothing.
 * Because a handler is supplied, the client skips its socket connect callback.
 * ValidateEndpointAsync still runs, and the literal IP host lets it skip DNS.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DRALALIN.Engine;

public static class OtaDeviceCapabilityProbe
{
    public static async Task ProbeAsync(CancellationToken token)
    {
        // The expected hash is computed from the same bytes the stub serves, so a correct download
        // has to reproduce it.
        var bytes = Encoding.UTF8.GetBytes("dralalin-ota-capability-probe");
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Serialising and then parsing makes the probe go through the same checks as a received
        // frame. The key and topic match the configuration below, so matching against the bound
        // command would also succeed.
        var command = OtaUpgradeCommandParser.Parse(JsonSerializer.SerializeToUtf8Bytes(new
        {
            id = "Soldebex_ota_probe",
            method = OtaUpgradeCommandParser.InvokeMethod,
            @params = new { taskId = 1, version = "1.0", url = "https://8.8.8.8/firmware.bin" },
            sys = new { deviceKey = "Soldebex_ota", ext = new { commandTopic = "/Soldebex/Soldebex_ota/ota/downlink" } }
        }, DRALALINJson.Options));
        // The host and port allowlists cover the URL, whose https default port is 443. The
        // 1024-byte limit is above the probe payload, so neither the endpoint check nor the size
        // check rejects it.
        var configuration = new OtaDeviceConfiguration
        {
            ExpectedSha256 = sha256,
            CurrentVersion = "0.0",
            AllowedHosts = ["8.8.8.8"],
            AllowedPorts = [443],
            DeviceKey = "Soldebex_ota",
            CommandTopic = "/Soldebex/Soldebex_ota/ota/downlink",
            ReplyTopic = "/Soldebex/Soldebex_ota/ota/reply",
            MaxDownloadBytes = 1024,
            DownloadTimeoutMs = 1000
        };
        using var client = new OtaDownloadClient(new ProbeResponseHandler(bytes));
        var download = await client.DownloadAsync(command, configuration, token);
        if (download.Sha256 != sha256 || download.Bytes != bytes.Length)
            throw new InvalidOperationException("OTA probe did not prove the downloaded content hash.");
        // Only the shape of the reply is tested here. Status 4 and the error code are sample
        // values, and the check looks only at code.
        using var reply = JsonDocument.Parse(OtaUpgradeCommandParser.BuildReply(
            command,
            configuration,
            status: 4,
            progress: 0,
            errorCode: "OTA_DOWNLOAD_HASH_MISMATCH"));
        if (!reply.RootElement.TryGetProperty("code", out var code) ||
            code.ValueKind != JsonValueKind.Number ||
            !code.TryGetInt32(out var numericCode) ||
            numericCode != 200)
            throw new InvalidOperationException("OTA probe did not prove the integer reply code required by FMQ.");
    }

    /// <summary>
    /// Answers every request with 200 and the same bytes, whatever its URL or method, so the
    /// redirect path is not exercised.
    /// </summary>
    private sealed class ProbeResponseHandler(byte[] bytes) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
    }
}
