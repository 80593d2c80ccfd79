namespace ShadowBoardDesigner.Services;

public sealed record CustomerProjectDetails(
    string Company,
    string CompanyAddress,
    string Contact,
    string Email,
    string Phone,
    string CostCenter,
    string ShippingAddress,
    string BillingAddress,
    string VatId,
    bool XRechnung,
    bool PdfInvoice)
{
    public string OrderNumber { get; init; } = "";
    public string ProjectBaseDirectory { get; init; } = "";
    /// <summary>
    /// An e-invoice (XRechnung) without a VAT ID counts as missing it; whitespace-only IDs count as
    /// absent.
    /// </summary>
    internal bool MissingRequiredVatId => XRechnung && string.IsNullOrWhiteSpace(VatId);
    internal static CustomerProjectDetails Empty { get; } = new("", "", "", "", "", "", "", "", "", false, false);
}
