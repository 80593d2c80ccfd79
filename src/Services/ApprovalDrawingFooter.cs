namespace ShadowBoardDesigner.Services;

internal static class ApprovalDrawingFooter
{
    /// <summary>
    /// Four fixed footer columns. The drawing spreads them across the page width using the widest
    /// line of each column.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<string>[] Columns { get; } =
    [
        ["torsalor e.K.", "Inh. Max Mustermann", "Musterstraße 1", "12345 Musterstadt", "Deutschland"],
        ["Telefon: +49 (0)1234/567890", "Telefax: +49 (0)1234/567891", "E-Mail: info@torsalor.example", "Internet: www.torsalor.example"],
        ["Steuernummer: 00000/00000", "Finanzamt: Musterstadt", "USt-IdNr.: DE000000000", "HRA 000000", "Amtsgericht Musterstadt"],
        ["Bank: Musterbank", "Konto: 0000000000", "BLZ: 00000000", "IBAN: DE00000000000000000000", "BIC: MUSTDEXXXXX"]
    ];
}
