using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;
internal static class CustomerOrderOutbox
{
    internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDistribution.ProfileDirectoryName, "Ausgang");

    internal static Guid SubmissionId(ProjectState state)
    {
        // Clears paths, timestamps, library, photo objects and object sources so the same design
        // yields the same ID regardless of machine, folder or when it was drawn.
        var anonymous = state with { Library = [], PhotoObjects = null, Boards = [.. state.Boards.Select(board => board with { PhotoEditPath = null, LastImageDirectory = null, CreationTimeMilliseconds = 0, CreationTimeCompleted = false, DesktopFolderReady = true, Objects = [.. board.Objects.Select(item => item with { Object = item.Object with { Source = "", Reference = null } })] })] };
        anonymous = anonymous with { CustomerDetails = state.CustomerDetails is null ? null : state.CustomerDetails with { ProjectBaseDirectory = "" } };
        // The first 16 bytes of the SHA-256 digest become the GUID, so identical anonymised
        // projects always map to one submission ID.
        var hash = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(anonymous));
        return new Guid(hash.AsSpan(0, 16));
    }

    internal static async Task<Transfer> TrySend(string encryptedOrder, Guid submissionId, System.Net.Http.HttpRequestMessage? authorizedRequest = null)
    {
        if (AppDistribution.IsCustomerTest) return new Transfer(false, "Kundentest: Passwortprüfung erfolgreich. PDF, Boarddatei und verschlüsselter Auftrag wurden lokal vorbereitet; es wurde nichts online übertragen. Das Board bleibt geöffnet.");
        var path = Path.Combine(DirectoryPath, submissionId.ToString("N") + ".upload-url.dpapi");
        if (authorizedRequest is null && !File.Exists(path)) return new Transfer(false, "Noch nicht gesendet: Der Onlinezugang ist noch nicht eingerichtet. Der verschlüsselte Auftrag bleibt im Ausgang; das Board bleibt geöffnet.");
        // The stored upload link is decrypted for the current user only when no pre-authorised
        // request is passed; otherwise the secret stays empty.
        byte[] secret = authorizedRequest is null ? ManufacturingIdentity.UnprotectForUser(await File.ReadAllBytesAsync(path)) : [];
        try
        {
            // Only an absolute HTTPS link without embedded credentials is accepted; anything else
            // aborts before a connection is opened.
            if (!Uri.TryCreate(authorizedRequest?.RequestUri?.AbsoluteUri ?? System.Text.Encoding.UTF8.GetString(secret), UriKind.Absolute, out var endpoint) || endpoint.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(endpoint.UserInfo)) throw new InvalidDataException("Der geschützte Uploadlink ist ungültig.");
            // Redirects are not followed, so the order is only ever posted to the validated
            // endpoint.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
            using var input = File.OpenRead(encryptedOrder);
            using var content = new StreamContent(input);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.torsalor.order");
            using var request = authorizedRequest ?? new System.Net.Http.HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = content;
            // The idempotency key equals the submission ID, letting the service recognise a
            // repeated upload of the same order instead of creating a second one.
            request.Headers.Add("Idempotency-Key", submissionId.ToString("N"));
            using var response = await client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return new Transfer(false, "Noch nicht gesendet: Der Empfangsdienst hat den Auftrag nicht bestätigt. Der verschlüsselte Auftrag bleibt im Ausgang.");
            var stream = await response.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            // Reading one character past 16,384 detects an oversized receipt: a full 16,385-char
            // read means the body exceeded the limit.
            var buffer = new char[16_385]; int length = await reader.ReadBlockAsync(buffer); if (length > 16_384) throw new InvalidDataException("Ungültige Empfangsbestätigung.");
            var receipt = JsonSerializer.Deserialize<Receipt>(new string(buffer, 0, length), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Without an accepted receipt carrying a non-blank order ID of at most 120 characters,
            // the order counts as unsent and stays in the outbox.
            if (receipt is null || !receipt.Accepted || string.IsNullOrWhiteSpace(receipt.OrderId) || receipt.OrderId.Length > 120) return new Transfer(false, "Noch nicht gesendet: Eine eindeutige Auftragsbestätigung fehlt. Der verschlüsselte Auftrag bleibt im Ausgang.");
            // The confirmation is written next to the encrypted order with a ".empfangen.json"
            // extension, recording submission, order ID and UTC receipt time.
            await File.WriteAllTextAsync(Path.ChangeExtension(encryptedOrder, ".empfangen.json"), JsonSerializer.Serialize(new { Submission = submissionId, receipt.OrderId, ReceivedAt = DateTimeOffset.UtcNow })); return new Transfer(true, "TorsaLor hat den Auftrag bestätigt · Auftragskennung " + receipt.OrderId);
        }
        catch (Exception exception) when (exception is System.Net.Http.HttpRequestException or TaskCanceledException or JsonException)
        {
            return new Transfer(false, "Noch nicht gesendet: Die Onlineübertragung konnte nicht bestätigt werden. Der verschlüsselte Auftrag bleibt im Ausgang.");
        }
        finally { CryptographicOperations.ZeroMemory(secret); }
    }
    internal sealed record Receipt(bool Accepted, string OrderId);
    internal sealed record Transfer(bool Sent, string Message);
}
