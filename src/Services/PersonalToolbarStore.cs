using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace ShadowBoardDesigner.Services;

/// <summary>Stores custom-board and custom-photo actions for each customer locally on this Windows user profile.</summary>
internal sealed class PersonalToolbarStore
{
    /// <summary>
    /// One permit serialises loading and writing, so two saves cannot each start from a stale copy
    /// and overwrite each other.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppDistribution.ProfileDirectoryName, "personal-toolbars.dat");
    private Dictionary<string, string[]>? _profiles;
    // Common clipboard/mode actions remain visible to every customer.
    private static readonly HashSet<string> CommonCommands = new(["board/tag:Undo", "board/tag:Redo", "board/tag:Copy", "board/tag:Paste", "cad/switch"]);

    internal static bool IsGeneralCommand(string id)
    {
        if (CommonCommands.Contains(id))
        {
            return true;
        }
        // With no slash, LastIndexOf gives -1 and the whole id is used as the name.
        string name = id[(id.LastIndexOf('/') + 1)..];
        if (name.Equals("switch", StringComparison.OrdinalIgnoreCase) && id.StartsWith("cad/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return new ReadOnlySpan<string>(["tag:Undo", "tag:Redo", "tag:Copy", "tag:Paste", "text:Rückgängig", "text:Wiederherstellen", "text:Kopieren", "text:Einfügen", "name:CadModeSwitch"]).Contains(name, StringComparer.OrdinalIgnoreCase);
    }
    internal static string Key(CustomerProjectDetails details)
    {
        // The local key is intentionally the customer identity, not the file path, so the same customer keeps their adaptation after moving the app, changing the save location or creating new projects.
        var normalised = details.Contact.Trim().Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        // Only a hash of the contact is stored as the key, so "  ann@x " and "ANN@X" map to the
        // same 64-character hex key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalised)));
    }
    internal async Task<string[]?> Read(string key)
    {
        await _gate.WaitAsync();
        try
        {
            await Load();
            // A clone is returned so callers cannot alter the cached array without going through
            // Save.
            return _profiles!.TryGetValue(key, out var actions) ? (string[])actions.Clone() : null;
        }
        finally { _gate.Release(); }
    }
    internal async Task Save(string key, string[]? actions) => await Change(key, actions);
    internal async Task Forget(string key)
    {
        // Each call takes the gate separately, so another save can run between these removals.
        await Change(key, null);
        await Change(key + "/photo", null);
        await Change(key + "/floating-board", null);
        await Change(key + "/floating-photo", null);
    }
    private async Task Load()
    {
        // DPAPI protects the local file so shop customer data is not stored as plain JSON in the user profile.
        if (_profiles is not null) return;
        // A missing file means no customer has a saved layout yet, so an empty cache is kept and
        // no file is created until the first save.
        if (!File.Exists(_path)) { _profiles = new(); return; }
        try
        {
            var encryptedData = await File.ReadAllBytesAsync(_path);
            var encrypted = CryptographicBuffer.CreateFromByteArray(encryptedData);
            var provider = new DataProtectionProvider();
            var plain = await provider.UnprotectAsync(encrypted);
            var text = CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, plain);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, string[]>>(text) ?? new();
            // Null action lists become empty, and shared commands and duplicates are dropped, so
            // older files load into the same shape that Change writes.
            var cleaned = loaded.ToDictionary(pair => pair.Key, pair => (pair.Value ?? Array.Empty<string>()).Where(action => !IsGeneralCommand(action)).Distinct().ToArray());
            // A file that needed cleaning is rewritten at once; Write also sets _profiles, so both
            // branches leave the cache filled.
            if (loaded.Any(pair => pair.Value is null || !pair.Value.SequenceEqual(cleaned[pair.Key]))) await Write(cleaned);
            else _profiles = cleaned;
        }
        // A file that cannot be opened now (locked, brief I/O error) is left alone and the error
        // reaches the caller, so the next save cannot overwrite the other customers' layouts;
        // content that cannot be decrypted or parsed starts an empty cache.
        catch (Exception error) when (error is not (IOException or UnauthorizedAccessException)) { _profiles = new(); }
    }
    private async Task Change(string key, string[]? actions)
    {
        await _gate.WaitAsync();
        try
        {
            await Load();
            // Changes go into a copy, so if encryption or the file move throws, the cached
            // profiles still match the file on disk.
            var next = new Dictionary<string, string[]>(_profiles!);
            if (actions is null) next.Remove(key);
            else next[key] = actions.Where(action => !IsGeneralCommand(action)).Distinct().ToArray();
            await Write(next);
        }
        finally { _gate.Release(); }
    }
    private async Task Write(Dictionary<string, string[]> next)
    {
        // Write to a temporary file and replace only after success, so an interrupted save cannot create half an encrypted file.
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var plain = CryptographicBuffer.ConvertStringToBinary(JsonSerializer.Serialize(next), BinaryStringEncoding.Utf8);
            var provider = new DataProtectionProvider("LOCAL=user");
            var encrypted = await provider.ProtectAsync(plain);
            CryptographicBuffer.CopyToByteArray(encrypted, out var encryptedData);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllBytesAsync(temporary, encryptedData);
            // Flushing to disk before the move means the replaced file never points at unwritten
            // data.
            using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) stream.Flush(true);
            File.Move(temporary, _path, true);
            _profiles = next;
        }
        finally { File.Delete(temporary); }
    }
}
