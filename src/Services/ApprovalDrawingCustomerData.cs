using System.Linq;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Builds the customer block of the drawing as four columns of labelled fields, rendered left to
/// right in equal widths.
/// </summary>
internal static class ApprovalDrawingCustomerData
{
    internal static Field[][] Columns(StoredBoard board, ProjectState project)
    {
        var customer = project.CustomerDetails ?? CustomerProjectDetails.Empty;
        var order = BoardOrderNumber.Format(customer.OrderNumber, board.OrderSequence);
        // Falls back to the trimmed raw order number when the formatter yields nothing; a missing
        // order number becomes an empty value, so only the label is printed.
        if (string.IsNullOrWhiteSpace(order))
            order = customer.OrderNumber?.Trim() ?? "";
        var center = new System.Collections.Generic.List<Field>
        {
            new("Ansprechpartner", customer.Contact),
            new("E-Mail", customer.Email)
        };
        // Phone is listed only when present, so the contact column has two or three fields.
        if (!string.IsNullOrWhiteSpace(customer.Phone)) center.Add(new("Telefon", customer.Phone.Trim()));
        return
        [
            [new("Firma", customer.Company), new("Adresse", customer.CompanyAddress)],
            [new("Auftragsnummer", order), new("Projektname", project.Name)],
            center.ToArray(),
            [new("Einlage", board.Name, true)]
        ];
    }
    /// <summary>
    /// Empty or whitespace values keep their label on its own line, so every label still appears.
    /// </summary>
    internal static string Text(System.Collections.Generic.IEnumerable<Field> fields) =>
        string.Join("\n", fields.SelectMany(field => string.IsNullOrWhiteSpace(field.Value)
            ? new[] { field.Label }
            : new[] { field.Label, field.Value.Trim() }));
    internal sealed record Field(string Label, string Value, bool Emphasized = false);
}
