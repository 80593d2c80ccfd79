using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Connects the secure customer upload channel to manufacturing records. Downloads are
/// verified byte-for-byte before they are saved locally.
/// </summary>
static class CustomerOrderInbox
{
    static Uri Endpoint(CustomerAccessAdministration.Connection connection)
    {
        // Only absolute HTTPS addresses without user info and tokens of at least 40 characters are
        // accepted.
        if (!Uri.TryCreate(connection.Endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
          !string.IsNullOrEmpty(uri.UserInfo) || connection.Token.Length < 40)
            throw new InvalidOperationException("Bitte zuerst die geschützte Verbindung unter Freischaltcodes einrichten.");
        return new Uri(uri, "inbox.php");
    }

    static HttpRequestMessage Request(CustomerAccessAdministration.Connection connection, object body) => new(
        HttpMethod.Post, Endpoint(connection)){
        Content = JsonContent.Create(body),
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", connection.Token) }
    };

    /// <summary>
    /// The Id must be 32 lowercase hex characters, the checksum 64 hex characters in either case,
    /// and the size from 1 byte up to 2 GiB (2_147_483_648). The order number must already be its
    /// own base order, so no suffixed number reaches the folder name.
    /// </summary>
    internal static bool Valid(Entry entry) => Regex.IsMatch(entry.Id ?? "", @"\A[a-f0-9]{32}\z") &&
      Regex.IsMatch(entry.Sha256 ?? "", @"\A[a-f0-9]{64}\z", RegexOptions.IgnoreCase) &&
      entry.Size is > 0 and <= 2_147_483_648 &&
      CustomerOrderAccess.BaseOrder(entry.OrderNumber) == entry.OrderNumber;

    /// <summary>Lists all uploads through the bounded cursor API.</summary>
    internal static async Task<IReadOnlyList<Entry>> List(CustomerAccessAdministration.Connection connection,
      CancellationToken cancellation)
    {
        AppDistribution.RequireManufacturing();
        // Redirects are refused so the bearer token and request body go only to the checked HTTPS
        // endpoint.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        var result = new List<Entry>();
        var seen = new HashSet<string>();
        string? after = "";
        do
        {
            using var request = Request(connection, new { action = "list", after });
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(cancellation);
            using var body = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int count;
            while ((count = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                // The whole page is buffered, so it is capped at 256 KiB before parsing; a larger
                // list page fails rather than growing memory.
                if (body.Length + count > 256 * 1024) throw new InvalidDataException("Eingangsliste ist zu groß.");
                body.Write(buffer, 0, count);
            }
            var page = JsonSerializer.Deserialize<Page>(body.ToArray(), new JsonSerializerOptions {
                PropertyNameCaseInsensitive = true
            });
            if (page?.Entries == null || page.Entries.Length > 100 || page.Entries.Any(entry =>
              entry == null || !Valid(entry))) throw new InvalidDataException("Ungültige Eingangsliste.");
            // Entries repeated across pages are kept once, by Id, in order of first appearance.
            foreach (var entry in page.Entries)
                if (seen.Add(entry.Id)) result.Add(entry);
            if (result.Count > 10_000) throw new InvalidDataException("Zu viele Eingänge. Bitte die Onlineablage prüfen.");
            // The cursor must be 32 lowercase hex characters and sort strictly after the previous
            // one, so a repeated or backward cursor fails instead of looping forever. The first
            // page starts from an empty cursor, which every valid cursor sorts after.
            if (page.Next != null && (!Regex.IsMatch(page.Next, @"\A[a-f0-9]{32}\z") ||
              string.CompareOrdinal(page.Next, after) <= 0)) throw new InvalidDataException("Ungültige Fortsetzung der Eingangsliste.");
            after = page.Next;
        } while (after != null);
        // ReceivedUtc is sorted as a string, so the newest-first order holds only while every
        // value uses the same sortable text format.
        return result.OrderByDescending(entry => entry.ReceivedUtc).ToArray();
    }

    /// <summary>Downloads one upload and fully verifies it before saving it locally.</summary>
    internal static async Task<string> Download(CustomerAccessAdministration.Connection connection,
      Entry entry, string root, IProgress<string> progress, CancellationToken cancellation)
    {
        AppDistribution.RequireManufacturing();
        if (!Valid(entry)) throw new InvalidDataException("Ungültiger Eingang.");
        var orderFolder = Path.Combine(Path.GetFullPath(root), entry.OrderNumber);
        Directory.CreateDirectory(orderFolder);
        // A random name with FileMode.CreateNew means parallel downloads never share or overwrite
        // a temporary file.
        var temporary = Path.Combine(orderFolder, ".download-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            using var request = Request(connection, new { action = "download", id = entry.Id });
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length passes here; the byte count is still enforced while
            // reading.
            if (response.Content.Headers.ContentLength is { } announced &&
              announced != entry.Size) throw new InvalidDataException("Die Dateigröße hat sich geändert. Bitte Eingänge neu laden.");
            await using (var input = await response.Content.ReadAsStreamAsync(cancellation))
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
              FileShare.None, 64 * 1024, true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[64 * 1024];
                long received = 0;
                long reported = Environment.TickCount64;
                int count;
                while ((count = await input.ReadAsync(buffer, cancellation)) > 0)
                {
                    received += count;
                    // The receive stops as soon as it exceeds the announced size, before more is
                    // hashed or written.
                    if (received > entry.Size) throw new InvalidDataException("Empfang größer als angekündigt.");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                    // Progress is reported at most about every 250 ms. For example, 512 MiB of a 1
                    // GiB entry reads "50 %".
                    if (Environment.TickCount64 - reported > 250) {
                        progress.Report($"{entry.OrderNumber}: {100.0 * received / entry.Size:0} % heruntergeladen …");
                        reported = Environment.TickCount64;
                    }
                }
                // Size and checksum are compared only after the last byte, and the temporary file
                // is never handed on unless both match.
                if (received != entry.Size || !Convert.ToHexString(hash.GetHashAndReset())
                  .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Download unvollständig oder Prüfsumme abweichend. Keine Sicherung bestätigt.");
                await output.FlushAsync(cancellation);
                // Flush(true) also asks the operating system to write the file to disk before the
                // backup reads it.
                output.Flush(true);
            }
            progress.Report("Download geprüft; Boardpaket und Belege werden lokal gesichert …");
            return await Task.Run(() => CustomerOrderBackup.Save(temporary,
                root, entry, cancellation), cancellation);
        }
        finally { File.Delete(temporary); }
    }

    sealed record Page(Entry[] Entries, string? Next);

    /// <summary>Public metadata shown for one available upload.</summary>
    internal sealed record Entry(string Id, string OrderNumber, string Email, string ReceivedUtc,
      long Size, string Sha256)
    {
        public override string ToString() => $"{OrderNumber} · {Email} · {ReceivedUtc} · {Size / 1_048_576.0:0.0} MB";
    }
}
