using System.IO.Compression;
using System.Text.Json;
using System.Windows;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// One DXF export as a file name paired with its full text content.
/// </summary>
public sealed record DxfExportFile(string FileName, string Content);
