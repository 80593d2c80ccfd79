using System;
using System.Collections.Generic;
using System.Linq;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services
{
    /// <summary>
    /// Berechnet die kundenorientierten Approval-Preise ausschließlich aus den
    /// strukturierten Board-/CAM-Daten. Es gibt bewusst keinen Zugriff auf
    /// bestehende PDF-, Excel- oder SVG-Dateien.
    /// </summary>
    internal static class ApprovalPricing
    {
    /// <summary>
    /// Rows are keyed by thickness and Calculate uses Single, so a thickness missing here or listed
    /// twice throws instead of producing a price.
    /// </summary>
    internal static IReadOnlyList<(int Dicke, decimal Standard, decimal ESD)> Rates { get; } = new (int Dicke, decimal Standard, decimal ESD)[]
    {
        (30, 235.40m, 295.32m),
        (40, 390.56m, 418.61m),
        (50, 449.40m, 481.50m),
        (60, 556.40m, 588.50m)
    };

    /// <summary>
    /// Must stay sorted ascending by Menge because Calculate takes the last row the quantity
    /// reaches; a quantity below 1 matches no row and throws. Example: 7 pieces get 0.075.
    /// </summary>
    internal static IReadOnlyList<(int Menge, decimal Rabattsatz)> Discounts { get; } = new (int Menge, decimal Rabattsatz)[]
    {
        (1, 0m),
        (2, 0.05m),
        (5, 0.075m),
        (10, 0.10m),
        (25, 0.20m),
        (50, 0.25m),
        (100, 0.30m)
    };

    internal const decimal MinimumBoardPrice = 17m;
    internal const decimal LaserPrice = 15m;
    internal const decimal DesignPrice = 30m;
    internal const decimal AdditionalObjectPrice = 1.50m;
    internal const int IncludedObjectCount = 15;

    /// <summary>
    /// The discount and the minimum price apply only to BoardPrice; laser and object surcharge are
    /// added per piece afterwards without discount.
    /// </summary>
    internal readonly record struct Quote(decimal Area, decimal Rate, decimal Discount, decimal BoardPrice, decimal Laser, bool MinimumApplied)
    {
        internal int ObjectCount { get; init; }
        internal int AdditionalObjectCount => Math.Max(0, ObjectCount - IncludedObjectCount);
        internal decimal ObjectSurcharge => AdditionalObjectCount * AdditionalObjectPrice;
        internal decimal UnitPrice => BoardPrice + Laser + ObjectSurcharge;
        /// <summary>
        /// The design price is charged once per order, not per piece. Example: unit 40.00 at
        /// quantity 3 gives 150.00.
        /// </summary>
        internal decimal Total(int quantity) => UnitPrice * quantity + DesignPrice;
    }

    internal static Quote Calculate(StoredBoard board)
        => Calculate(board.Length, board.Width, board.Height, board.IsEsd, board.Quantity,
            board.Labels?.Any(label => label.Kind == BoardLabelKind.Laser) == true, CountBillableObjects(board));

    internal static Quote Calculate(BoardViewModel board)
        => Calculate(board.Laenge, board.Breite, board.MattenHoehe, board.IstEsd, board.Quantity,
            board.Labels.Any(label => label.Label.Kind == BoardLabelKind.Laser),
            CountBillableObjects(board.Objekte
                .Where(item => item.Figure?.Kind != ParametricFigureKind.FingerRecess)
                .Select(item => item.Polygone)
                .Select(Filter)
                .Where(polygons => polygons.Length != 0)
                .ToArray()));

    private static Quote Calculate(double length, double width, int thickness, bool esd, int quantity, bool hasLaser, int objectCount)
    {
        var rate = Rates.Single(row => row.Dicke == thickness);
        var appliedRate = esd ? rate.ESD : rate.Standard;
        var discount = Discounts.Last(row => quantity >= row.Menge).Rabattsatz;
        // Length and width are in millimetres, so this yields square metres. Example: 600 x 400
        // gives 0.24.
        var area = (decimal)length * (decimal)width / 1_000_000m;
        // Rounded to cents before the minimum check, so MinimumApplied compares the rounded value.
        // Example: 0.24 x 235.40 x 0.95 = 53.67.
        var calculatedBoardPrice = Math.Round(area * appliedRate * (1m - discount), 2, MidpointRounding.AwayFromZero);
        var laser = hasLaser ? LaserPrice : 0m;
        var boardPrice = Math.Max(MinimumBoardPrice, calculatedBoardPrice);
        return new Quote(area, appliedRate, discount, boardPrice, laser, calculatedBoardPrice < MinimumBoardPrice) { ObjectCount = objectCount };
    }

    private static int CountBillableObjects(StoredBoard board)
        => CountBillableObjects(board.Objects
            .Where(placement => placement.Object.Figure?.Kind != ParametricFigureKind.FingerRecess)
            .Select(placement => Filter(placement.Object.Polygons))
            .Where(polygons => polygons.Length != 0)
            .ToArray());

    /// <summary>
    /// Interior, island, 5 mm depth-step and merged edge-recess polygons never make an object
    /// billable; a null CutGroupId keeps the object countable but joins no group.
    /// </summary>
    private static Guid?[] Filter(IEnumerable<ObjectPolygon> polygons)
        => polygons
            .Where(polygon => !polygon.IsInterior && !polygon.IsIsland && polygon.DepthStepMm != 5 && !polygon.IsMergedEdgeRecess)
            .Select(polygon => polygon.CutGroupId)
            .ToArray();

    /// <summary>
    /// Same rule as the ObjectPolygon overload, so designer and stored boards must keep these
    /// conditions identical to price alike.
    /// </summary>
    private static Guid?[] Filter(IEnumerable<StoredPolygon> polygons)
        => polygons
            .Where(polygon => !polygon.IsInterior && !polygon.IsIsland && polygon.DepthStepMm != 5 && !polygon.IsMergedEdgeRecess)
            .Select(polygon => polygon.CutGroupId)
            .ToArray();

    // Objekte werden ausschließlich über ihre gemeinsame Cut-Group-ID gruppiert.
    // Platzierung, Geometrie oder Erzeugungszeitpunkt dürfen das Ergebnis nicht ändern.
    private static int CountBillableObjects(Guid?[][] objects)
    {
        var parents = Enumerable.Range(0, objects.Length).ToArray();
        // Path halving keeps later lookups short; parents is only ever written with roots.
        int Find(int index) { while (parents[index] != index) { parents[index] = parents[parents[index]]; index = parents[index]; } return index; }

        var groups = new Dictionary<Guid, int>();
        for (var objectIndex = 0; objectIndex < objects.Length; objectIndex++)
            foreach (var group in objects[objectIndex].OfType<Guid>().Distinct())
            {
                // Link the two roots, not the indices, otherwise an object already joined
                // elsewhere would split its group.
                if (groups.TryGetValue(group, out var otherIndex)) parents[Find(objectIndex)] = Find(otherIndex);
                else groups[group] = objectIndex;
            }

        // Each distinct root is one billable object, so three objects sharing one cut group count
        // as one.
        return Enumerable.Range(0, objects.Length).Select(Find).Distinct().Count();
    }
    }

}
