using PdfSharp.Pdf;
using PdfSharp.Drawing;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Returns a new placement and leaves the input unchanged: the with-expressions copy the
    /// placement and its object, and the polygon list is rebuilt with IsImportedContour set to true
    /// on every polygon.
    /// </summary>
    public static StoredPlacement InitialExportCoordinates(StoredPlacement placement) => placement with
    {
        Object = placement.Object with
        {
            Polygons = placement.Object.Polygons.Select(polygon => polygon with { IsImportedContour = true }).ToList()
        }
    };
}
