using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;

namespace ShadowBoardDesigner.Services;

/// <summary>Protects the factory's private decryption key for the current Windows user on the current computer.</summary>
internal static class ManufacturingIdentity
{
    internal static string KeyPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ShadowBoardDesigner", "ManufacturingKeys", "receiver-key.dpapi");

    /// <summary>Creates a factory identity once and exports only its public key for BoardIt users.</summary>
    internal static void Initialize(string publicKeyPath)
    {
        AppDistribution.RequireManufacturing();
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        if (!File.Exists(KeyPath))
        {
            // A public key without its private key means orders encrypted to it could never be
            // decrypted, so creating a new pair here would silently strand them.
            if (File.Exists(publicKeyPath))
                throw new InvalidOperationException("Der öffentliche Empfänger existiert bereits, aber der zugehörige private Schlüssel fehlt. Zuerst den ursprünglichen Schlüssel wiederherstellen.");
            using var key = RSA.Create(4096);
            byte[] exported = key.ExportPkcs8PrivateKey();
            try
            {
                byte[] data = ProtectForUser(exported);
                // CreateNew throws if the file appeared since the existence check, so an existing
                // protected key is never overwritten.
                using var stream = new FileStream(KeyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                stream.Write(data);
                // Flushes to disk so a crash cannot leave an empty key file that blocks future
                // runs.
                stream.Flush(flushToDisk: true);
            }
            finally { CryptographicOperations.ZeroMemory(exported); }
        }
        using RSA key2 = OpenPrivateKey();
        string pem = key2.ExportSubjectPublicKeyInfoPem();
        string full = Path.GetFullPath(publicKeyPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Trim ignores line-ending or trailing whitespace differences; any other mismatch refuses
        // to replace a recipient that may belong to another key.
        if (File.Exists(full) && File.ReadAllText(full).Trim() != pem.Trim())
            throw new InvalidOperationException("Der vorhandene öffentliche Empfänger gehört zu einem anderen Fertigungsschlüssel. Er wurde nicht ersetzt.");
        File.WriteAllText(full, pem, Encoding.ASCII);
    }

    internal static RSA OpenPrivateKey()
    {
        AppDistribution.RequireManufacturing();
        if (!File.Exists(KeyPath))
            throw new InvalidDataException("Der private Fertigungsschlüssel fehlt. Auftrag wurde nicht entschlüsselt.");
        // Fails with InvalidDataException when the file was protected by another Windows user or
        // computer.
        byte[] exported = UnprotectForUser(File.ReadAllBytes(KeyPath));
        var key = RSA.Create();
        // The caller owns and must dispose the returned key; the cleared PKCS#8 bytes are wiped on
        // success or failure.
        try { key.ImportPkcs8PrivateKey(exported, out _); return key; }
        catch { key.Dispose(); throw; }
        finally { CryptographicOperations.ZeroMemory(exported); }
    }

    /// <summary>
    /// Reads the public key embedded in the assembly, not the file written by Initialize.
    /// </summary>
    internal static RSA OpenPublicKey()
    {
        using Stream resource = typeof(ManufacturingIdentity).Assembly.GetManifestResourceStream("BoardIt.ManufacturingRecipient.pem")
            ?? throw new InvalidDataException("Der Fertigungsempfänger ist noch nicht eingerichtet.");
        using var reader = new StreamReader(resource);
        var key = RSA.Create();
        try { key.ImportFromPem(reader.ReadToEnd().AsSpan()); return key; }
        catch { key.Dispose(); throw; }
    }

    /// <summary>
    /// Runs the WinRT call on the thread pool so blocking on it cannot deadlock the WPF UI thread.
    /// </summary>
    internal static byte[] ProtectForUser(byte[] clear) => Task.Run(async () =>
    {
        var provider = new DataProtectionProvider("LOCAL=user");
        var buffer = await provider.ProtectAsync(CryptographicBuffer.CreateFromByteArray(clear));
        CryptographicBuffer.CopyToByteArray(buffer, out byte[] protectedBytes);
        return protectedBytes;
    }).GetAwaiter().GetResult();

    internal static byte[] UnprotectForUser(byte[] cipher)
    {
        try
        {
            return Task.Run(async () =>
            {
                // Unprotection takes no descriptor because the protected data carries it.
                var buffer = await new DataProtectionProvider().UnprotectAsync(CryptographicBuffer.CreateFromByteArray(cipher));
                CryptographicBuffer.CopyToByteArray(buffer, out byte[] clear);
                return clear;
            }).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (ex is COMException or CryptographicException)
        {
            throw new InvalidDataException("Diese geschützte Boarddatei gehört zu einem anderen Windows-Benutzer oder Rechner.", ex);
        }
    }
}
