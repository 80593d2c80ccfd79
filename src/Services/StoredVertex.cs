using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Vertex eines in das Projekt gespeicherten Linienzugs.
/// </summary>
/// <param name="X">X-Position.</param>
/// <param name="Y">Y-Position.</param>
/// <param name="Bulge">Bogenbauch bis zum nachfolgenden Vertex.</param>
public record StoredVertex(double X, double Y, double Bulge);
