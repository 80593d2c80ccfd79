using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class OrderTransferTests
{
    /// <summary>
    /// The id is 32 lowercase hex characters, and the uppercase form is rejected. The hash is 64
    /// characters of mixed case and is accepted.
    /// </summary>
    const string Id = "0123456789abcdef0123456789abcdef";
    const string Hash = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

    /// <summary>
    /// Size must lie between 1 and 2,147,483,648 bytes. The order must be a base order with no
    /// suffix and no leading space.
    /// </summary>
    [Theory]
    [InlineData(Id, "2026-1", 2_147_483_648L, Hash, true)]
    [InlineData("0123456789ABCDEF0123456789ABCDEF", "2026-1", 1L, Hash, false)]
    [InlineData(Id, "2026-1", 1L, "abc", false)]
    [InlineData(Id, "2026-1", 0L, Hash, false)]
    [InlineData(Id, "2026-1", 2_147_483_649L, Hash, false)]
    [InlineData(Id, "2026-1.2", 1L, Hash, false)]
    [InlineData(Id, " 2026-1", 1L, Hash, false)]
    public void InboxEntriesNeedIdChecksumSizeAndABaseOrder(string id, string order, long size, string sha256, bool expected) =>
        Assert.Equal(expected, CustomerOrderInbox.Valid(new(id, order, "anna@example.de", "2026-01-01T00:00:00Z", size, sha256)));

    [Fact]
    public async Task ManufacturingEntryPointsRefuseInTheCustomerBuild()
    {
        // Every manufacturing entry point throws InvalidOperationException in this build, and none
        // of them creates the temporary root folder.
        var connection = new CustomerAccessAdministration.Connection("https://portal.example/", new string('t', 40));
        var entry = new CustomerOrderInbox.Entry(Id, "2026-1", "anna@example.de", "", 1, Hash);
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => CustomerOrderInbox.List(connection, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => CustomerOrderInbox.Download(connection, entry, root, new Progress<string>(), default));
        await Assert.ThrowsAsync<InvalidOperationException>(CustomerAccessAdministration.Load);
        Assert.Throws<InvalidOperationException>(() => CustomerOrderBackup.Save(Path.Combine(root, "x"), root, entry, default));
        Assert.Throws<InvalidOperationException>(() => ManufacturingIdentity.Initialize(Path.Combine(root, "key.pem")));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public async Task OrderTransferStaysLocalInTheTestBuild()
    {
        var id = Guid.NewGuid();
        Assert.Null(new CustomerOrderAccess().UploadRequest(id));
        // Even for a file that does not exist, a result comes back: not sent, with a message
        // starting "Kundentest:".
        var transfer = await CustomerOrderOutbox.TrySend(Path.Combine(Path.GetTempPath(), "missing.torsalorauftrag"), id);
        Assert.False(transfer.Sent);
        Assert.StartsWith("Kundentest:", transfer.Message);
    }

    [Fact]
    public void PlainZipIsNotOpenedAsAProtectedBoardFile()
    {
        var path = Path.GetTempFileName();
        // An ordinary zip holding project.json lacks the protected header, so opening it is
        // invalid data.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        using (var writer = new StreamWriter(zip.CreateEntry("project.json").Open())) writer.Write("{}");
        Assert.Throws<InvalidDataException>(() => ProtectedBoardPackage.OpenArchive(path));
    }

    // format byte, wrapped key length, bytes after it, expected exception.
    [Theory]
    [InlineData(3, 4, 40, typeof(InvalidDataException))]
    [InlineData(2, 20, 40, typeof(InvalidDataException))]
    [InlineData(2, 4, 40, typeof(InvalidOperationException))]
    public void ProtectedBoardFilesAreRejectedOrStaySealed(byte format, int wrapped, int tail, Type expected)
    {
        // Layout: the 8-byte "BITSEC01" magic, one format byte, a little-endian 32-bit wrapped-key
        // length, then zero bytes. Format 3 or length 20 is invalid data. Format 2 with length 4
        // parses but stays sealed.
        var path = Path.GetTempFileName();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, wrapped);
        File.WriteAllBytes(path, [.. Encoding.ASCII.GetBytes("BITSEC01"), format, .. length, .. new byte[tail]]);
        Assert.Throws(expected, () => ProtectedBoardPackage.OpenArchive(path));
    }
}
