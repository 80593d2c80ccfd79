using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Record zur Serialisierung eines Polygons.
/// </summary>
public record StoredPolygon(
    int DepthMm,
    List<StoredVertex> Vertices,
    bool IsInterior = false,
    int DepthStepMm = 1,
    bool IsCutPart = false,
    Guid? CutGroupId = null,
    double RecessCutRadiusMm = 5.0,
    bool IsThroughCut = false,
    bool IsIsland = false,
    double? CutDepthOffsetMm = null,
    double? MeasuredCutWidthMm = null,
    bool IsMergedEdgeRecess = false,
    bool IsStepImport = false,
    bool IsImportedContour = false,
    double? DetectedDiameterMm = null,
    bool IgnoreObjectConflicts = false,
    double LabelFontSizePt = 36.0,
    bool LabelFontIsFixed = false,
    double LabelFontMaximumPt = 36.0,
    List<StoredBoardLine>? MachiningLines = null,
    double ContourAllowanceMm = 0.0,
    bool IsCutDepthReference = false,
    string? DxfLayer = null,
    StoredBoardPoint? LabelAnchor = null,
    bool HasRecessContourCut = false);

/// <summary>
/// Record zur Serialisierung eines Objekts.
/// </summary>
public record StoredObject(
    string Name,
    List<StoredPolygon> Polygons,
    string Source,
    PhotoReferenceOptions Reference,
    double? MmPerPixel = null,
    ParametricFigureDefinition? Figure = null);
