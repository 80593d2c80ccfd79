using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// The protected board-file format. A finished ZIP is encrypted in place: the 9-byte header
/// "BITSEC01" plus a format byte, the length-prefixed wrapped AES key, the 12-byte nonce, the
/// 16-byte tag and the AES-GCM ciphertext of the whole ZIP. Format 1 wraps the key for the
/// current Windows user (the customer's own files); format 2 wraps it with RSA-OAEP to the
/// factory's public key (the manufacturing-only order), so only the factory can read it.
/// </summary>
internal static class ProtectedBoardPackage
{
    private const string Magic = "BITSEC01";
    private const byte UserFormat = 1;
    private const byte ManufacturingFormat = 2;
    private const int HeaderLength = 9;
    private const int NonceLength = 12;
    private const int TagLength = 16;

    /// <summary>
    /// Replaces the finished ZIP at path with its protected form. The caller writes to a
    /// temporary file and moves it afterwards, so a failure never touches the real target.
    /// </summary>
    internal static void ProtectFile(string path, bool manufacturingOnly = false)
    {
        byte[] clear = File.ReadAllBytes(path);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        try
        {
            byte[] header = [.. Encoding.ASCII.GetBytes(Magic), manufacturingOnly ? ManufacturingFormat : UserFormat];
            byte[] wrapped;
            if (manufacturingOnly)
            {
                using RSA recipient = ManufacturingIdentity.OpenPublicKey();
                wrapped = recipient.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
            }
            else wrapped = ManufacturingIdentity.ProtectForUser(key);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);
            byte[] tag = new byte[TagLength];
            byte[] cipher = new byte[clear.Length];
            // The header is authenticated data, so the format byte cannot be swapped without the
            // tag check failing.
            using (var aes = new AesGcm(key, TagLength)) aes.Encrypt(nonce, clear, cipher, tag, header);
            byte[] length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, wrapped.Length);
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            stream.Write(header);
            stream.Write(length);
            stream.Write(wrapped);
            stream.Write(nonce);
            stream.Write(tag);
            stream.Write(cipher);
            // Flushed to disk before the caller's move, like the ZIP before it.
            stream.Flush(flushToDisk: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(clear);
        }
    }

    /// <summary>
    /// Returns the readable ZIP bytes of a protected board file; a manufacturing-only order needs
    /// the factory's private key.
    /// </summary>
    internal static Stream OpenRead(string path)
    {
        var file = File.OpenRead(path);
        byte[] header = new byte[HeaderLength];
        byte[] data;
        try
        {
            int read = file.ReadAtLeast(header, HeaderLength, throwOnEndOfStream: false);
            if (read < HeaderLength || Encoding.ASCII.GetString(header, 0, Magic.Length) != Magic)
                throw new InvalidDataException("Die Datei ist keine geschützte Boarddatei.");
            if (header[8] is not (UserFormat or ManufacturingFormat))
                throw new InvalidDataException("Unbekanntes Format der geschützten Boarddatei.");
            if (file.Length > int.MaxValue) throw new InvalidDataException("Die geschützte Boarddatei ist zu groß.");
            data = new byte[file.Length - HeaderLength];
            file.ReadExactly(data);
            file.Dispose();
        }
        catch { file.Dispose(); throw; }
        try
        {
            if (data.Length < 4) throw new InvalidDataException("Die geschützte Boarddatei ist unvollständig.");
            int wrappedLength = BinaryPrimitives.ReadInt32LittleEndian(data);
            if (wrappedLength <= 0 || wrappedLength > data.Length - 4 - NonceLength - TagLength)
                throw new InvalidDataException("Die geschützte Boarddatei ist unvollständig.");
            byte[] wrapped = data.AsSpan(4, wrappedLength).ToArray();
            byte[] key;
            if (header[8] == ManufacturingFormat)
            {
                // OpenPrivateKey refuses outside the factory, so an order stays sealed for
                // customers.
                using RSA receiver = ManufacturingIdentity.OpenPrivateKey();
                key = receiver.Decrypt(wrapped, RSAEncryptionPadding.OaepSHA256);
            }
            else key = ManufacturingIdentity.UnprotectForUser(wrapped);
            try
            {
                int offset = 4 + wrappedLength;
                var nonce = data.AsSpan(offset, NonceLength);
                var tag = data.AsSpan(offset + NonceLength, TagLength);
                var cipher = data.AsSpan(offset + NonceLength + TagLength);
                byte[] clear = new byte[cipher.Length];
                using (var aes = new AesGcm(key, TagLength)) aes.Decrypt(nonce, cipher, tag, clear, header);
                return new MemoryStream(clear, writable: false);
            }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
        catch (CryptographicException exception)
        {
            // Callers handle damaged files as InvalidDataException.
            throw new InvalidDataException("Die geschützte Boarddatei ist beschädigt oder wurde verändert.", exception);
        }
    }

    internal static ZipArchive OpenArchive(string path)
    {
        var stream = OpenRead(path);
        try { return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false); }
        catch { stream.Dispose(); throw; }
    }
}
