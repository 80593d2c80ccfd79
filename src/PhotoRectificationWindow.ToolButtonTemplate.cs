using ShadowBoardDesigner.Services;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
        private void DrawMeasurement()
        {
            void DrawPoint(Point point)
            {
                // Dot diameter is 2 mm expressed in canvas pixels, e.g. 4 px at 0.5 mm/px.
                double size = 2 / _corrected.MmPerPixel;
                var dot = new Ellipse { Width = size, Height = size, Fill = Brushes.DeepSkyBlue };
                Canvas.SetLeft(dot, point.X - size / 2);
                Canvas.SetTop(dot, point.Y - size / 2);
                _measurement.Children.Add(dot);
            }
            // The contour marker is refreshed even when no measurement exists, so it runs before
            // the early return.
            UpdateMeasurementContourMarker(Mouse.GetPosition(_canvas));
            _measurement.Visibility = _showDimensions.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            // The layer is rebuilt from scratch on every call; only the visibility survives.
            _measurement.Children.Clear();
            if (_measureStart is not Point start)
                return;
            // Screen pixels per displayed unit, so border, padding and font stay a constant
            // on-screen size at any zoom; Max(1, …) avoids dividing by zero before layout.
            double pixelsPerDip = _canvas.Width / Math.Max(1, _view.Width);
            if (_measureEnd is Point end)
            {
                _measurement.Children.Add(new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y, Stroke = Brushes.DeepSkyBlue, StrokeThickness = .25 / _corrected.MmPerPixel });
                // Font size targets 13 screen units but is clamped in millimetre terms; with 0.5
                // mm/px the range is about 8.5 to 25.4 px, keeping the label readable when printed
                // or zoomed.
                var label = new FormattedText($"{_corrected.MmPerPixel * (end - start).Length:0.##} mm", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"),
                    Math.Clamp(13 * pixelsPerDip, 4.2333333333333325 / _corrected.MmPerPixel, 12.7 / _corrected.MmPerPixel), Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                var drawing = new DrawingGroup();
                using (var drawingContext = drawing.Open())
                    BoardDimensionDrawing.DrawResultText(drawingContext, label.BuildGeometry(default), Brushes.Black, 1 / _corrected.MmPerPixel);
                drawing.Freeze();
                var text = new Image { Source = new DrawingImage(drawing), Stretch = Stretch.None, Width = drawing.Bounds.Width, Height = drawing.Bounds.Height };
                var labelBox = new Border { Child = text, BorderBrush = Brushes.Black, BorderThickness = new Thickness(pixelsPerDip), Background = Brushes.WhiteSmoke, CornerRadius = new CornerRadius(2 * pixelsPerDip), Padding = new Thickness(3 * pixelsPerDip) };
                Canvas.SetLeft(labelBox, (start.X + end.X) / 2); Canvas.SetTop(labelBox, (start.Y + end.Y) / 2);
                _measurement.Children.Add(labelBox);
                // The end dot is added before the start dot, so the start dot is drawn on top.
                DrawPoint(end);
            }
            DrawPoint(start);
        }
        /// <summary>
        /// 20 px of margin is kept inside the viewport; Max(1, …) keeps the scale positive when the
        /// viewport is not yet laid out.
        /// </summary>
        private double FotoFitScale => Math.Min(
            Math.Max(1, _viewport.ActualWidth - 20) / _canvas.Width,
            Math.Max(1, _viewport.ActualHeight - 20) / _canvas.Height);
        private void Fit()
        {
            if (!IsVisible || _original is null) return;
            // While a corner view is held, the view size must stay fixed.
            if (_cornerViewHold is not null) return;
            // _zoom is relative to the fit scale, so 1 always means the whole photo fits.
            double scale = FotoFitScale * _zoom;
            _view.Width = _canvas.Width * scale;
            _view.Height = _canvas.Height * scale;
            if (!_showCorrected)
                DrawReferenceOverlay(scale);
            DrawMeasurement();
            DrawTracePreview();
            DrawOpenArcs();
            if (_showCorrected && _recognizedObjects.Count > 0)
                DrawRecognizedObjects();
            UpdateBrushOutline();
        }
        private Point EdgeMidpoint(int index) => _corners[index] + (_corners[(index + 1) % 4] - _corners[index]) / 2;
        private void MoveEdge(Point position)
        {
            var original = _edgeOriginal;
            // Moves edge _dragEdge (corners first and first+1) parallel to itself by the drag
            // component along the edge normal; the two neighbouring edges keep their direction, so
            // the moved corners slide along them. _edgeOriginal is the corner set at drag start,
            // so the offset is always taken from that state and never accumulates.
            int first = _dragEdge;
            int second = (first + 1) % 4;
            int fixedA = (first + 3) % 4;
            int fixedB = (second + 1) % 4;
            var normal = original[second] - original[first];
            // An edge shorter than 1e-4 px has no usable direction; normalizing it would give NaN
            // corners.
            if (normal.LengthSquared < .00000001)
                return;
            var outward = new Vector(-normal.Y, normal.X);
            outward.Normalize();
            // Only the projection onto the normal counts, so dragging along the edge does nothing.
            // Example: normal (0,1), drag delta (5,3) gives move (0,3).
            var move = outward * Vector.Multiply(position - _edgeStart, outward);
            var lineA = new[] { original[first] + move, original[second] + move };
            // The new corners are where the shifted edge meets the fixed neighbouring edges;
            // parallel lines give no intersection and the drag step is ignored.
            if (!ReferenceBoundaryDetectionService.TryIntersection(original[fixedA], original[first], lineA[0], lineA[1], out var a))
                return;
            if (!ReferenceBoundaryDetectionService.TryIntersection(original[second], original[fixedB], lineA[0], lineA[1], out var b))
                return;
            var candidate = original.ToArray();
            candidate[first] = a;
            candidate[second] = b;
            // The move is rejected if any corner would leave the canvas or the quad would stop
            // being strictly convex with one winding (every turn cross product must be positive),
            // which also rules out folded or degenerate quads.
            if (candidate.Any(point => Clamp(point) != point) || Enumerable.Range(0, 4).Any(i => Vector.CrossProduct(candidate[(i + 1) % 4] - candidate[i], candidate[(i + 2) % 4] - candidate[(i + 1) % 4]) <= 0))
                return;
            // Only the two moved corners change; the candidate array exists just for validation.
            _corners[first] = a;
            _corners[second] = b;
            Redraw();
        }
        /// <summary>
        /// Keeps a point inside the last valid pixel, 0 to size-1.
        /// </summary>
        private Point Clamp(Point point) => new(
            Math.Clamp(point.X, 0, _canvas.Width - 1),
            Math.Clamp(point.Y, 0, _canvas.Height - 1));
        /// <summary>
        /// The order of triggers matters: WPF applies later matching triggers over earlier ones, so
        /// delete mode wins over checked, which wins over last used and folder, which win over
        /// colored buttons; disabled only changes opacity and combines with all of them.
        /// </summary>
        private static ControlTemplate CreateToolTemplate(bool standardButtonSize = false)
        {
            var visual = new FrameworkElementFactory(typeof(Border), "ToolBorder");
            visual.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            if (standardButtonSize)
                visual.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            visual.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            visual.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            visual.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("Content") { RelativeSource = RelativeSource.TemplatedParent });
            presenter.SetBinding(ContentPresenter.ContentTemplateProperty, new Binding("ContentTemplate") { RelativeSource = RelativeSource.TemplatedParent });
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            presenter.SetValue(MarginProperty, standardButtonSize ? new Thickness(0) : new Thickness(4, 2, 4, 2));
            presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            visual.AppendChild(presenter);
            var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = visual };
            var vergaben = new Trigger
            {
                Property = ToolFolderColors.IsColoredProperty,
                Value = true
            };
            vergaben.Setters.Add(new Setter(Border.BackgroundProperty, new Binding
            {
                Path = new PropertyPath(ToolFolderColors.ButtonFillProperty),
                RelativeSource = RelativeSource.TemplatedParent
            }, "ToolBorder"));
            vergaben.Setters.Add(new Setter(TextElement.ForegroundProperty, new Binding("Foreground") { RelativeSource = RelativeSource.TemplatedParent }, "ToolBorder"));
            vergaben.Setters.Add(new Setter(Border.BorderBrushProperty, new Binding
            {
                Path = new PropertyPath(ToolFolderColors.ButtonBorderProperty),
                RelativeSource = RelativeSource.TemplatedParent
            }, "ToolBorder"));
            template.Triggers.Add(vergaben);

            var folder = new Trigger
            {
                Property = ToolFolderColors.IsFolderCommandProperty,
                Value = true
            };
            folder.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(242, 242, 242)), "ToolBorder"));
            folder.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.Black, "ToolBorder"));
            template.Triggers.Add(folder);

            var history = new Trigger
            {
                Property = LastUsedButton.IsLastUsedProperty,
                Value = true
            };
            history.Setters.Add(new Setter(Border.BackgroundProperty, ActiveToolColors.Fill, "ToolBorder"));
            history.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.Black, "ToolBorder"));
            template.Triggers.Add(history);

            var active = new Trigger
            {
                Property = ToggleButton.IsCheckedProperty,
                Value = true
            };
            active.Setters.Add(new Setter(Border.BackgroundProperty, ActiveToolColors.Fill, "ToolBorder"));
            active.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.Black, "ToolBorder"));
            template.Triggers.Add(active);

            var preview = new Trigger
            {
                Property = RegionScanButton.IsPreviewActiveProperty,
                Value = true
            };
            preview.Setters.Add(new Setter(Border.BackgroundProperty, ActiveToolColors.Fill, "ToolBorder"));
            preview.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.Black, "ToolBorder"));
            template.Triggers.Add(preview);

            var delete = new Trigger
            {
                Property = PixelWasteReviewButton.IsDeleteModeProperty,
                Value = true
            };
            delete.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Red, "ToolBorder"));
            delete.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.DarkRed, "ToolBorder"));
            delete.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White, "ToolBorder"));
            template.Triggers.Add(delete);

            // The thicker active border is shared by last used, checked and preview state, so
            // those three look the same at the edge.
            foreach (var property in new[]
            {
                LastUsedButton.IsLastUsedProperty,
                ToggleButton.IsCheckedProperty,
                RegionScanButton.IsPreviewActiveProperty
            })
            {
                var border = new Trigger
                {
                    Property = property,
                    Value = true
                };
                border.Setters.Add(new Setter(Border.BorderBrushProperty, ActiveToolColors.Border, "ToolBorder"));
                border.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "ToolBorder"));
                template.Triggers.Add(border);
            }

            var disabled = new Trigger
            {
                Property = IsEnabledProperty,
                Value = false
            };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.55d, "ToolBorder"));
            template.Triggers.Add(disabled);
            return template;
        }
        private static Button ActionButton(string label, Action action)
        {
            var button = new Button { Content = label, Margin = new Thickness(3), HorizontalContentAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => action();
            return button;
        }
        private void UpdatePhotoCutTarget(Point first, Point end)
        {
            if (_cut is not { } cut || _corrected is null) return;
            // Am zweiten Klick geschnittene Ziele folgen dem Mauszeiger nicht mehr.
            if (_photoCutPoints.Count > 1 && cut.TargetId >= 0) return;
            // The hit-test set is built lazily once, from the transformed object outlines; the
            // tolerance is 0.025 mm in canvas pixels.
            _photoCutTargets ??= new CutTargetSelection<int>(Enumerable.Range(0, _recognizedObjects.Count)
                .Select(index => (_objectIds[index], BoardRecessProfile.Transform(ObjectOutline(index), ObjectTransform(index).Value))),
                0.025 / _corrected.MmPerPixel);
            int target = _photoCutTargets.TryFind(first, end, out int selected) ? selected : -1;
            // Nothing to redraw when the hovered target has not changed.
            if (cut.TargetId == target) return;
            _cut = (target, cut.First);
            // Array.IndexOf gives -1 when there is no target, which clears the selection.
            SelectedObject = _framedObject = Array.IndexOf(_objectIds, target);
            _frameSelection.Clear();
            DrawRecognizedObjects();
            _status.Text = target >= 0 ? "Schnittziel aktiv · Zweiten Punkt zum Schneiden anklicken." : "Schnittlinie über das gewünschte Objekt führen.";
        }
        /// <summary>
        /// Only erased samples can be reset; black (ink) samples are drawn lines that must
        /// stay.
        /// </summary>
        private bool HasResettableErasures =>
            (_localRecognition is null ? _erasures : _localErasures)
                .Any(stroke => stroke.Any(sample => !sample.Black));
        private void RestoreErasedPhotoArea()
        {
            if (_busy || !HasResettableErasures) return;
            bool local = _localRecognition is not null;
            _canvas.ReleaseMouseCapture();
            _erasePosition = null; _eraseHorizontal = null;
            var stack = local ? _localErasures : _erasures;
            // The stack enumerates newest first; reversing it and pushing again keeps the original
            // stroke order. Strokes left empty after filtering are dropped.
            var keep = stack.Reverse()
                .Select(stroke => stroke.Where(sample => sample.Black).ToList())
                .Where(stroke => stroke.Count > 0).ToArray();
            stack.Clear();
            var overlay = local ? _localEraserOverlay : _eraserOverlay;
            overlay.Children.Clear();
            foreach (var stroke in keep)
            {
                stack.Push(stroke);
                foreach (var sample in stroke) DrawErasure(sample.Position, sample.Radius, sample.Black, overlay);
            }
            UpdateCorrectedPreview();
            if (local)
            {
                // Restarting the timer debounces the local threshold recognition after the change.
                _thresholdTimer.Stop();
                _thresholdTimer.Start();
            }
            UpdateButtons();
            UpdateBrushOutline();
            RequestPhotoAutosave();
            _status.Text = local
                ? "Radierungen im aktuellen Bereich zurückgesetzt. Ursprung wiederhergestellt; eingezeichnete Linien bleiben erhalten."
                : "Radierungen zurückgesetzt. Ursprung der Schwarzweißvorlage wiederhergestellt; Objektbearbeitung und eingezeichnete Linien bleiben erhalten.";
        }
        private bool PhotoFloatingCommandsEnabled => !_busy;
        /// <summary>
        /// Only the latest entry counts, and only if it was recorded for the current
        /// floating-button profile; other history entries are not handled here.
        /// </summary>
        private bool CanUndoPhotoFloatingCommand =>
            _objectHistory.Count > 0
            && _photoFloatingHistoryProfiles.TryGetValue(_objectHistory[^1].Undo, out string? profile)
            && profile == _photoFloatingProfile;
        private bool CanRedoPhotoFloatingCommand =>
            _objectRedo.TryPeek(out var item)
            && _photoFloatingHistoryProfiles.TryGetValue(item.Undo, out string? profile)
            && profile == _photoFloatingProfile;
        private bool TraversePhotoFloatingHistory(bool redo)
        {
            Func<Action>? identifier = redo
                ? (_objectRedo.TryPeek(out var item) ? item.Undo : null)
                : (_objectHistory.Count > 0 ? _objectHistory[^1].Undo : null);
            // False means the entry is not a floating-button change, so the caller can deal with
            // it; true means it was handled, even when blocked by busy or a profile mismatch.
            if (identifier is null
                || !_photoFloatingHistoryProfiles.TryGetValue(identifier, out string? profile))
                return false;
            if (_busy) return true;
            if (profile != _photoFloatingProfile)
            {
                _status.Text = "Diese Schaltflächenänderung gehört zu einer anderen persönlichen Oberfläche.";
                return true;
            }
            if (redo)
            {
                var (id, remove, restore) = _objectRedo.Pop();
                restore();
                _objectHistory.Add((id, remove));
            }
            else
            {
                var (id, remove) = _objectHistory[^1];
                _objectHistory.RemoveAt(_objectHistory.Count - 1);
                // Undo calls remove, which returns the action that restores it; that restore
                // action is kept for redo. The Remove delegate stays the same across undo and
                // redo, so it remains the key into the profile map.
                _objectRedo.Push((id, remove, remove()));
            }
            _status.Text = redo
                ? "Entfernen der freien Schaltfläche wiederhergestellt."
                : "Freie Schaltfläche an ihrer Position wiederhergestellt.";
            UpdateButtons();
            return true;
        }
}
