using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

internal static class CustomerAccessAdministration
{
    internal sealed record Connection(string Endpoint, string Token);

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ShadowBoardDesigner", "CustomerAccess", "admin-server.dpapi");

    internal static async Task<Connection?> Load()
    {
        AppDistribution.RequireManufacturing();
        if (!File.Exists(SettingsPath)) return null;
        // Decryption and parsing run off the calling thread; the decrypted JSON bytes are wiped
        // even if parsing throws.
        return await Task.Run(() =>
        {
            byte[] bytes = ManufacturingIdentity.UnprotectForUser(File.ReadAllBytes(SettingsPath));
            try { return JsonSerializer.Deserialize<Connection>(bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        });
    }

    internal static async Task Save(Connection settings)
    {
        AppDistribution.RequireManufacturing();
        Validate(settings);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(settings);
        try
        {
            byte[] protectedBytes = await Task.Run(() => ManufacturingIdentity.ProtectForUser(json));
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Unique temporary name so concurrent saves do not write into each other's file.
            string temporary = SettingsPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporary, protectedBytes);
                // Replacing the settings file in one move means a crash never leaves a
                // half-written file in its place.
                File.Move(temporary, SettingsPath, true);
            }
            finally { File.Delete(temporary); }
        }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    internal static async Task<Reply> Execute(Connection settings, string operation,
        string order, string email, bool permanent, string codeId, CancellationToken cancellation)
    {
        AppDistribution.RequireManufacturing();
        Uri endpoint = Validate(settings);
        // Every operation except revokeCode needs the main order number exactly, without a board
        // suffix and without surrounding spaces.
        if (operation != "revokeCode" && CustomerOrderAccess.BaseOrder(order) != order.Trim())
            throw new ArgumentException("Hauptauftragsnummer ohne Board-Erweiterung eingeben.");
        if ((operation == "issue" || operation == "openOrder") && !EmailAddressValidation.IsPlausible(email))
            throw new ArgumentException("Gültige Kunden-E-Mail eingeben.");
        // Redirects are refused so the bearer token is only ever sent to the configured HTTPS
        // address.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(
                new { operation, order = order.Trim(), email = email.Trim(), permanent, codeId })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.Token);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
        // One byte more than the accepted 8192 bytes: filling the buffer completely means the
        // reply was too large.
        byte[] bytes = new byte[8193];
        int length = 0;
        while (length < bytes.Length)
        {
            int read = await stream.ReadAsync(bytes.AsMemory(length), cancellation);
            if (read == 0) break;
            length += read;
        }
        if (length == bytes.Length) throw new InvalidDataException("Antwort der Codeverwaltung zu groß.");
        var reply = JsonSerializer.Deserialize<Reply>(bytes.AsSpan(0, length),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Prefers the server's own error text; a non-success status or a reply without Success
        // fails either way.
        if (!response.IsSuccessStatusCode || reply is null || !reply.Success)
            throw new InvalidOperationException(reply?.Error
                ?? "Codeverwaltung ist noch nicht eingerichtet oder hat den Vorgang abgelehnt.");
        return reply;
    }

    private static Uri Validate(Connection settings)
    {
        // Only absolute HTTPS addresses without user info are accepted, plus a token of at least
        // 40 non-whitespace characters.
        if (!Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out Uri? endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(endpoint.UserInfo)
            || settings.Token.Length < 40 || settings.Token.Any(char.IsWhiteSpace))
            throw new ArgumentException("HTTPS-Adresse der Codeverwaltung und gültigen Administratorzugang eingeben.");
        return endpoint;
    }

    internal sealed record Reply(bool Success, string? Code, string? CodeId,
        string? Message, string? Error);
}
