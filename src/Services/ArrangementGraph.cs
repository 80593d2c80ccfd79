using System;
using System.Linq;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// One placed object of an arrangement in persistence form: the stored
/// object, its position, size and rotation, plus optional touch-group,
/// photo-origin and arrangement-group membership.
/// </summary>
public record StoredPlacement(
	StoredObject Object,
	double X,
	double Y,
	double Width,
	double Height,
	double Rotation,
	Guid? TouchGroup = null,
	StoredPhotoOrigin? PhotoOrigin = null,
	Guid? ArrangementGroup = null);

/// <summary>
/// Provenance of a photo-derived placement: the photo session it came
/// from and the object's id within that session.
/// </summary>
public sealed record StoredPhotoOrigin(Guid SessionId, int ObjectId);
