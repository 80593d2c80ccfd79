using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    private static BinaryPolygonRecognition.RecognizedObject RestoreShape(
        PhotoEditStorage.Shape shape)
    {
        // A saved rectangle without an outline is rejected here, because the rectangle restore
        // below dereferences saved.Outline unchecked.
        if (shape.Outline is null || shape.InteriorDepths is null
            || shape.InteriorOffsets is null
            || shape.Rectangle is { Outline: null })
            throw new InvalidDataException("Die Konturdaten sind unvollständig.");
        var rectangle = shape.Rectangle is { } saved
            ? new BinaryPolygonRecognition.RectangleShape(
                saved.Outline!.Restore(), saved.Width, saved.Height,
                saved.Angle, saved.DetectedRadius)
            : null;
        var restored = new BinaryPolygonRecognition.RecognizedObject(
            new BinaryPolygonRecognition.ObjectLabel(
                ReadPoint(shape.Label), shape.CircleRadius),
            shape.Outline.Restore(), rectangle)
        {
            ScaleCenter = ReadPoint(shape.Center),
            Wave = shape.Wave,
            Interior = shape.Interior?.Restore(),
            InteriorDepths = shape.InteriorDepths,
            InteriorOffsets = shape.InteriorOffsets,
            OriginalOutline = shape.OriginalOutline?.Restore(),
            OriginalInterior = shape.OriginalInterior?.Restore(),
            OriginalInteriorCaptured = shape.OriginalInteriorCaptured,
            ContourAllowanceMm = double.IsFinite(shape.ContourAllowanceMm)
                ? shape.ContourAllowanceMm : 0,
            IsCutDepthReference = shape.IsCutDepthReference,
            IsLocalRecognitionObject = shape.IsLocalRecognitionObject,
            PhotoScanAlternativeId = shape.PhotoScanAlternativeId,
            IsRecognitionTemplate = shape.IsRecognitionTemplate,
            IsStamp = shape.IsStamp,
            KeepHandleGapOpen = shape.KeepHandleGapOpen,
            PartialCoreAnchor = shape.PartialCoreAnchor is { } corner
                ? ReadPoint(corner) : null,
            RectangleMergePending = shape.RectangleMergePending,
            HasBuiltShape = shape.HasBuiltShape,
            IsGeometricShape = shape.IsGeometricShape,
            IsCutPart = shape.IsCutPart,
            CutGroupId = shape.CutGroupId,
            CutDepthOffsetMm = shape.CutDepthOffsetMm,
            Rotation = shape.Rotation,
            MeasuredCutWidthMm = shape.MeasuredCutWidthMm is > 0 and < double.PositiveInfinity
                ? shape.MeasuredCutWidthMm : null,
            DetectedDiameterMm = shape.DetectedDiameterMm is > 0 and < double.PositiveInfinity
                ? shape.DetectedDiameterMm : null,
            DiameterAxis = shape.DiameterAxis is { } axis ? (Vector)ReadPoint(axis) : null
        };
        return restored;
    }

    private static ReferenceCorner StorePoint(Point point) =>
        new(point.X, point.Y);

    private static Point ReadPoint(ReferenceCorner? corner) =>
        corner is null ? throw new InvalidDataException("Ein Stützpunkt der Fotobearbeitung fehlt.")
            : new Point(corner.X, corner.Y);

    private static CustomerProjectDetails? PhotoPersonalContact =>
        (Application.Current.MainWindow as FrameworkElement)?.DataContext is ViewModels.MainWindowViewModel model
            ? model.CustomerDetails : null;

    private void InitializePhotoCommandFields()
    {
        // The previous instance is disposed first, so repeated initialisation does not leave an
        // old reordering helper attached.
        _photoToolbarDragging?.Dispose();
        _photoToolbarDragging = new PersonalToolbarReordering(
            new WrapPanel(), () => [],
            _ => Task.CompletedTask);
    }

    private void CatalogPhotoPersonalActions(DependencyObject root)
    {
        _photoPersonalActions.Clear();
        // Every non-public instance field holding a ButtonBase is mapped to its label from
        // PhotoPersonal.Commands, matched by field name. Grouping by button means two fields
        // pointing at the same button yield one entry with the first field's label, so
        // ToDictionary never sees a duplicate key.
        var fields = typeof(PhotoRectificationWindow)
            .GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Where(field => typeof(ButtonBase).IsAssignableFrom(field.FieldType))
            .Select(field => (
                Label: PhotoPersonal.Commands.Where(command => command.Field == field.Name)
                    .Select(command => command.Label).FirstOrDefault(),
                Source: field.GetValue(this) as ButtonBase))
            .Where(pair => pair.Source is not null)
            .GroupBy(pair => pair.Source!)
            .ToDictionary(group => group.Key, group => group.First().Label);

        // The area is inherited down the tree and switches on containers. A Panel or ScrollViewer
        // marks its subtree as "Toolbar", while a ToolBarTray or the PersonalSelectionToolbar
        // border marks it as "Objektbearbeitung". The main window itself never changes the area.
        void Visit(DependencyObject current, string area)
        {
            if (current != Application.Current.MainWindow)
            {
                if (current is Panel or ScrollViewer) area = "Toolbar";
                else if (current is ToolBarTray or Border { Name: "PersonalSelectionToolbar" })
                    area = "Objektbearbeitung";
            }
            // A button is offered only if it is one of the cataloged fields and a command lists
            // both its name and the area it was found in.
            // It is also registered as a drag source, so it can be dragged onto the workspace as a
            // floating command.
            if (current is ButtonBase button && fields.TryGetValue(button, out var label)
                && PhotoPersonal.Commands.Any(command => command.Field == button.Name
                                                          && command.Area == area))
            {
                _photoPersonalActions.Add(button.Name, new PhotoPersonalAction(button.Name, label!, button));
                _photoToolbarDragging?.AddSource(button, button.Name);
            }
            foreach (var child in ShortcutCommandResolver.VisualAndLogicalChildren(current))
                Visit(child, area);
        }

        Visit(root, "Objektbearbeitung");
    }

    private ToggleButton CreatePhotoToolbarButton(PhotoPersonalAction action)
    {
        var button = new ToggleButton
        {
            ToolTip = action.Label,
            Margin = new Thickness(2),
            Padding = new Thickness(7, 5, 7, 5),
            ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate"),
            Template = CreateToolTemplate(false)
        };
        PersonalToolbarReordering.Identify(button, action.Id);
        // All bindings read from the source button one-way, so the original button stays the only
        // authority over content, state and enablement.
        button.SetBinding(ContentControl.ContentProperty,
            new Binding("Content") { Source = action.Source });
        button.SetBinding(IsEnabledProperty,
            new Binding("IsEnabled") { Source = action.Source });
        button.SetBinding(LastUsedButton.IsLastUsedProperty,
            new Binding { Path = new PropertyPath(LastUsedButton.IsLastUsedProperty), Source = action.Source,
                Mode = BindingMode.OneWay });
        // Visibility follows IsEnabled, so an action that is currently unavailable is hidden from
        // the personal toolbar rather than shown greyed out.
        button.SetBinding(VisibilityProperty,
            new Binding("IsEnabled") { Source = action.Source,
                Converter = new BooleanToVisibilityConverter() });
        if (action.Source is ToggleButton source)
            button.SetBinding(ToggleButton.IsCheckedProperty,
                new Binding("IsChecked") { Source = source, Mode = BindingMode.OneWay });
        if (action.Source is PixelWasteReviewButton)
            button.SetBinding(PixelWasteReviewButton.IsDeleteModeProperty,
                new Binding { Path = new PropertyPath(PixelWasteReviewButton.IsDeleteModeProperty), Source = action.Source,
                    Mode = BindingMode.OneWay });
        if (action.Source is RegionScanButton)
            button.SetBinding(RegionScanButton.IsPreviewActiveProperty,
                new Binding { Path = new PropertyPath(RegionScanButton.IsPreviewActiveProperty), Source = action.Source,
                    Mode = BindingMode.OneWay });
        button.Click += (_, _) =>
        {
            // The click can still arrive after the source was disabled, and in that case nothing
            // is forwarded.
            if (!action.Source.IsEnabled) return;
            // The toggle state is flipped before Click is raised, so handlers of the source see
            // the new IsChecked value.
            if (action.Source is PixelWasteReviewButton pixelWaste) pixelWaste.Activate();
            else if (action.Source is RegionScanButton regionScan) regionScan.Activate();
            else if (action.Source is ToggleButton source)
                source.SetCurrentValue(ToggleButton.IsCheckedProperty, !source.IsChecked.GetValueOrDefault());
            action.Source.RaiseEvent(new RoutedEventArgs(
                ButtonBase.ClickEvent, action.Source));
            // The mirror is a ToggleButton and becomes checked on every click. For non-toggle
            // sources it is unchecked again so it does not stay latched.
            if (action.Source is not ToggleButton)
                button.IsChecked = false;
        };
        return button;
    }

    /// <summary>
    /// Each valid index is yielded once, followed by its photo-scan alternative unless that
    /// alternative is still pending area review. Out-of-range indices are skipped silently.
    /// </summary>
    private IEnumerable<int> WithPhotoScanAlternatives(IEnumerable<int> indices)
    {
        var result = new HashSet<int>();
        foreach (var index in indices)
        {
            if (index < 0 || index >= _recognizedObjects.Count) continue;
            if (result.Add(index)) yield return index;
            if (_recognizedObjects[index].PhotoScanAlternativeId is { } id)
            {
                var alternative = Array.IndexOf(_objectIds, id);
                if (alternative >= 0 && !_pendingAreaReviewIds.Contains(id)
                    && result.Add(alternative)) yield return alternative;
            }
        }
    }

    private void PhotoProtectionVisibilityChanged(object sender, RoutedEventArgs args)
    {
        // Clearing the cached state forces every drawing to rebuild. Nothing is redrawn while the
        // corrected view is not shown.
        foreach (var drawing in _objectDrawings.Values) drawing.State = null;
        if (_showCorrected) DrawRecognizedObjects();
    }

    private void InitializePhotoProtection()
    {
        _showPhotoProtectionFrames.ContentTemplate =
            (DataTemplate)FindResource("ActionContentTemplate");
        _showPhotoProtectionFrames.Checked += PhotoProtectionVisibilityChanged;
        _showPhotoProtectionFrames.Unchecked += PhotoProtectionVisibilityChanged;
        _measureProtection.ContentTemplate = (DataTemplate)FindResource("ActionContentTemplate");
        _measureProtection.SetBinding(VisibilityProperty,
            new Binding("IsChecked") { Source = _measure,
                Converter = new BooleanToVisibilityConverter() });
        _measureProtection.SetBinding(IsEnabledProperty,
            new Binding("IsEnabled") { Source = _measure });
        _measureProtection.Checked += (_, _) =>
        {
            _measure.IsChecked = true;
            ResetProtectionMeasurement();
            _status.Text = "Schutzrahmen messen: Zwei Messpunkte setzen, mindestens einen am Objekt · Enter übernimmt das Rahmenmaß.";
        };
        _measureProtection.Unchecked += (_, _) => ResetProtectionMeasurement();
        _measure.Unchecked += (_, _) => _measureProtection.IsChecked = false;
        _photoProtection.Checked += (_, _) =>
        {
            _canvas.Focus();
            _status.Text = "Objekt für den Schutzrahmen anklicken · Doppelklick öffnet "
                + "Rahmeneigenschaften · Entf entfernt gewählte Schutzrahmen · Esc beendet.";
        };
        PreviewKeyDown += (_, args) =>
        {
            // Keys typed into text boxes are left alone, so Escape and Delete there do not end the
            // mode or remove frames.
            if (!_photoProtection.IsChecked.GetValueOrDefault()
                || args.OriginalSource is TextBoxBase) return;
            if (args.Key == Key.Escape)
            {
                _photoProtection.IsChecked = false;
                args.Handled = true;
            }
            else if (args.Key == Key.Delete && !args.IsRepeat)
            {
                // The frame selection wins over the single selected object. If neither exists,
                // nothing is removed.
                var targets = _frameSelection.Count > 0 ? _frameSelection.ToArray()
                    : SelectedObject >= 0 ? [SelectedObject] : [];
                foreach (var index in targets)
                    if (_recognizedObjects[index].HasProtectionFrame)
                        SetPhotoProtection(index, false);
                args.Handled = true;
            }
        };
    }

    private void ResetProtectionMeasurement()
    {
        _measureStart = _measureEnd = null;
        _measureStartSegment = _measureTargetId = null;
        _measureCommitted = _measureForObjectDimensions = false;
        DrawMeasurement();
    }

    private void ConfirmPhotoProtectionMeasurement(Vector span)
    {
        // The index is -1 when no object was touched or its id is no longer in _objectIds.
        var index = _measureTargetId is { } id ? Array.IndexOf(_objectIds, id)
            : -1;
        if (index < 0)
            _status.Text = "Mindestens ein Messpunkt muss das Objekt berühren, dem der Schutzrahmen zugeordnet werden soll.";
        else
        {
            var length = span.Length * _corrected.MmPerPixel;
            // A non-finite length covers a span or scale that is not a usable number.
            if (!double.IsFinite(length) || length is <= 0 or > 10000)
                _status.Text = "Das Rahmenmaß muss größer 0 und höchstens 10000 mm sein.";
            else
            {
                var old = _recognizedObjects[index];
                var basis = PhotoProtectionBasis(index);
                var width = old.ProtectionWidthMm ?? basis.Width.Length * _corrected.MmPerPixel;
                var height = old.ProtectionHeightMm
                    ?? basis.Height.Length * _corrected.MmPerPixel;
                // A circular object gets a square frame of the measured length. Otherwise the span
                // sets whichever axis it projects onto more. For example, a span of (30, 10)
                // against an x-aligned width axis gives |30| ≥ |10|, so the width is set. Ties go
                // to the width.
                if (old.Label.CircleRadius > 0) width = height = length;
                else if (Math.Abs(Vector.Multiply(span, basis.Width) / basis.Width.Length)
                    >= Math.Abs(Vector.Multiply(span, basis.Height) / basis.Height.Length))
                    width = length;
                else height = length;
                // The pre-edit state is recorded before the object is replaced so the change can
                // be undone.
                RememberShapeEdit(index, old, _objectOffsets[index]);
                SetRecognizedObject(index, old with {
                    HasProtectionFrame = true,
                    ProtectionWidthMm = width,
                    ProtectionHeightMm = height,
                    ProtectionOffsetMm = 0 }, false);
                DrawRecognizedObjects();
                _measureCommitted = true;
                _status.Text = $"Schutzrahmen {width:0.###} × {height:0.###} mm mittig " +
                    "am berührten Objekt ausgerichtet. Objektmaße und Tiefe unverändert.";
                ReleaseMeasuredObject(index);
            }
        }
    }

    private void SetPhotoProtection(int index, bool value)
    {
        var old = _recognizedObjects[index];
        if (old.HasProtectionFrame == value) return;
        RememberShapeEdit(index, old, _objectOffsets[index]);
        // Removing a frame clears its stored size and offset. Re-adding one keeps whatever values
        // the object still carries.
        SetRecognizedObject(index, old with {
            HasProtectionFrame = value,
            ProtectionWidthMm = value ? old.ProtectionWidthMm : null,
            ProtectionHeightMm = value ? old.ProtectionHeightMm : null,
            ProtectionOffsetMm = value ? old.ProtectionOffsetMm : 0 }, false);
        _framedObject = index;
        SelectedObject = index;
        DrawRecognizedObjects();
        UpdateButtons();
        _status.Text = value
            ? "Schutzrahmen gesetzt. Er ist rein visuell und wird nicht exportiert."
            : "Schutzrahmen entfernt; Objekt bleibt erhalten.";
    }

    private (Point Center, Vector Width, Vector Height) PhotoProtectionBasis(int index)
    {
        var corners = OrientedFrameCorners(index);
        // Corners 0 and 3 are treated as diagonal, so their midpoint is the center. The edges from
        // corner 0 to corners 1 and 2 give the width and height axes.
        return (corners[0] + (corners[3] - corners[0]) / 2, corners[1] - corners[0],
            corners[2] - corners[0]);
    }

    private Geometry PhotoProtectionOutline(int index, Geometry? placed = null)
    {
        var recognized = _recognizedObjects[index];
        placed ??= ShadowBoardDesigner.Services.BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value);
        // A positive offset takes precedence over any stored width or height, and the outline is
        // grown uniformly instead of scaled.
        if (recognized.ProtectionOffsetMm > 0)
            return BoardClearanceCheck.Expand(placed,
                recognized.ProtectionOffsetMm / _corrected.MmPerPixel,
                1 / _corrected.MmPerPixel);
        if (recognized.ProtectionWidthMm is null && recognized.ProtectionHeightMm is null)
            return placed;
        var basis = PhotoProtectionBasis(index);
        var width = basis.Width.Length;
        var height = basis.Height.Length;
        // A collapsed basis would produce a division by near zero, so the unscaled outline is
        // returned instead.
        if (width <= 0.001 || height <= 0.001) return placed;
        var unitWidth = basis.Width / width;
        var unitHeight = basis.Height / height;
        // The local frame has the basis axes as unit columns and the basis center as origin.
        // Inverting it, scaling, and appending it again scales the outline about the frame center
        // along the frame axes. For example, with a 100 px basis width, 0.5 mm per pixel and
        // ProtectionWidthMm 60, scaleX is 60 / (0.5 × 100) = 1.2.
        var local = new Matrix(unitWidth.X, unitWidth.Y, unitHeight.X, unitHeight.Y,
            basis.Center.X, basis.Center.Y);
        if (!local.HasInverse) return placed;
        var transform = local;
        transform.Invert();
        var scaleX = recognized.ProtectionWidthMm is { } widthMm
            ? widthMm / (_corrected.MmPerPixel * width) : 1;
        var scaleY = recognized.ProtectionHeightMm is { } heightMm
            ? heightMm / (_corrected.MmPerPixel * height) : 1;
        transform.Scale(scaleX, scaleY);
        transform.Append(local);
        return ShadowBoardDesigner.Services.BoardRecessProfile.Transform(placed, transform);
    }

    /// <summary>
    /// Returns the topmost visible protection frame whose stroke is hit.
    /// </summary>
    private int HitPhotoProtection(Point point)
    {
        if (_corrected is null
            || !_showPhotoProtectionFrames.IsChecked.GetValueOrDefault()) return -1;
        // The hit pen is 2 mm wide, converted to pixels.
        var pen = new Pen(Brushes.Black, 2 / _corrected.MmPerPixel);
        // Newest frame is checked first for overlapping frame hit targets.
        for (var index = _recognizedObjects.Count - 1; index >= 0; index--)
        {
            if (!_recognizedObjects[index].HasProtectionFrame || _hiddenObjectFills[index]) continue;
            var outline = PhotoProtectionOutline(index);
            var bounds = outline.Bounds;
            // The bounds are widened by the pen thickness before the cheap Contains test, so
            // strokes lying on the edge are not rejected before StrokeContains runs.
            bounds.Inflate(pen.Thickness, pen.Thickness);
            if (bounds.Contains(point) && outline.StrokeContains(pen, point))
                return index;
        }
        return -1;
    }
}
