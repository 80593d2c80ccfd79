using System.IO;
using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

public class CustomerRulesTests
{
    /// <summary>
    /// Surrounding spaces are ignored. Display-name form, doubled dots or '@', a domain starting
    /// with '-', and a top-level part that is one letter or all digits are refused.
    /// </summary>
    [Theory]
    [InlineData("anna@example.de", true)]
    [InlineData(" anna@example.de ", true)]
    [InlineData("a..b@x.de", false)]
    [InlineData("a@@x.de", false)]
    [InlineData("Anna <a@x.de>", false)]
    [InlineData("a@-x.de", false)]
    [InlineData("a@x.d", false)]
    [InlineData("a@x.123", false)]
    public void EmailAddressesArePlausibleOnlyInPlainForm(string address, bool expected) =>
        Assert.Equal(expected, EmailAddressValidation.IsPlausible(address));

    [Fact]
    public void BoardOrderNumberJoinsStemAndSequence()
    {
        // The stem is trimmed and joined with a dot. An empty stem or a sequence of 0 gives an
        // empty string, not a partial number.
        Assert.Equal("A12.3", BoardOrderNumber.Format(" A12 ", 3));
        Assert.Equal("", BoardOrderNumber.Format("", 1));
        Assert.Equal("", BoardOrderNumber.Format("A", 0));
    }

    [Fact]
    public void VatIdIsRequiredOnlyForXRechnung()
    {
        // A blank VAT id counts as missing, but it is only required when XRechnung is set.
        var details = CustomerProjectDetails.Empty with { VatId = " " };
        Assert.True((details with { XRechnung = true }).MissingRequiredVatId);
        Assert.False(details.MissingRequiredVatId);
    }

    /// <summary>
    /// Only a positive board suffix after a four-digit year is stripped. ".0", a two-digit year or
    /// an over-long sequence give null.
    /// </summary>
    [Theory]
    [InlineData("2026-2089.3", "2026-2089")]
    [InlineData(" 2026-1 ", "2026-1")]
    [InlineData("2026-1.0", null)]
    [InlineData("26-1", null)]
    [InlineData("2026-12345678901", null)]
    public void BaseOrderStripsOnlyAValidBoardSuffix(string order, string? expected) =>
        Assert.Equal(expected, CustomerOrderAccess.BaseOrder(order));

    [Fact]
    public async Task SendPasswordIsRefusedWithoutTheVerifier()
    {
        var access = new CustomerOrderAccess();
        // The short code and the long password fail with different exception types. Neither leaves
        // an approved order or access behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => access.Verify("2026-1", "short-code!", "anna@example.de", default));
        await Assert.ThrowsAsync<InvalidDataException>(() => access.Verify("2026-1", "long-enough-password", "anna@example.de", default));
        Assert.Null(access.ApprovedOrder);
        Assert.False(access.Allows("2026-1", "anna@example.de"));
    }

    /// <summary>
    /// The suffix check throws ArgumentException before any request goes out.
    /// </summary>
    [Fact]
    public async Task PersonalCodeRequestRejectsABoardSuffixBeforeAnyRequest() =>
        await Assert.ThrowsAsync<ArgumentException>(() => CustomerOrderAccess.RequestPersonalCode("2026-1.2", "anna@example.de", default));
}
