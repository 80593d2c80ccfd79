using System.Net.Http;
using System.Reflection;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;
internal static class CustomerProgramUpdates
{
    /// <summary>
    /// Falls back to 0 when the assembly has no parsable build metadata, so any published build
    /// above 0 counts as newer.
    /// </summary>
    internal static long Build => long.TryParse(typeof(CustomerProgramUpdates).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attribute => attribute.Key == "TorsaLorBuildId")?.Value, out var build) ? build : 0;
    internal static async Task<Release?> Check(CancellationToken cancellation)
    {
        if (!AppDistribution.IsCustomerTest) return null;
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
        using var response = await client.GetAsync("https://www.torsalor.example/downloads/torsalor-creator/kundentest/updates.json", HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        // Reads at most 32,769 bytes; filling the buffer entirely means the response exceeds the
        // 32,768-byte limit.
        var buffer = new byte[32_769]; int length = 0; while (length < buffer.Length) { int read = await stream.ReadAsync(buffer.AsMemory(length), cancellation); if (read == 0) break; length += read; }
        if (length == buffer.Length) throw new InvalidOperationException("Updateinformationen sind zu groß.");
        var release = JsonSerializer.Deserialize<Release>(buffer.AsSpan(0, length), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Rejects the release unless channel, positive build, bounded text lengths, a 64-digit hex
        // hash and an HTTPS download link on the vendor host without credentials all check out.
        if (release is not { Channel: "customer-test", Build: > 0, Version: { Length: > 0 and <= 120 }, Notes: { Length: > 0 and <= 8000 }, Sha256.Length: 64 } || !release.Sha256.All(char.IsAsciiHexDigit) || !Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host is not ("www.torsalor.example" or "torsalor.example") || !string.IsNullOrEmpty(uri.UserInfo)) throw new InvalidOperationException("Updateinformationen sind ungültig.");
        // Only a strictly higher build number is offered as an update.
        return release.Build > Build ? release : null;
    }
    internal sealed record Release(long Build, string Channel, string Version, string DownloadUrl, string Sha256, string Notes);
}
