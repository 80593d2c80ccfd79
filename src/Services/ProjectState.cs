using System.Collections.Generic;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Saved project shape; CustomerDetails and PhotoObjects stay null unless set, and board numbering
/// starts at 1.
/// </summary>
public record ProjectState(
	int Version,
	string Name,
	List<StoredObject> Library,
	List<StoredBoard> Boards,
	CustomerProjectDetails? CustomerDetails = null,
	int NextBoardOrderSequence = 1,
	List<StoredPhotoObject>? PhotoObjects = null
);
