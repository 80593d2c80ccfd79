using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Threading;

namespace ShadowBoardDesigner.Services;

internal sealed class WelcomeCustomerCache
{
    internal sealed record Entry(CustomerProjectDetails Details, string ProjectName, bool RememberUntilRevoked = false, Dictionary<string, string>? Settings = null, UserBoardDefaults? BoardDefaults = null);
    static readonly TimeSpan Retention = TimeSpan.FromDays(1);
    /// <summary>
    /// Day-limited cache; PermanentPath holds entries kept until removed, and only one of the two
    /// is kept after a save.
    /// </summary>
    readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDistribution.ProfileDirectoryName, "welcome-customer.dat");
    string PermanentPath => Path.Combine(Path.GetDirectoryName(_path)!, "user-profile.dat");
    readonly DispatcherTimer _expiration = new();
    readonly SemaphoreSlim _writes = new(1, 1);
    internal WelcomeCustomerCache() => _expiration.Tick += (_, _) => UpdateExpiration();
    internal async Task<Entry?> Read()
    {
        try
        {
            var permanent = File.Exists(PermanentPath);
            // Checked again after the slow decrypt, because the file may have expired while
            // awaiting.
            if (!permanent && !UpdateExpiration()) return null;
            var protectedBytes = await File.ReadAllBytesAsync(permanent ? PermanentPath : _path);
            var provider = new Windows.Security.Cryptography.DataProtection.DataProtectionProvider();
            var protectedData = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(protectedBytes);
            var clearData = await provider.UnprotectAsync(protectedData);
            if (!permanent && !UpdateExpiration()) return null;
            var text = Windows.Security.Cryptography.CryptographicBuffer.ConvertBinaryToString(Windows.Security.Cryptography.BinaryStringEncoding.Utf8, clearData);
            var decoded = JsonSerializer.Deserialize<Entry>(text);
            // Entries missing required fields or a plausible e-mail are treated as absent; the
            // remember flag follows which file was found, not the stored value.
            Current = decoded?.Details is { } details && !string.IsNullOrWhiteSpace(decoded.ProjectName) && !string.IsNullOrWhiteSpace(details.Company) && !string.IsNullOrWhiteSpace(details.CompanyAddress) && !string.IsNullOrWhiteSpace(details.Contact) && EmailAddressValidation.IsPlausible(details.Email) && !details.MissingRequiredVatId ? decoded with { RememberUntilRevoked = permanent } : null;
            return Current;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or JsonException)
        {
            Trace.TraceWarning("Vorausfüllung der Kundendaten konnte nicht gelesen werden ({0}).", exception.GetType().Name);
            return null;
        }
    }
    internal async Task<bool> Save(Entry entry)
    {
        if (!EmailAddressValidation.IsPlausible(entry.Details.Email)) { LastError = "Bitte unter Kunden- und Projektdaten eine plausible E-Mail-Adresse eingeben."; return false; }
        // Serializes saves and removals so the temp-file rename and the deletion of the other file
        // cannot interleave.
        await _writes.WaitAsync();
        var destination = entry.RememberUntilRevoked ? PermanentPath : _path;
        // Write to a unique temp file, then rename, so a failed write leaves the previous file
        // intact.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var clearData = Windows.Security.Cryptography.CryptographicBuffer.ConvertStringToBinary(JsonSerializer.Serialize(entry), Windows.Security.Cryptography.BinaryStringEncoding.Utf8);
            var provider = new Windows.Security.Cryptography.DataProtection.DataProtectionProvider("LOCAL=user");
            var protectedData = await provider.ProtectAsync(clearData);
            Windows.Security.Cryptography.CryptographicBuffer.CopyToByteArray(protectedData, out var protectedBytes);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllBytesAsync(temporary, protectedBytes);
            File.Move(temporary, destination, true);
            // Removes the other storage mode so Read does not find a stale entry.
            File.Delete(entry.RememberUntilRevoked ? _path : PermanentPath);
            Current = entry; LastError = null;
            // Permanent entries never expire; day-limited ones restart the timer from the new
            // write time.
            if (entry.RememberUntilRevoked) _expiration.Stop(); else UpdateExpiration();
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            LastError = "Benutzerprofil konnte nicht gespeichert werden: " + exception.Message;
            return false;
        }
        finally
        {
            // The temp file is gone after a successful move; this only cleans up after a failure.
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Trace.TraceWarning("Temporärer Kundendatencache konnte nicht entfernt werden ({0}).", exception.GetType().Name); }
            _writes.Release();
        }
    }
    internal async Task<bool> Forget()
    {
        await _writes.WaitAsync();
        try
        {
            File.Delete(PermanentPath);
            File.Delete(_path);
            Current = null; _expiration.Stop(); LastError = null; return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            LastError = "Benutzerprofil konnte nicht gelöscht werden: " + exception.Message; return false;
        }
        finally { _writes.Release(); }
    }
    internal Entry? Current { get; private set; }
    internal string? LastError { get; private set; }
    /// <summary>
    /// Returns whether the day-limited file is still valid, and arms the timer to fire when it
    /// expires.
    /// </summary>
    bool UpdateExpiration()
    {
        _expiration.Stop();
        if (!File.Exists(_path)) return false;
        // Age comes from the file's last write time, so the day restarts on each save.
        var remaining = File.GetLastWriteTimeUtc(_path) + Retention - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
        {
            _expiration.Interval = remaining;
            _expiration.Start();
            return true;
        }

        try { File.Delete(_path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Abgelaufener Kundendatencache konnte nicht entfernt werden ({0}).", exception.GetType().Name);
            // If the expired file cannot be deleted, try again in a minute.
            _expiration.Interval = TimeSpan.FromMinutes(1);
            _expiration.Start();
        }
        return false;
    }
}
