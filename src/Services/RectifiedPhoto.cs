using System.Windows;
using System.Windows.Media.Imaging;

namespace ShadowBoardDesigner.Services;

/// <summary>A perspective-corrected image where one pixel has a known real size.</summary>
public sealed record RectifiedPhoto(BitmapSource Image, double MmPerPixel, Rect ReferenceArea);
