using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace ShadowBoardDesigner; // die Griffecke darf an der Leinwand überschnitten werden
/// <summary>
/// Returning no layout clip lets the corner grip draw outside its own bounds.
/// </summary>
public sealed class RotationGripBorder : Border { protected override Geometry? GetLayoutClip(Size layoutSlotSize) => null; }
