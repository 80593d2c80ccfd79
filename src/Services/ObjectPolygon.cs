namespace ShadowBoardDesigner.Services;

/// <summary>
/// Geschlossenes Polygon mit optionaler Tiefe und optionalen Bearbeitungslinien.
/// Contour bestimmt die Außenkante; MachiningLines sind Tiefenpfade innerhalb dieser Form.
/// </summary>
public sealed record ObjectPolygon(ClosedPolyline Contour, int DepthMm)
{
    public const double DefaultRecessCutRadiusMm = 5.0;

    public ClosedPolyline Contour { get; init; } = Contour;

    /// <summary>The contour as a geometry in the polygon's own coordinates.</summary>
    internal System.Windows.Media.Geometry Kontur => Contour.Geometry();

    /// <summary>
    /// A polygon carries no profile contour of its own; the board profile belongs to the object
    /// (ObjectViewModel.BoardProfile), so this is always empty.
    /// </summary>
    internal System.Windows.Media.Geometry Profilkontur => System.Windows.Media.Geometry.Empty;

    /// <summary>0 bedeutet: noch nicht festgelegt.</summary>
    public int DepthMm { get; init; } = DepthMm;

    /// <summary>Zusätzliche Tiefenlinien ohne eigene Werkzeugkontur.</summary>
    public IReadOnlyList<StoredBoardLine> MachiningLines { get; init; } = [];

    public double ContourAllowanceMm { get; init; }
    public bool IsInterior { get; init; }
    public bool IsIsland { get; init; }
    public bool IsCutPart { get; init; }
    public bool IsThroughCut { get; init; }
    public Guid? CutGroupId { get; init; }

    /// <summary>
    /// Automatisch eingezogener Kantenrücksprung, der mit einer belegten Nachbarkontur
    /// zu einem durchgehenden Schnitt verbunden wurde. Beibehaltene Sonderzellen bleiben false.
    /// </summary>
    internal bool IsMergedEdgeRecess { get; init; }

    internal bool HasRecessContourCut { get; init; }
    internal bool IsStepImport { get; init; }
    internal bool IsImportedContour { get; init; }
    internal bool IgnoreObjectConflicts { get; init; }
    internal double? DetectedDiameterMm { get; init; }
    /// <summary>
    /// Starts equal to LabelFontMaximumPt, so a fresh polygon begins at its maximum label size.
    /// </summary>
    internal double LabelFontSizePt { get; init; } = 36.0;

    internal double LabelFontMaximumPt { get; init; } = 36.0;

    internal bool LabelFontIsFixed { get; init; }
    internal StoredBoardPoint? LabelAnchor { get; init; }

    /// <summary>
    /// Einziger maßgeblicher Betrag für die Fräsung. Senkrecht zur Referenzstufe ist der
    /// Werkzeugweg um genau diesen Wert nach außen versetzt.
    /// </summary>
    internal double? CutDepthOffsetMm { get; init; }

    /// <summary>Die nicht versetzte Referenzkontur der DXF-/CAD-Stufe.</summary>
    internal bool IsCutDepthReference { get; init; }

    /// <summary>Unveränderter Layername bzw. vollständiger Objekttyp der Quelle.</summary>
    internal string? DxfLayer { get; init; }

    /// <summary>
    /// Explizit gemessene Schnittbreite für Leisten- und Kreisformen.
    /// </summary>
    internal double? MeasuredCutWidthMm { get; init; }

    /// <summary>
    /// Must stay equal to the 0 that the DepthMm summary defines as unset, since DepthLabel
    /// compares against it.
    /// </summary>
    public const int UnassignedDepth = 0;

    public int DepthStepMm { get; init; } = 1;
    public double RecessCutRadiusMm { get; init; } = DefaultRecessCutRadiusMm;

    /// <summary>
    /// No clamping is applied: a 20 mm board allows 15 mm, and a board thinner than 5 mm yields a
    /// negative maximum.
    /// </summary>
    public static int MaximumDepth(int boardThickness) => boardThickness - 5;

    /// <summary>
    /// Depth 0 reads "offen"; any other value reads like "12 mm".
    /// </summary>
    public string DepthLabel => DepthMm == UnassignedDepth ? "offen" : $"{DepthMm} mm";

    /// <summary>
    /// Only Contour is cloned; the with-expression copies the other members by reference, so the
    /// MachiningLines list and the LabelAnchor object are shared with the original.
    /// </summary>
    public ObjectPolygon Copy() => this with { Contour = Contour.Clone() };
}
