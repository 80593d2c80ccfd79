using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    /// <summary>
    /// Returns an undo action that puts the window back to the state it had at this call. Arrays
    /// and sets are copied now, so later in-place edits cannot reach the snapshot.
    /// _recognizedObjects and _objectIds are kept as the same references, not copied here.
    /// </summary>
    private Action CaptureDeletionState()
    {
        var objects = _recognizedObjects;
        var ids = _objectIds;
        var scales = _objectScales.ToArray();
        var heightRatios = _heightRatios.ToArray();
        var hiddenFills = _hiddenObjectFills.ToArray();
        var matColors = _useMatColor.ToArray();
        var offsets = _objectOffsets.ToArray();
        var radii = _cornerRadii.ToArray();
        var depths = _objectDepths.ToArray();
        var editedDepths = _depthWasEdited.ToArray();
        int selected = SelectedObject;
        int framed = _framedObject;
        var frameSelection = _frameSelection.ToArray();
        Rect? deletionSelectionFrame = _deletionSelectionFrame;
        var pendingReview = _pendingAreaReviewIds.ToArray();
        var keptWaste = _keptWasteIds.ToArray();
        var waste = _wasteIds.ToArray();
        bool reviewing = _wasteReview.IsChecked == true;
        bool areaOnly = _areaReviewOnly;
        bool photoAreaScanAvailable = _photoAreaScanAvailable;
        bool additionalPhotoRegionScanCompleted = _additionalPhotoRegionScanCompleted;
        var rejectedFigures = _rejectedFigureContours.ToArray();
        // Each object's anchor dictionary is copied, so moving a badge after this point does not
        // change the snapshot.
        var badgeAnchors = _photoBadgeAnchors.ToDictionary(
            pair => pair.Key,
            pair => new Dictionary<string, StoredBoardPoint>(pair.Value));
        // The restore copies every snapshot array and set again before handing it out. The
        // snapshot itself is never modified, so the same action can be run more than once.
        return () =>
        {
            _photoBadgeAnchors.Clear();
            foreach (var (objectId, anchors) in badgeAnchors)
            {
                _photoBadgeAnchors[objectId] = new Dictionary<string, StoredBoardPoint>(anchors);
            }
            // Clearing each cached drawing state forces the full redraw below to rebuild every
            // object from the restored data.
            foreach (var drawing in _objectDrawings.Values)
            {
                drawing.State = null;
            }
            _rejectedFigureContours.Clear();
            _rejectedFigureContours.AddRange(rejectedFigures);
            _recognizedObjects = objects;
            _objectIds = ids;
            _objectScales = scales.ToArray();
            _heightRatios = heightRatios.ToArray();
            _hiddenObjectFills = hiddenFills.ToArray();
            _useMatColor = matColors.ToArray();
            _objectOffsets = offsets.ToArray();
            _cornerRadii = radii.ToArray();
            _objectDepths = depths.ToArray();
            _depthWasEdited = editedDepths.ToArray();
            _pendingAreaReviewIds.Clear();
            _pendingAreaReviewIds.UnionWith(pendingReview);
            _keptWasteIds.Clear();
            _keptWasteIds.UnionWith(keptWaste);
            _wasteIds.Clear();
            _wasteIds.UnionWith(waste);
            _areaReviewOnly = areaOnly;
            _photoAreaScanAvailable = photoAreaScanAvailable;
            _additionalPhotoRegionScanCompleted = additionalPhotoRegionScanCompleted;
            // The flag is set around IsChecked so change handlers can tell a restore apart from a
            // user toggle. The finally block clears it even if a handler throws.
            _restoringWasteReview = true;
            try
            {
                _wasteReview.IsChecked = reviewing;
            }
            finally
            {
                _restoringWasteReview = false;
            }
            RefreshWasteReviewButton();
            // _framedObject is restored before SelectedObject is assigned, because that setter may
            // read the framed object.
            _framedObject = framed;
            SelectedObject = selected;
            _frameSelection.Clear();
            foreach (int index in frameSelection)
            {
                _frameSelection.Add(index);
            }
            // The redraw and preview run last, after every field has been restored, so they see a
            // consistent state.
            _deletionSelectionFrame = deletionSelectionFrame;
            DrawRecognizedObjects();
            UpdateCorrectedPreview();
        };
    }

    /// <summary>
    /// Lists the interior contours in a fixed order. A group yields each of its children, a single
    /// non-empty geometry yields itself, and null or empty yields nothing. The position in this
    /// sequence is the key used by InteriorDepths and InteriorOffsets.
    /// </summary>
    private static IEnumerable<Geometry> InteriorContours(
        BinaryPolygonRecognition.RecognizedObject item) =>
        item.Interior is GeometryGroup group
            ? group.Children
            : item.Interior != null && !item.Interior.IsEmpty()
                ? [item.Interior]
                : [];

    /// <summary>
    /// Returns the contour in canvas coordinates, grown (positive) or shrunk (negative) by
    /// offsetMm. The object's transform goes on the wrapping group, so the contour geometry itself
    /// is not altered.
    /// </summary>
    private Geometry OffsetInterior(
        int objectIndex,
        Geometry contour,
        double offsetMm)
    {
        var stamped = new GeometryGroup { Transform = ObjectTransform(objectIndex) };
        stamped.Children.Add(contour);
        if (offsetMm == 0)
        {
            return stamped;
        }

        // The tolerance is 0.01 mm expressed in pixels of the corrected image.
        double tolerance = 0.01 / _corrected!.MmPerPixel;
        // Widening extends half the pen width to each side of the outline, so the pen is twice the
        // offset. At 0.5 mm/px, a 1 mm offset gives a 4 px pen and a 2 px band on each side. Round
        // joins keep offset corners rounded.
        var pen = new Pen(
            Brushes.Black,
            2 * Math.Abs(offsetMm) / _corrected.MmPerPixel)
        {
            LineJoin = PenLineJoin.Round
        };

        var band = stamped.GetWidenedPathGeometry(
            pen,
            tolerance,
            ToleranceType.Absolute);
        // Union with the band grows the contour. Excluding the band removes its inner half and
        // shrinks the contour.
        return Geometry.Combine(
            stamped,
            band,
            offsetMm > 0 ? GeometryCombineMode.Union : GeometryCombineMode.Exclude,
            null,
            tolerance,
            ToleranceType.Absolute);
    }

    private void EditObjectProperties(int index, Point screenPoint)
    {
        // Only one properties dialog is open at a time. A second request brings the open one to
        // the front.
        if (_photoPropertiesDialog is { IsVisible: true } openDialog)
        {
            openDialog.Activate();
            return;
        }
        // The unsigned cast also rejects negative indexes.
        if ((uint)index >= (uint)_recognizedObjects.Count ||
            index >= _objectIds.Length || _corrected == null)
        {
            return;
        }

        var item = _recognizedObjects[index];
        if (item.IsRecognitionTemplate)
        {
            _status.Text = "Die lila Ursprungskontur ist eine Vorlage ohne Frästiefe. Zuerst Vorlage scannen ausführen.";
            return;
        }
        bool circle = item.Label.CircleRadius > 0;
        var parametricWave = item.Wave;
        double baseWidth = ObjectWidthMm(index);
        double baseHeight = (item.Rectangle?.Height ?? item.Outline.Bounds.Height) *
            _corrected.MmPerPixel;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var dialog = new Window
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = "Objekteigenschaften",
            Width = 360,
            MaxHeight = 680,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        NumericInputCalculations.SetEnabled(panel, true);
        var width = new TextBox
        {
            Text = (parametricWave?.LengthMm ??
                baseWidth * _objectScales[index]).ToString("0.###")
        };
        panel.Children.Add(new Label
        {
            Content = parametricWave != null
                ? "Länge (mm)"
                : circle ? "Durchmesser (mm)" : "Breite (mm)",
            Target = width
        });
        panel.Children.Add(width);
        var height = new TextBox
        {
            Text = (parametricWave?.WidthMm ??
                baseHeight * _objectScales[index] *
                _heightRatios[index]).ToString("0.###")
        };
        if (!circle)
        {
            panel.Children.Add(new Label
            {
                Content = parametricWave != null ? "Schlitzmaß (mm)" : "Höhe (mm)",
                Target = height
            });
            panel.Children.Add(height);
        }
        var widening = parametricWave == null
            ? null
            : new WaveWideningEditor(parametricWave.Widening);
        if (widening != null)
        {
            panel.Children.Add(widening);
        }
        var percent = new TextBox { Text = $"{_objectScales[index] * 100:0.###}" };
        if (parametricWave == null)
        {
            panel.Children.Add(new Label { Content = "Skalierung (%)", Target = percent });
            panel.Children.Add(percent);
        }
        var radius = new TextBox { Text = $"{_cornerRadii[index]:0.###}" };
        if (item.Rectangle != null)
        {
            panel.Children.Add(new Label { Content = "Eckenradius (mm)", Target = radius });
            panel.Children.Add(radius);
        }
        var depth = new TextBox { Text = _objectDepths[index].ToString() };
        panel.Children.Add(new Label
        {
            Content = $"Bearbeitungstiefe (0–{_maximumDepth} mm)",
            Target = depth
        });
        panel.Children.Add(depth);
        var error = new TextBlock
        {
            Foreground = Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(error);

        // The editor holds the dialog's state and applies each field: size and scale as typed,
        // depth, wave and interior values when a field is left, confirmed with Enter or the
        // dialog closes. It records at most one undo step per dialog.
        var editor = new ObjectDialog
        {
            window = this, error = error, dialog = dialog, index = index, item = item,
            percent = percent, radius = radius, width = width, height = height, depth = depth,
            widening = widening, baseWidth = baseWidth, baseHeight = baseHeight, circle = circle,
            screenPoint = screenPoint
        };

        var interiorList = new StackPanel();
        foreach (var (contour, interiorIndex) in InteriorContours(item)
                     .Select((geometry, number) => (geometry, number)))
        {
            // The click point is converted to canvas coordinates so it can be tested against each
            // contour below.
            var interiorPoint = ((Visual)_canvas).PointFromScreen(screenPoint);
            var interiorDepth = new TextBox
            {
                Text = item.InteriorDepths.TryGetValue(interiorIndex, out int storedDepth)
                    ? storedDepth.ToString()
                    : "",
                ToolTip = "0 mm löscht die Innenkontur. Ein leeres Feld nimmt sie vom Objekt Export aus."
            };
            interiorList.Children.Add(new Label
            {
                Content = $"Innenkontur {interiorIndex + 1} · Tiefe (mm)",
                Target = interiorDepth
            });
            interiorList.Children.Add(interiorDepth);
            var interiorOffset = new TextBox
            {
                Text = $"{item.InteriorOffsets.GetValueOrDefault(interiorIndex):+0.###;-0.###;0}",
                ToolTip = "Plus erweitert die Kontur, Minus zieht sie nach innen."
            };
            var scope = new InteriorScope { interiorIndex = interiorIndex, contour = contour, editor = editor };
            var interiorFields = new lk { depthField = interiorDepth, offsetField = interiorOffset, interior = scope };
            // The field of the contour under the click gets focus. The test uses the offset shape,
            // so a click on a grown border still counts.
            if (OffsetInterior(index, contour, item.InteriorOffsets.GetValueOrDefault(interiorIndex))
                .FillContains(interiorPoint))
            {
                dialog.Loaded += interiorFields.OnLoaded;
            }
            editor.BindField(interiorDepth, interiorFields.ApplyDepth);

            interiorList.Children.Add(new Label
            {
                Content = $"Innenkontur {interiorIndex + 1} · Konturabweichung (mm)",
                Target = interiorOffset
            });
            interiorList.Children.Add(interiorOffset);
            var offsetEditor = new InteriorOffsetEditor
            {
                offsetField = interiorOffset,
                ffi = new ffi
                {
                    interiorIndex = interiorIndex, contour = contour,
                    ffg = new ffg { error = error, fee = this, index = index, item = item, editor = editor }
                }
            };
            editor.BindField(interiorOffset, offsetEditor.ApplyOffset);
            var deleteInterior = ActionButton(
                $"Innenkontur {interiorIndex + 1} entfernen", scope.Remove);
            deleteInterior.ToolTip = "Diese Innenkontur und ihre Frästiefe entfernen.";
            interiorList.Children.Add(deleteInterior);
            var stanzen = ActionButton(
                $"Innenkontur {interiorIndex + 1} stanzen", interiorFields.MakeThrough);
            stanzen.ToolTip =
                $"Diese Innenkontur als Durchbruch mit {PhotoThroughDepth} mm Tiefe stanzen; Außenkontur bleibt erhalten.";
            interiorList.Children.Add(stanzen);
        }
        if (interiorList.Children.Count > 0)
        {
            panel.Children.Add(new ScrollViewer
            {
                MaxHeight = 180,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = interiorList
            });
        }

        percent.TextChanged += editor.OnPercentChanged;
        radius.TextChanged += editor.OnRadiusChanged;
        if (parametricWave == null)
        {
            width.TextChanged += editor.OnWidthChanged;
            height.TextChanged += editor.OnHeightChanged;
        }
        else
        {
            editor.BindField(width, editor.ApplyWave);
            editor.BindField(height, editor.ApplyWave);
            var generateWave = new Button
            {
                Content = "Wellenmaße übernehmen",
                Margin = new Thickness(0, 8, 0, 0),
                IsDefault = true
            };
            generateWave.Click += editor.OnApplyWave;
            panel.Children.Add(generateWave);
        }

        // Enter on an unchanged depth still confirms it, and a typed depth is applied when the
        // dialog closes.
        editor.BindField(depth, editor.ApplyDepth, editor.AllowsMatColor, true, editor.HasEditedDepth);

        if (Enumerable.Any(InteriorContours(item)))
        {
            var removeExterior = ActionButton("Außenkontur entfernen", editor.RemoveExterior);
            removeExterior.ToolTip = "Löscht die Außenkontur. Innenkonturen bleiben an ihrer Position.";
            panel.Children.Add(removeExterior);
        }
        var ok = ActionButton("Schließen", editor.CloseDialog);
        if (item.CutGroupId != null)
        {
            var detach = ActionButton("Schnittteil lösen", editor.DetachCutPart);
            panel.Children.Add(detach);
        }
        if (parametricWave == null)
        {
            var fitGrid = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var fitCircle = ActionButton("○  Kreis erkennen", editor.FitAsCircle);
            fitCircle.ToolTip = "Passt einen Kreis an die ausgewählte Kontur an. Der Durchmesser bleibt bearbeitbar.";
            var fitRectangle = ActionButton("▭  Rechteck erkennen", editor.FitAsRectangle);
            fitRectangle.ToolTip = "Erkennt Ausrichtung und Eckenradius. Breite, Höhe und Radius bleiben bearbeitbar.";
            fitGrid.Children.Add(fitCircle);
            fitGrid.Children.Add(fitRectangle);
            if (CanSmooth(item))
            {
                var fitWaveCurve = ActionButton("Zacken als Kurve", editor.FitTeeth);
                fitWaveCurve.ToolTip = "Überbrückt Zacken mit flachen Bögen und zeichnet runde Zahnkränze als Vollkreis.";
                fitGrid.Children.Add(fitWaveCurve);
            }
            panel.Children.Add(fitGrid);
        }
        if (!circle && item.Rectangle == null && parametricWave == null)
        {
            var fitAboveBelow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var enclosingCircle = ActionButton("Mit Kreis umschließen", editor.EncloseAsCircle);
            enclosingCircle.ToolTip = "Ersetzt den Außenumriss durch einen umschließenden Kreis.";
            var enclosingRectangle = ActionButton("Mit Rechteck umschließen", editor.EncloseAsRectangle);
            enclosingRectangle.ToolTip = "Ersetzt den Außenumriss durch ein achsparalleles Rechteck.";
            fitAboveBelow.Children.Add(enclosingCircle);
            fitAboveBelow.Children.Add(enclosingRectangle);
            panel.Children.Add(fitAboveBelow);
        }
        ok.IsDefault = true;
        ok.IsCancel = true;
        if (item.HasProtectionFrame)
        {
            panel.Children.Add(PhotoProtectionFields(index, editor));
        }
        panel.Children.Add(ok);
        // The dialog opens next to the clicked point with the first size field selected.
        dialog.Loaded += editor.OnDialogLoaded;
        _photoPropertiesDialog = dialog;
        try
        {
            dialog.ShowDialog();
        }
        finally
        {
            // The field is cleared only if it still refers to this dialog, so a newer dialog is
            // not forgotten.
            if (ReferenceEquals(_photoPropertiesDialog, dialog))
            {
                _photoPropertiesDialog = null;
            }
        }
        // The button handlers only set flags. The removal and detach run after the dialog has
        // closed.
        if (editor.removedInterior is int removedIndex)
        {
            RemovePhotoInterior(index, removedIndex);
        }
        if (editor.detachCutPart)
        {
            DetachPhotoCutPart(index);
        }
        UpdateButtons();
        // An object refitted as a recognised circle or rectangle is framed, so its handles fit
        // the new shape to the photo at once.
        if (editor.refitted)
        {
            _frameSelection.Clear();
            _framedObject = index;
            SelectedObject = index;
            DrawRecognizedObjects();
        }
    }

    /// <summary>
    /// Size fields of an object's protection frame: width and height of the scaled frame, or an
    /// even distance around the outline, which takes precedence when above zero.
    /// </summary>
    private FrameworkElement PhotoProtectionFields(int index, ObjectDialog editor)
    {
        var item = _recognizedObjects[index];
        var basis = PhotoProtectionBasis(index);
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        panel.Children.Add(new TextBlock { Text = "Schutzrahmen", FontWeight = FontWeights.SemiBold });
        TextBox Field(string label, double value)
        {
            var box = new TextBox { Text = value.ToString("0.###") };
            panel.Children.Add(new Label { Content = label, Target = box });
            panel.Children.Add(box);
            return box;
        }
        var frameWidth = Field("Rahmenbreite (mm)", item.ProtectionWidthMm ?? basis.Width.Length * _corrected!.MmPerPixel);
        var frameHeight = Field("Rahmenhöhe (mm)", item.ProtectionHeightMm ?? basis.Height.Length * _corrected!.MmPerPixel);
        var frameOffset = Field("Abstand zur Kontur (mm)", item.ProtectionOffsetMm);
        bool Apply(TextBox box, bool offset)
        {
            if (!double.TryParse(box.Text, out var value) || !double.IsFinite(value)
                || (offset ? value < 0 : value <= 0) || value > 10000)
            {
                editor.error.Text = offset
                    ? "Der Abstand muss zwischen 0 und 10000 mm liegen."
                    : "Das Rahmenmaß muss größer 0 und höchstens 10000 mm sein.";
                return false;
            }
            var current = _recognizedObjects[index];
            var changed = ReferenceEquals(box, frameWidth) ? current with { ProtectionWidthMm = value }
                : ReferenceEquals(box, frameHeight) ? current with { ProtectionHeightMm = value }
                : current with { ProtectionOffsetMm = value };
            if (changed == current) return true;
            editor.RememberEdit();
            SetRecognizedObject(index, changed, false);
            editor.error.Text = "";
            DrawRecognizedObjects();
            return true;
        }
        editor.BindField(frameWidth, () => Apply(frameWidth, false));
        editor.BindField(frameHeight, () => Apply(frameHeight, false));
        editor.BindField(frameOffset, () => Apply(frameOffset, true));
        return panel;
    }
}
