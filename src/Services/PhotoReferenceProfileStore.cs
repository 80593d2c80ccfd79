using System.Text.Json;
using System.IO;
using System.Security.Cryptography;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace ShadowBoardDesigner.Services;

/// <summary>Benutzerbezogene Maßstandards für Leuchtflächen je Kunde.</summary>
internal sealed class PhotoReferenceProfileStore
{
    /// <summary>
    /// Lengths and depths are in millimetres; both must be finite and within (0, 10000] to be
    /// stored or loaded.
    /// </summary>
    internal sealed record Entry(double LengthMm, double DepthMm)
    {
        internal bool IsValid => double.IsFinite(LengthMm) && LengthMm is > 0 and <= 10000
            && double.IsFinite(DepthMm) && DepthMm is > 0 and <= 10000;
    }
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppDistribution.ProfileDirectoryName,
        "light-area-profiles.dat");
    /// <summary>
    /// Serialises load and save so a concurrent save cannot overwrite another's dictionary copy.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, Entry>? _profiles;

    /// <summary>
    /// Company, contact and email are trimmed, NFKC-normalised and upper-cased before hashing, so
    /// case and compatibility-form differences map to the same key; the file holds only the hex
    /// SHA-256, never the names.
    /// </summary>
    internal static string Key(CustomerProjectDetails details) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", 
            new[] { details.Company, details.Contact, details.Email }.Select(value => value.Trim()
                .Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant())))));

    internal async Task<Entry?> Read(string key)
    {
        await _gate.WaitAsync();
        try { await Load(); return _profiles!.TryGetValue(key, out var entry) ? entry : null; }
        finally { _gate.Release(); }
    }

    internal async Task Save(string key, Entry entry)
    {
        if (!entry.IsValid)
            throw new ArgumentException("Bitte positive Leuchtflächenmaße bis 10000 mm eingeben.");
        await _gate.WaitAsync();
        try
        {
            await Load();
            // Writing to a unique temporary file and then moving it over the target keeps the old
            // file intact if encryption or writing fails.
            var temporaryPath = $"{_path}.{Guid.NewGuid():N}.tmp";
            try
            {
                // The cached dictionary is replaced only after the move succeeds, so a failed save
                // leaves memory and disk in agreement.
                var profiles = new Dictionary<string, Entry>(_profiles!) { [key] = entry };
                var protectedJson = await new DataProtectionProvider("LOCAL=user")
                    .ProtectAsync(CryptographicBuffer.ConvertStringToBinary(
                        JsonSerializer.Serialize(profiles), BinaryStringEncoding.Utf8));
                CryptographicBuffer.CopyToByteArray(protectedJson, out var bytes);
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                await File.WriteAllBytesAsync(temporaryPath, bytes);
                File.Move(temporaryPath, _path, true);
                _profiles = profiles;
            }
            finally
            {
                // After a successful move the temporary file no longer exists; a leftover one is
                // only logged, not rethrown.
                try { File.Delete(temporaryPath); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { System.Diagnostics.Trace.TraceWarning("Temporärer Leuchtflächenstandard konnte nicht entfernt werden ({0}).", ex.GetType().Name); }
            }
        }
        finally { _gate.Release(); }
    }

    private async Task Load()
    {
        if (_profiles is not null) return;
        if (!File.Exists(_path)) { _profiles = new(); return; }
        var protectedBytes = await File.ReadAllBytesAsync(_path);
        // Unprotecting needs no descriptor because the protected data carries it.
        var provider = new DataProtectionProvider();
        var unprotected = await provider.UnprotectAsync(
            CryptographicBuffer.CreateFromByteArray(protectedBytes));
        var text = CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotected);
        var profiles = JsonSerializer.Deserialize<Dictionary<string, Entry>>(text) ?? new();
        // Invalid or null entries are dropped silently rather than failing the whole load.
        _profiles = profiles.Where(pair => pair.Value?.IsValid == true).ToDictionary();
    }
}
