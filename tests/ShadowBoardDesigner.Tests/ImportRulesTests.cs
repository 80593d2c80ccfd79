using System.IO;
using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class ImportRulesTests
{
    [Fact]
    public void OtsuThresholdSeparatesTwoGreyModes()
    {
        var histogram = new int[256];
        for (int i = -10; i <= 10; i++) { histogram[60 + i] = 50 - 2 * Math.Abs(i); histogram[190 + i] = 30 - Math.Abs(i); }
        int threshold = PhotoFrameDetectionService.OtsuGrenze(histogram, histogram.Sum());
        Assert.InRange(threshold, 70, 179);
        var single = new int[256];
        single[90] = 40;
        Assert.Equal(90, PhotoFrameDetectionService.OtsuGrenze(single, 40));
    }

    // DXF text: UTF-8 (with or without BOM) or, for older drawings, Latin-1; read from the current position, which is kept.
    [Theory]
    [InlineData(new byte[] { 0xEF, 0xBB, 0xBF, 0x41 }, 0, "utf-8")]
    [InlineData(new byte[] { 0x54, 0xC3, 0xBC, 0x72 }, 0, "utf-8")]
    [InlineData(new byte[] { 0x54, 0xFC, 0x72 }, 0, "iso-8859-1")]
    [InlineData(new byte[] { 0xFC, 0x41 }, 1, "utf-8")]
    public void DxfEncodingFollowsTheBytes(byte[] bytes, int start, string expected)
    {
        using var stream = new MemoryStream(bytes) { Position = start };
        Assert.Equal(expected, ManualEncoding.Decoding(stream).WebName);
        Assert.Equal(start, stream.Position);
    }

    [Fact]
    public void ApprovalDrawingHasItsLogoAndKeepsLabelsOfBlankFields()
    {
        using (var logo = ApprovalDrawingBrand.OpenLogo())
            Assert.Equal([0xFF, 0xD8], new[] { (byte)logo.ReadByte(), (byte)logo.ReadByte() });
        Assert.Equal("Firma\nACME\nTelefon", ApprovalDrawingCustomerData.Text([new("Firma", " ACME "), new("Telefon", " ")]));
    }
}
