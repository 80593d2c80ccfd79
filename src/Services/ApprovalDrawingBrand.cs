using System.IO;

namespace ShadowBoardDesigner.Services;

/// <summary>Einheitliche Marke für alle Freigabezeichnungen.</summary>
internal static class ApprovalDrawingBrand
{
    internal const string Slogan = "Ordnung in Schaumstoff";
    internal const int LogoWidth = 480, LogoHeight = 125;

    /// <summary>
    /// The logo is an embedded resource; a missing resource throws instead of rendering a drawing
    /// without branding.
    /// </summary>
    internal static Stream OpenLogo() =>
        typeof(ApprovalDrawingBrand).Assembly
            .GetManifestResourceStream("BoardIt.ApprovalLogo.jpg") ??
        throw new InvalidOperationException("Das Logo für die Freigabezeichnung fehlt.");
}
