using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

// Kept out of the build: the first commit's inline EditObjectProperties. The photo window's
// properties dialog now runs through its ObjectDialog / InteriorScope / lk twins (PhotoRectificationWindow.ObjectProperties.cs);
// this copy calls about 25 members and types that no file of the project declares
// (SetScaleMaintainingExactWidth, ExactScaledWidth, RefitObjectAs*, StartFrameFit, WaveOutlineFactory,
// MatDistortionCorrection, _frameMesh, ...).
internal sealed partial class PhotoRectificationWindow : Window
{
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

        // updatingScale stops the text handlers from re-entering one another. ApplyTextSize writes
        // percent.Text, which would otherwise fire ApplyTextScale again.
        bool updatingScale = false;
        bool updatingRadius = false;
        bool remembered = false;
        int? removedInterior = null;
        bool removedExterior = false;
        bool detachCutPart = false;
        bool refitted = false;
        void ApplyTextScale(object sender, TextChangedEventArgs e)
        {
            if (!updatingScale && double.TryParse(percent.Text, out var typed) && typed > 0)
            {
                updatingScale = true;
                SetScaleMaintainingExactWidth(
                    index,
                    typed / 100,
                    exactWidthMm: ExactScaledWidth(width));
                updatingScale = false;
            }
        }

        void ApplyTextRadius(object? sender, TextChangedEventArgs? e)
        {
            if (!updatingRadius && double.TryParse(radius.Text, out var typed) && typed >= 0)
            {
                updatingRadius = true;
                // The radius is stored in unscaled image pixels. At 0.2 mm/px and scale 1.5, a 3
                // mm radius is stored as 10.
                _cornerRadii[index] =
                    typed / (_corrected!.MmPerPixel * _objectScales[index]);
                DrawRecognizedObjects();
                UpdateCorrectedPreview();
                updatingRadius = false;
            }
        }

        void ApplyTextSize(object sender, TextChangedEventArgs e)
        {
            if (!updatingScale &&
                double.TryParse(width.Text, out var typedWidth) && typedWidth > 0)
            {
                updatingScale = true;
                if (circle)
                {
                    // A circle has one dimension, so the height field follows the width.
                    height.Text = width.Text;
                }
                // The scale is relative to the unscaled width. Typing 120 for a width of 80 mm
                // gives 1.5, shown as 150 %.
                double scale = typedWidth / baseWidth;
                percent.Text = $"{scale * 100:0.###}";
                SetScaleMaintainingExactWidth(
                    index,
                    scale,
                    exactWidthMm: ExactScaledWidth(width));
                updatingScale = false;
            }
        }

        void ApplyTextHeight(object sender, TextChangedEventArgs e)
        {
            if (!updatingScale &&
                double.TryParse(height.Text, out var typedHeight) && typedHeight > 0)
            {
                updatingScale = true;
                SetObjectHeight(index, typedHeight / baseHeight);
                updatingScale = false;
            }
        }

        // The preview, when given, must succeed before apply runs. The selection callback runs
        // only after apply succeeds.
        void AddDeferredInput(
            TextBox input,
            Func<bool> apply,
            Func<bool>? preview,
            bool allowEmpty,
            Func<bool>? selection)
        {
            AddDeferredNumberInput(
                dialog,
                input,
                () =>
                {
                    if (preview != null && !preview())
                    {
                        return false;
                    }
                    if (!apply())
                    {
                        return false;
                    }
                    selection?.Invoke();
                    return true;
                },
                allowEmpty: allowEmpty);
        }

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
            // The field of the contour under the click gets focus. The test uses the offset shape,
            // so a click on a grown border still counts.
            if (OffsetInterior(index, contour, item.InteriorOffsets.GetValueOrDefault(interiorIndex))
                .FillContains(interiorPoint))
            {
                dialog.Loaded += (_, _) => interiorDepth.Focus();
            }
            Func<bool> applyInteriorDepth = () =>
            {
                if (!item.InteriorDepths.TryGetValue(
                        interiorIndex,
                        out int currentInteriorDepth))
                {
                    // With no stored interior depth, the object depth is the reference for the
                    // change.
                    currentInteriorDepth = ObjectDepthMm(index);
                }
                double currentScale = _objectScales[index];
                // One pixel of slack, scaled by at least 1, is allowed past each end of the range.
                // At 0.2 mm/px and scale 2 this is 0.4 mm. Values in the slack are clamped
                // afterwards.
                double rangeToleranceMm =
                    Math.Max(currentScale, 1) * _corrected!.MmPerPixel;
                // An empty field drops the stored depth, which leaves the contour out of the
                // export. With nothing stored there is nothing to change, so the input is
                // rejected.
                if (interiorDepth.Text.Trim().Length == 0)
                {
                    if (!item.InteriorDepths.ContainsKey(interiorIndex))
                    {
                        return false;
                    }
                    if (!AddLocalChangeToHistory(
                            () =>
                            {
                                item.InteriorDepths.Remove(interiorIndex);
                                DrawRecognizedObject(index);
                                UpdateCorrectedPreview();
                            },
                            undoLabel: null,
                            previewKey: $"interior-depth-empty-{index}-{interiorIndex}",
                            () =>
                            {
                                if (item.InteriorDepths.TryGetValue(
                                        interiorIndex,
                                        out int previousDepth))
                                {
                                    interiorDepth.Text = previousDepth.ToString();
                                }
                            }))
                    {
                        return false;
                    }
                    return true;
                }
                if (!double.TryParse(
                        interiorDepth.Text,
                        NumberStyles.Float,
                        CultureInfo.CurrentCulture,
                        out double typed) ||
                    double.IsNaN(typed) ||
                    double.IsInfinity(typed) ||
                    typed < -rangeToleranceMm ||
                    typed >
                        _maximumDepth + rangeToleranceMm)
                {
                    error.Text =
                        $"Die Innenkontur-Tiefe muss zwischen 0 und {_maximumDepth} mm liegen.";
                    return false;
                }
                // The depth is clamped, then rounded half away from zero. For example, 12.5
                // becomes 13 and -0.2 becomes 0.
                int exactDepth = (int)Math.Round(
                    Math.Clamp(typed, 0, _maximumDepth),
                    MidpointRounding.AwayFromZero);
                var originalPixelWidth = OriginalObjectPixelWidthMm(index);
                var originalDepth = ObjectDepthMm(index);
                // The pixel bounds are captured before any change, and only when an existing
                // interior depth is set to 0, so the resize baseline can keep them.
                uint[]? originalInteriorPixels =
                    exactDepth == 0 &&
                    item.InteriorDepths.ContainsKey(interiorIndex)
                        ? item.Interior.RefittingPixels()
                        : null;
                // A delta of 0 counts as a deletion in the confirmation; any other delta counts as
                // a visible change.
                double delta = exactDepth - currentInteriorDepth;
                if (exactDepth == 0 &&
                    RequiresPhotoOperationConfirmation(
                        index,
                        "delete-interior-contour",
                        delta,
                        visibleChanges: delta == 0 ? 0 : 1,
                        deletedChanges: delta == 0 ? 1 : 0))
                {
                    if (!ConfirmPhotoOperation(
                            index,
                            "delete-interior-contour",
                            delta,
                            visibleChanges: delta == 0 ? 0 : 1,
                            deletedChanges: delta == 0 ? 1 : 0))
                    {
                        // When the user declines, the field is reset to the current depth so the
                        // rejected text is not kept.
                        interiorDepth.Text = currentInteriorDepth.ToString();
                        return false;
                    }
                    remembered = true;
                }
                // The definition and exact sizes are read now, before the history action can
                // replace the object.
                var changeDefinition = _recognizedObjects[index].ParametricDefinition;
                var exactWidth = ExactScaledWidth(width);
                var exactHeight = ExactScaledHeight(height);
                return AddLocalChangeToHistory(() =>
                {
                    item.InteriorDepths[interiorIndex] = exactDepth;
                    SetObjectSizeBaseline(
                        index,
                        originalPixelWidth,
                        originalDepth,
                        preservedPixelBounds: originalInteriorPixels);
                    // The object may be replaced when its size is set. Dependent radius controls
                    // are updated only when the instance changes; point controls are always
                    // updated.
                    var before = _recognizedObjects[index];
                    SetDefinitionSize(index, exactWidth, exactHeight);
                    SetScaleMaintainingExactWidth(
                        index,
                        currentScale,
                        updateFrame: false,
                        protectionWidthMm: exactWidth);
                    var after = _recognizedObjects[index];
                    if (!ReferenceEquals(before, after))
                    {
                        UpdateDependentCutRadiusControls(index, before, after);
                    }
                    UpdateDependentCutPointControls(index, before, after);
                    DrawRecognizedObjects();
                    UpdateCorrectedPreview();
                    DebounceProtectionUpdate();
                }, "Innenkontur-Tiefe", $"interior-depth-{index}-{interiorIndex}", () =>
                {
                    if (item.InteriorDepths.TryGetValue(
                            interiorIndex,
                            out int previousDepth))
                    {
                        interiorDepth.Text = previousDepth.ToString();
                    }
                }, changeDefinition);
            };
            AddDeferredInput(interiorDepth, applyInteriorDepth, null, true, null);

            var interiorOffset = new TextBox
            {
                Text = $"{item.InteriorOffsets.GetValueOrDefault(interiorIndex) * _objectScales[index] * _corrected.MmPerPixel:+0.###;-0.###;0}",
                ToolTip = "Plus erweitert die Kontur, Minus zieht sie nach innen."
            };
            interiorList.Children.Add(new Label
            {
                Content = $"Innenkontur {interiorIndex + 1} · Konturabweichung (mm)",
                Target = interiorOffset
            });
            interiorList.Children.Add(interiorOffset);
            var deleteInterior = ActionButton(
                $"Innenkontur {interiorIndex + 1} entfernen",
                () =>
                {
                    removedInterior = interiorIndex;
                    dialog.Close();
                });
            deleteInterior.ToolTip = "Diese Innenkontur und ihre Frästiefe entfernen.";
            interiorList.Children.Add(deleteInterior);
            var stanzen = ActionButton(
                $"Innenkontur {interiorIndex + 1} stanzen",
                () =>
                {
                    // Punching sets both this contour and the whole object to the through depth.
                    item.InteriorDepths[interiorIndex] = PhotoThroughDepth;
                    SetObjectDepth(index, PhotoThroughDepth);
                    dialog.Close();
                });
            stanzen.ToolTip =
                $"Diese Innenkontur als Durchbruch mit {PhotoThroughDepth} mm Tiefe stanzen; Außenkontur bleibt erhalten.";
            interiorList.Children.Add(stanzen);
            AddDeferredInput(interiorOffset, () =>
            {
                double scale = _objectScales[index];
                double toleranceMm = Math.Max(scale, 1) * _corrected!.MmPerPixel;
                double offsetText = 0;
                // An empty offset field shows the stored value again and removes the entry. The
                // input counts as applied only if an entry existed.
                if (interiorOffset.Text.Trim().Length == 0)
                {
                    double originalOffset =
                        item.InteriorOffsets.TryGetValue(
                            interiorIndex,
                            out double offset)
                            ? offset
                            : 0;
                    interiorOffset.Text =
                        $"{originalOffset * scale * _corrected.MmPerPixel:+0.###;-0.###;0}";
                    return item.InteriorOffsets.Remove(interiorIndex);
                }
                if (double.TryParse(interiorOffset.Text, out offsetText))
                {
                    if (offsetText < -toleranceMm ||
                        offsetText >
                            baseWidth * scale + toleranceMm)
                    {
                        error.Text =
                            "Die Innenkontur-Abweichung muss außerhalb des Außenrahmens liegen.";
                        return false;
                    }
                    // The offset is stored in unscaled pixels. At 0.2 mm/px and scale 2, 1 mm
                    // becomes 2.5. Magnitudes up to 0.001 px in millimetres are treated as 0.
                    double correctedPixels =
                        offsetText / _corrected.MmPerPixel;
                    double offsetPixels = Math.Abs(offsetText) <=
                        _corrected.MmPerPixel * 0.001
                        ? 0
                        : correctedPixels / scale;
                    var changeDefinition = _recognizedObjects[index].ParametricDefinition;
                    return AddLocalChangeToHistory(() =>
                    {
                        if (offsetText == 0)
                        {
                            item.InteriorOffsets.Remove(interiorIndex);
                        }
                        else
                        {
                            item.InteriorOffsets[interiorIndex] = offsetPixels;
                        }
                        DrawRecognizedObject(index);
                        UpdateCorrectedPreview();
                    }, "Innenkontur-Abweichung",
                        $"interior-offset-{index}-{interiorIndex}", () =>
                    {
                        double scale = _objectScales[index];
                        double originalOffset = item.InteriorOffsets.TryGetValue(
                            interiorIndex,
                            out double current)
                            ? current
                            : 0;
                        interiorOffset.Text =
                            $"{originalOffset * scale * _corrected!.MmPerPixel:+0.###;-0.###;0}";
                    }, changeDefinition);
                }
                return false;
            }, null, false, null);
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

        percent.TextChanged += ApplyTextScale;
        radius.TextChanged += ApplyTextRadius;

        Func<bool>? applyWaveDimensions = null;

        if (parametricWave == null)
        {
            ((TextBox)width).TextChanged += ApplyTextSize;
            ((TextBox)height).TextChanged += ApplyTextHeight;
        }
        else
        {
            applyWaveDimensions = () =>
            {
                if (!double.TryParse(
                        width.Text,
                        NumberStyles.Float,
                        CultureInfo.CurrentCulture,
                        out double length) ||
                    !double.TryParse(
                        height.Text,
                        NumberStyles.Float,
                        CultureInfo.CurrentCulture,
                        out double slotWidth) ||
                    length <= 0 ||
                    slotWidth <= 0)
                {
                    error.Text = "Länge und Schlitzmaß müssen größer als 0 mm sein.";
                    return false;
                }
                if (widening!.TryGetDefinition(
                        parametricWave.SlotSeparationMm,
                        out var wideningDefinition,
                        out var wideningError) != true)
                {
                    error.Text = wideningError;
                    return false;
                }

                // A wave template edits itself; a generated wave edits its template.
                int waveIndex = item.IsWaveTemplate ? index : item.TemplateIndex;
                WaveOutlineFactory.Dimensions? currentPreview = null;
                    // The measured section is used only when a frame mesh with triangles and a
                    // complete frame scale exist.
                    if (_frameMesh != null && _frameMesh.Triangles.Count > 0 &&
                        _frameScale.IsComplete)
                    {
                    currentPreview = WaveOutlineFactory.Evaluate(
                        Mat.WorldToDistortedBed(
                            _corrected.FrameMillimeters(item.Outline)),
                        _frameMesh,
                        _frameScale,
                        MatDistortionCorrection.Direct);
                }
                // Without a measurement, the width is at least 5 % of the length; a length of 200
                // mm gives at least 10 mm.
                double derivedWidth = currentPreview == null
                    ? Math.Max(parametricWave.WidthMm, length * 0.05)
                    : _corrected.MmPerPixel * currentPreview.SectionHeightPx;
                var definition = ParametricFigureDefinition.ForWave(
                    ObjectIds.GenerateShared(),
                    length,
                    Math.Max(slotWidth, 10 * double.Epsilon),
                    parametricWave.ThicknessMm,
                    wideningDefinition,
                    parametricWave.SlotSeparationMm,
                    derivedWidth);
                ReplaceRecognizedObjectWithTemplate(waveIndex, definition);
                // item is reassigned because the template was replaced. Closures created earlier,
                // including the interior handlers, now see the new object at this dialog's index;
                // a generated wave keeps its own index and reads its template separately.
                var template = _recognizedObjects[waveIndex];
                item = _recognizedObjects[index];
                BeginWaveRegeneration(
                    waveIndex,
                    template,
                    (_objectOffsets[waveIndex].X, _objectOffsets[waveIndex].Y),
                    1,
                    null,
                    _useMatColor[waveIndex],
                    null,
                    "parametrische Welle aktualisieren",
                    true);
                remembered = true;
                double templateLength = template.Wave!.LengthMm;
                // The fields show the regenerated template's values, which may differ from what
                // was typed.
                width.Text = templateLength.ToString("0.###");
                height.Text = template.Wave.WidthMm.ToString("0.###");
                DrawRecognizedObjects();
                PlaceObjectOnFrame(waveIndex);
                UpdateCorrectedPreview();
                DebounceProtectionUpdate();
                error.Text = "";
                return true;
            };
            AddDeferredInput(width, applyWaveDimensions, null, false, null);
            AddDeferredInput(height, applyWaveDimensions, null, false, null);
            var generateWave = new Button
            {
                Content = "Wellenmaße übernehmen",
                Margin = new Thickness(0, 8, 0, 0),
                IsDefault = true
            };
            generateWave.Click += (_, _) => applyWaveDimensions();
            panel.Children.Add(generateWave);
        }

        Func<bool> applyDepth = () =>
        {
            if (double.TryParse(depth.Text, out double rawDepth))
            {
                // The object depth is clamped to 0…_maximumDepth and rounded half away from zero.
                // Unparsable text leaves the depth unchanged.
                _objectDepths[index] = (int)Math.Round(
                    Math.Min(_maximumDepth, Math.Max(0, rawDepth)),
                    MidpointRounding.AwayFromZero);
                _depthWasEdited[index] = true;
                DrawRecognizedObjects();
                UpdateCorrectedPreview();
                return true;
            }
            return false;
        };
        AddDeferredInput(depth, applyDepth, null, true, null);

        if (Enumerable.Any(InteriorContours(item)))
        {
            var removeExterior = ActionButton("Außenkontur entfernen", () =>
            {
                removedExterior = true;
                dialog.Close();
            });
            removeExterior.ToolTip = "Löscht die Außenkontur. Innenkonturen bleiben an ihrer Position.";
            panel.Children.Add(removeExterior);
        }
        var ok = ActionButton("Schließen", () => dialog.Close());
        if (item.CutGroupId != null)
        {
            var detach = ActionButton("Schnittteil lösen", () =>
            {
                detachCutPart = true;
                dialog.Close();
            });
            panel.Children.Add(detach);
        }
        if (parametricWave == null)
        {
            var fitGrid = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var fitCircle = ActionButton("○  Kreis erkennen", () =>
            {
                // ObjectTransform's first child must be a ScaleTransform; otherwise the cast
                // throws.
                if (RefitObjectAsCircle(index, item, ((ScaleTransform)ObjectTransform(index).Children[0]).ScaleX))
                {
                    remembered = true;
                    dialog.Close();
                }
            });
            fitCircle.ToolTip = "Passt einen Kreis an die ausgewählte Kontur an. Der Durchmesser bleibt bearbeitbar.";
            var fitRectangle = ActionButton("▭  Rechteck erkennen", () =>
            {
                if (RefitObjectAsRectangle(index, item, ((ScaleTransform)ObjectTransform(index).Children[0]).ScaleX))
                {
                    remembered = true;
                    dialog.Close();
                }
            });
            fitRectangle.ToolTip = "Erkennt Ausrichtung und Eckenradius. Breite, Höhe und Radius bleiben bearbeitbar.";
            fitGrid.Children.Add(fitCircle);
            fitGrid.Children.Add(fitRectangle);
            if (CanSmooth(item))
            {
                var fitWaveCurve = ActionButton("Zacken als Kurve", () =>
                {
                    if (RefitObjectAsWaveCurve(index, item, _objectScales[index]))
                    {
                        remembered = true;
                        dialog.Close();
                    }
                });
                fitWaveCurve.ToolTip = "Überbrückt Zacken mit flachen Bögen und zeichnet runde Zahnkränze als Vollkreis.";
                fitGrid.Children.Add(fitWaveCurve);
            }
            panel.Children.Add(fitGrid);
        }
        if (!circle && item.Rectangle == null && parametricWave == null)
        {
            var fitAboveBelow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var enclosingCircle = ActionButton("Mit Kreis umschließen", () =>
            {
                if (TryGetBinaryPolygonGeometryOptions(
                    index,
                    BinaryPolygonGeometryPartMode.EnclosingCircle,
                    out double sheetWidthMm,
                    out double sheetHeightMm,
                    out double mirrorAxisMm))
                {
                    RefitObjectAsBinaryPolygonCircle(
                        index,
                        sheetWidthMm,
                        sheetHeightMm,
                        mirrorAxisMm);
                    remembered = true;
                    dialog.Close();
                }
            });
            enclosingCircle.ToolTip = "Ersetzt den Außenumriss durch einen umschließenden Kreis.";
            var enclosingRectangle = ActionButton("Mit Rechteck umschließen", () =>
            {
                if (TryGetBinaryPolygonGeometryOptions(
                    index,
                    BinaryPolygonGeometryPartMode.EnclosingRectangle,
                    out double sheetWidthMm,
                    out double sheetHeightMm,
                    out double mirrorAxisMm))
                {
                    RefitObjectAsBinaryPolygonRectangle(
                        index,
                        sheetWidthMm,
                        sheetHeightMm,
                        mirrorAxisMm);
                    remembered = true;
                    dialog.Close();
                }
            });
            enclosingRectangle.ToolTip = "Ersetzt den Außenumriss durch ein achsparalleles Rechteck.";
            fitAboveBelow.Children.Add(enclosingCircle);
            fitAboveBelow.Children.Add(enclosingRectangle);
            panel.Children.Add(fitAboveBelow);
        }
        ok.IsDefault = true;
        ok.IsCancel = true;
        if (item.HasProtectionFrame)
        {
            panel.Children.Add(PhotoProtectionFields(index, null));
        }
        panel.Children.Add(ok);
        // For a wave, the current dimensions are applied once on opening, before the length field
        // gets focus.
        dialog.Loaded += (_, _) =>
        {
            if (applyWaveDimensions == null)
            {
                width.Focus();
                width.SelectAll();
            }
            else
            {
                applyWaveDimensions();
                width.Focus();
                width.SelectAll();
            }
        };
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
        if (removedInterior is int removedIndex)
        {
            RemovePhotoInterior(index, removedIndex);
        }
        if (removedExterior)
        {
            RemovePhotoExterior(index);
        }
        if (detachCutPart)
        {
            DetachPhotoCutPart(index);
        }
        UpdateButtons();
        if (refitted) Dispatcher.BeginInvoke(() => StartFrameFit());
    }
}
