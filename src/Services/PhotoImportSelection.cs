
namespace ShadowBoardDesigner.Services;

/// <summary>
/// Which size fields count depends on Typ: paper and light surfaces use width and height, grid
/// paper the grid spacing, a ruler either a rectangle or one reference length.
/// </summary>
public sealed record PhotoReferenceOptions(
    PhotoReferenceType Typ,
    double? BreiteMm = null,
    double? HoeheMm = null,
    double? RasterabstandMm = null,
    double? ReferenzlaengeMm = null)
{
    public PerspectiveCalibration? Perspective { get; init; }

    /// <summary>
    /// Missing sizes format as empty text rather than failing. A ruler with both width and height
    /// is shown as a rectangle before the single-length case is tried.
    /// </summary>
    public string Anzeigename => Typ switch
    {
        PhotoReferenceType.DinA4 => "DIN A4 · 210 × 297 mm",
        PhotoReferenceType.DinA3 => "DIN A3 · 297 × 420 mm",
        PhotoReferenceType.DinA2 => "DIN A2 · 420 × 594 mm",
        PhotoReferenceType.PapierEigeneMasse =>
            $"Leuchtfläche (Board IT-Equipment ist voreingestellt) · {BreiteMm:0.#} × {HoeheMm:0.#} mm (L × T)",
        PhotoReferenceType.Millimeterpapier =>
            $"Millimeterpapier · Raster {RasterabstandMm:0.###} mm",
        PhotoReferenceType.Lineal when BreiteMm is not null && HoeheMm is not null =>
            $"Lineal · Referenzrechteck {BreiteMm:0.#} × {HoeheMm:0.#} mm",
        PhotoReferenceType.Lineal => $"Lineal · Referenz {ReferenzlaengeMm:0.#} mm",
        PhotoReferenceType.Artikelvorlage => "Artikelvorlage",
        PhotoReferenceType.Leuchttisch =>
            $"Eigene Leuchtfläche · {BreiteMm:0.#} × {HoeheMm:0.#} mm (L × T)",
        PhotoReferenceType.VierEcken =>
            $"Vier Ecken · {BreiteMm:0.#} × {HoeheMm:0.#} mm (L × T)",
        PhotoReferenceType.PdfSeite => "PDF-Seite",
        _ => Typ.ToString(),
    };
}

public sealed record PhotoImportSelection(
    string Dateipfad,
    PhotoReferenceOptions Referenz);
