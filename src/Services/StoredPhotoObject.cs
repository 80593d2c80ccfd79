using System;
using System.Linq;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// A path object derived from a photo session, in its persisted form:
/// the session and object id it came from, whether it is a through-cut,
/// the stored source object, its rotation, and the optional export
/// margins in millimetres.
/// </summary>
public sealed record StoredPhotoObject(
	Guid SessionId,
	int ObjectId,
	bool ThroughCut,
	StoredObject Source,
	double Rotation = 0.0,
	double? ExportBottomMm = null,
	double? ExportLeftMm = null,
	double? ExportRightMm = null);
