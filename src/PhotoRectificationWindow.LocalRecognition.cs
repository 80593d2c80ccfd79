using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Point = System.Windows.Point;

namespace ShadowBoardDesigner;

sealed partial class PhotoRectificationWindow : Window
{
    internal void ConfigureInsertName(BoardViewModel board, bool restoreBoardSettings = true)
    {
        // Without a restore, clear all restored values so that none of them is applied to this
        // board.
        if (!restoreBoardSettings)
        {
            _restoredInsertName = null;
            _restoredOrderSequence = null;
            _restoredOrderStem = null;
            _restoredBoardLength = _restoredBoardWidth = null;
            _restoredBoardCorners = null;
        }
        _photoBoard = board;
        // Only fills in a missing directory. A directory the board already has is kept.
        board.LastImageDirectory ??= _lastImageDirectory;
        if (_restoredBoardCorners is { IsValid: true } corners)
            board.Corners = corners;
        _restoredBoardCorners = null;
        _photoBoardCorners.DataContext = board;
        PropertyChangedEventHandler cornersChanged = (_, e) =>
        {
            // A later call may have switched to another board, so events from a board that is no
            // longer shown are ignored.
            if (_photoBoard != board) return;
            if (e.PropertyName == "Corners") RequestPhotoAutosave();
            if (e.PropertyName == "MattenHoehe") SynchronizePhotoThickness(board);
        };
        board.PropertyChanged += cornersChanged;
        // Unsubscribe when the window closes, so the board does not keep this window alive through
        // the handler.
        Closed += (_, _) => board.PropertyChanged -= cornersChanged;
        // Restored sizes are applied only inside these ranges: length 50–1000 mm and width 50–680
        // mm. Values outside them are dropped.
        if (_restoredBoardLength is >= 50 and <= 1000 && _restoredBoardWidth is >= 50 and <= 680)
            board.ResizeTemplate(_restoredBoardLength.Value, _restoredBoardWidth.Value, true);
        _restoredBoardLength = _restoredBoardWidth = null;
        // Blank names and names longer than 120 characters are not restored.
        if (!string.IsNullOrWhiteSpace(_restoredInsertName) && _restoredInsertName.Length <= 120)
        {
            if (Application.Current.MainWindow?.DataContext is MainWindowViewModel viewModel)
                viewModel.RestorePhotoBoardIdentity(board, _restoredInsertName.Trim(), _restoredOrderSequence, _restoredOrderStem);
            else
                board.Name = _restoredInsertName.Trim();
        }
        _restoredInsertName = null;
        _insertName.SetBinding(TextBox.TextProperty, new Binding("Name")
        {
            Source = board, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        });
        _matThickness.SetBinding(Selector.SelectedItemProperty, new Binding("MattenHoehe") { Source = board, Mode = BindingMode.OneWay });
        // Remove the handler before adding it. This method may run more than once on the same
        // window, and a handler added twice would fire twice per selection.
        _matThickness.SelectionChanged -= ChangePhotoBoardThickness;
        _matThickness.SelectionChanged += ChangePhotoBoardThickness;
        foreach (var (box, property) in new[] { (_matLength, "Laenge"), (_matWidth, "Breite") })
        {
            box.SetBinding(TextBox.TextProperty, new Binding(property)
            {
                Source = board, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus,
                StringFormat = "0.##", ValidatesOnExceptions = true
            });
            box.ToolTip = "Boardgröße in mm · mindestens 100 × 100 mm · Enter übernimmt und wechselt zum nächsten Eingabefeld. Verändert nur das Board, nicht das Foto oder die erkannten Objekte.";
            box.LostKeyboardFocus += (_, _) => RequestPhotoAutosave();
        }
        _insertName.TextChanged += (_, _) => RequestPhotoAutosave();
        _insertName.LostKeyboardFocus += (_, _) => CommitPhotoInsertName();
        _insertName.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            CommitPhotoInsertName();
            // Marks Return as handled so it is not processed again after the name is committed.
            e.Handled = true;
        };
        InitializePhotoAutosave();
    }

    void CommitPhotoInsertName()
    {
        // The name binding updates only on LostFocus, so push the text to the board before
        // committing. Without this, pressing Enter would commit the old name.
        _insertName.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (_photoBoard is { } board && Application.Current.MainWindow?.DataContext is MainWindowViewModel viewModel)
            viewModel.CommitBoardName(board);
        RequestPhotoAutosave();
    }

    void ChangePhotoBoardThickness(object sender, SelectionChangedEventArgs e)
    {
        if (_photoBoard is not { } board || _matThickness.SelectedItem is not int thickness || board.MattenHoehe == thickness)
            return;
        int maximum = ObjectPolygon.MaximumDepth(thickness);
        // Interiors already at the through depth are left out of the check. They get rebased to
        // the new through depth and would otherwise always block a change to a thinner board.
        if (_objectDepths.Any(depth => depth > maximum) ||
            _recognizedObjects.Any(item => item.InteriorDepths.Values.Any(depth => depth > maximum && depth != PhotoThroughDepth)))
            _status.Text = $"Bei {thickness} mm Boarddicke sind höchstens {maximum} mm Frästiefe zulässig. Passe zuerst die betroffenen Frästiefen an.";
        else
            board.MattenHoehe = thickness;
        // When the change is rejected, the combo box still shows the value the user picked. The
        // binding is refreshed after the selection change finishes, so the box shows the board's
        // actual thickness again.
        if (board.MattenHoehe != thickness)
            Dispatcher.BeginInvoke(new Action(() => _matThickness.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateTarget()));
    }

    void SynchronizePhotoThickness(BoardViewModel board)
    {
        // Read the through depth before `_maximumDepth` changes. The rebase needs the old value to
        // find the interiors that were punched at the previous thickness.
        int previousThroughDepth = PhotoThroughDepth;
        _maximumDepth = board.MaximumDepth;
        RebasePhotoPunchDepths(previousThroughDepth);
        RequestPhotoAutosave();
        UpdateButtons();
        Redraw();
    }

    FrameworkElement InsertNameField() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Margin = new(14, 3, 12, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Label { Content = "Boardname", Target = _insertName, VerticalContentAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) },
            _insertName,
            new Label { Content = "Breite (mm)", Target = _matLength, Margin = new(10, 0, 3, 0) },
            _matLength,
            new Label { Content = "Tiefe (mm)", Target = _matWidth, Margin = new(6, 0, 3, 0) },
            _matWidth,
            new Label { Content = "Board dicke", Target = _matThickness, Margin = new(10, 0, 3, 0) },
            _matThickness,
            _photoBoardCorners
        }
    };

    /// <summary>
    /// The through depth for punched inner contours is always 5 mm deeper than the maximum milling
    /// depth, so it cuts right through the board. For example, a maximum depth of 20 gives 25.
    /// </summary>
    int PhotoThroughDepth => _maximumDepth + 5;

    void StampPhotoSelection()
    {
        int index = NarrowContourSelection;
        if (index < 0 || index >= _recognizedObjects.Count) return;
        bool geometric = _recognizedObjects[index].IsGeometricShape;
        // A single inner contour on a non-geometric object is punched directly. Every other case
        // either offers a menu or reports that no shape was chosen.
        Geometry[] interiors = InteriorContours(_recognizedObjects[index]).ToArray();
        if (interiors.Length == 1 && !geometric)
        {
            StampPhotoInterior(index, 0);
            return;
        }
        if (interiors.Length == 0)
        {
            if (geometric)
            {
                SubtractGeometricShape();
                return;
            }
            _status.Text = "Wähle eine geometrische Stanzform oder ein Objekt mit Innenkontur aus.";
            return;
        }
        var menu = new ContextMenu { PlacementTarget = _subtractShape };
        if (geometric)
        {
            var whole = new MenuItem { Header = "Gesamte Form als Stanzform verwenden" };
            whole.Click += (_, _) => SubtractGeometricShape();
            menu.Items.Add(whole);
            menu.Items.Add(new Separator());
        }
        for (int i = 0; i < interiors.Length; i++)
        {
            // Copy the loop counter so each menu item's closure keeps its own contour index.
            int selected = i;
            var item = new MenuItem { Header = $"Innenkontur {i + 1} stanzen · {PhotoThroughDepth} mm" };
            item.Click += (_, _) => StampPhotoInterior(index, selected);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    void StampPhotoInterior(int index, int interior)
    {
        if (index < 0 || index >= _recognizedObjects.Count) return;
        var item = _recognizedObjects[index];
        if (interior < 0 || interior >= InteriorContours(item).Count()) return;
        // An interior already cut through is left unchanged, so no extra undo step is recorded.
        if (item.InteriorDepths.GetValueOrDefault(interior) == PhotoThroughDepth) return;
        RememberShapeEdit(index, item, _objectOffsets[index]);
        // Build a new dictionary so the item stored for undo keeps its old depths.
        var depths = new Dictionary<int, int>(item.InteriorDepths) { [interior] = PhotoThroughDepth };
        SetRecognizedObject(index, item with { InteriorDepths = depths }, true);
        DrawRecognizedObjects();
        UpdateButtons();
        _status.Text = $"Innenkontur {interior + 1} als Durchbruch mit {PhotoThroughDepth} mm Tiefe gestanzt. Außenkontur bleibt erhalten.";
    }

    void InitializeKeepHandleGapOpen()
    {
        _keepHandleGapOpen.Click += async (_, _) => await SetKeepHandleGapOpen(_keepHandleGapOpen.IsChecked == true);
    }

    async Task SetKeepHandleGapOpen(bool keepOpen)
    {
        int index = SelectedObject;
        // Ignored while busy, outside the corrected view, during another local recognition, or
        // with no valid selection.
        if (_busy || !_showCorrected || _localRecognition is not null || index < 0 || index >= _recognizedObjects.Count)
            return;
        int objectId = _objectIds[index];
        StartLocalRecognition(index, null, false, keepOpen, true);
        // StartLocalRecognition can fail without starting a recognition. Only confirm if a
        // recognition was started for this same object.
        if (_localRecognition?.ObjectId != objectId)
        {
            UpdateButtons();
            return;
        }
        await ConfirmLocalRecognition(null);
    }

    void InitializeLocalRecognitionOptions(Panel sidebar)
    {
        _localOptions.Children.Add(new Label { Content = "Markierten Bereich bearbeiten", Target = _localFillMode });
        _localOptions.Children.Add(_localFillMode);
        _confirmLocalRecognition.Click += async (_, _) => await ConfirmLocalRecognition(null);
        sidebar.Children.Add(_localOptions);
        _localFillMode.SelectionChanged += async (_, _) =>
        {
            if (_localRecognition is not null)
                await RefreshLocalRecognitionPreview();
            UpdateButtons();
        };
    }

    void BeginLocalRecognitionDrag(int index, Point point, bool restoreOnClick)
    {
        // Without mouse capture the drag could lose its end event, so no drag is started.
        if (!_canvas.CaptureMouse()) return;
        int? objectId = index >= 0 ? _objectIds[index] : null;
        _localRecognitionDrag = (objectId, Clamp(point), restoreOnClick);
        UpdateCorrectedPreview();
        _canvas.Focus();
    }

    void MoveLocalRecognitionDrag(Point point)
    {
        if (_localRecognitionDrag is not { } drag) return;
        var frame = new Rect(drag.Item2, Clamp(point));
        if (IsSelectionDrag(frame))
            ShowLocalRecognitionFrame(frame, null, null, null);
    }

    void EndLocalRecognitionDrag(Point point, bool fromLeft = false)
    {
        if (_localRecognitionDrag is not { } drag) return;
        _localRecognitionDrag = null;
        _canvas.ReleaseMouseCapture();
        var (objectId, start, restoreOnClick) = drag;
        // Look the index up again by object id, because indices can shift while the drag is in
        // progress. An index of -1 means the object is gone or the drag started on empty photo.
        int index = objectId is int id ? Array.IndexOf(_objectIds, id) : -1;
        var frame = new Rect(start, Clamp(point));
        // For a drag that started on an object, cancel if the object no longer exists. Also cancel
        // if the object's fill is still shown and object region recognition is off.
        if (objectId.HasValue && (index < 0 || !_hiddenObjectFills[index] && _objectRegionRecognition.IsChecked != true))
        {
            CancelLocalRecognition();
            return;
        }
        if (!IsSelectionDrag(frame))
        {
            if (fromLeft)
            {
                if (_objectRegionRecognition.IsChecked == true && index >= 0)
                {
                    SelectedObject = _framedObject = index;
                    DrawRecognizedObjects();
                    FitLocalRecognitionObject(index, null);
                }
                RestoreLocalRecognitionFrame();
                _status.Text = "Mit gedrückter linker Maustaste einen ausreichend großen Rahmen um den fehlenden Gegenstand ziehen.";
                return;
            }
            if (!objectId.HasValue && _localRecognition is null && !GlobalMaskEditing)
            {
                RestoreLocalRecognitionFrame();
                ShowPhotoClipboardMenu(-1);
                return;
            }
            if (!restoreOnClick)
            {
                RestoreLocalRecognitionFrame();
                return;
            }
            if (_localRecognition is not null)
            {
                CancelLocalRecognition();
                RestorePhotoObjectFill(index);
                return;
            }
            StartLocalRecognition(index, null, false, null, true);
            return;
        }
        StartLocalRecognition(index, frame, false, null, true);
    }

    void StartLocalRecognition(int index, Rect? selection, bool keepFillMode = false, bool? keepHandleGapOpenOverride = null, bool fitSelection = true)
    {
        var recognition = CropLocalRecognition(index, selection);
        if (recognition is null)
        {
            RestoreLocalRecognitionFrame();
            _status.Text = "Bereichserkennung konnte nicht gestartet werden. Einen mindestens 3 × 3 Pixel großen Bereich im geladenen Foto wählen.";
            return;
        }
        // Merging into the object applies only to a real object that is not a recognition
        // template, and not when the handle-gap option is set. When the fill mode is kept, merging
        // continues only if it was already on.
        bool addToObject = index >= 0 && !_recognizedObjects[index].IsRecognitionTemplate && !keepHandleGapOpenOverride.HasValue &&
            (!keepFillMode || _localRecognition?.AddToObject == true);
        // Remember which scan mode to return to only on the first start. A restart while
        // recognition is running must not overwrite that state with the local-recognition state.
        if (_localRecognition is null)
        {
            _returnToRegionRecognition = _regionRecognition.IsChecked == true;
            _returnToAdditionalPhotoRegionScan = _additionalPhotoRegionScan && _objectRegionRecognition.IsChecked == true;
            ExclusiveToggleTools.DeactivateGroup(_traceContour);
        }
        recognition = recognition with
        {
            KeepHandleGapOpenOverride = keepHandleGapOpenOverride ?? (keepFillMode ? _localRecognition?.KeepHandleGapOpenOverride : null),
            AddToObject = addToObject
        };
        // Hide the object's own fill so the crop being edited is visible underneath.
        if (index >= 0 && index < _hiddenObjectFills.Length)
            _hiddenObjectFills[index] = true;
        if (!keepFillMode)
        {
            ResetLocalErasures();
            _localFillMode.SelectedIndex = 0;
        }
        _localRecognition = recognition;
        UpdateCorrectedPreview();
        _localOptions.Visibility = Visibility.Visible;
        _confirmLocalRecognition.ToolTip = recognition.AddToObject
            ? "Markierten Fotobereich erkennen und mit dem gewählten Objekt verschmelzen. Alternativ Enter."
            : "Markierten Fotobereich erkennen und übernehmen. Alternativ Enter.";
        _localFillMode.Visibility = recognition.ObjectId.HasValue ? Visibility.Visible : Visibility.Collapsed;
        ShowLocalRecognitionFrame(Bounds(recognition.Area), null, null, null);
        if (fitSelection)
            FitLocalRecognitionObject(index, Bounds(recognition.Area));
        // Stop, then start, to restart the timer's interval for each new recognition.
        _thresholdTimer.Stop();
        _thresholdTimer.Start();
        _status.Text = _returnToRegionRecognition
            ? "Schwarzweiß-Schwelle einstellen · Rahmen an Griffen ziehen · Fotobereich scannen erneut anklicken oder Enter übernimmt · Esc bricht ab."
            : !recognition.ObjectId.HasValue
                ? "Schwarzweiß-Schwelle einstellen · Rahmen an Griffen ziehen · Bereich übernehmen oder Enter erkennt neue Objekte · Esc bricht ab."
                : "Schwarzweiß-Schwelle einstellen · Rahmen auch über die Objektgrenzen hinausziehen · Bereich übernehmen oder Enter ergänzt den Ausschnitt · Esc bricht ab.";
        UpdateButtons();
        if (fitSelection)
            _canvas.Focus();
    }

    LocalRecognition? CropLocalRecognition(int index, Rect? selection)
    {
        if (_corrected is not { } photo) return null;
        Rect area = selection ?? InitialLocalRecognitionArea(index);
        area.Intersect(LocalRecognitionLimits(index));
        if (area.IsEmpty) return null;
        // Floor the left and top edges and ceil the right and bottom edges so partly covered
        // pixels are included. For example, 10.4–20.2 becomes pixels 10–21. Right and bottom are
        // clamped to at least left and top, so the width is never negative.
        int left = Math.Clamp((int)Math.Floor(area.Left), 0, photo.Image.PixelWidth);
        int top = Math.Clamp((int)Math.Floor(area.Top), 0, photo.Image.PixelHeight);
        int right = Math.Clamp((int)Math.Ceiling(area.Right), left, photo.Image.PixelWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(area.Bottom), top, photo.Image.PixelHeight);
        // Areas narrower or shorter than 3 pixels cannot be recognised, and the caller reports
        // this to the user.
        if (right - left < 3 || bottom - top < 3) return null;
        var pixels = new Int32Rect(left, top, right - left, bottom - top);
        var image = new CroppedBitmap(photo.Image, pixels);
        image.Freeze();
        byte[] gray;
        // Reuse the cached grayscale image only if it covers the full photo. Each row is copied
        // with the photo width as its stride.
        if (_monochrome is { } monochrome && monochrome.Gray.Length == photo.Image.PixelWidth * photo.Image.PixelHeight)
        {
            gray = new byte[pixels.Width * pixels.Height];
            for (int row = 0; row < pixels.Height; row++)
                Array.Copy(monochrome.Gray, (pixels.Y + row) * photo.Image.PixelWidth + pixels.X, gray, row * pixels.Width, pixels.Width);
        }
        else
        {
            // Otherwise compute the grayscale crop from the current threshold.
            gray = MonochromePhotoService.Prepare(image, photo.MmPerPixel, (int)_threshold.Value).Gray;
        }
        int? objectId = index >= 0 ? _objectIds[index] : null;
        return new LocalRecognition(objectId, pixels, image, gray, null, false);
    }

    Rect LocalRecognitionLimits(int index)
    {
        BitmapSource image = _corrected!.Image;
        return new Rect(0, 0, image.PixelWidth, image.PixelHeight);
    }

    Rect InitialLocalRecognitionArea(int index)
    {
        var photo = _corrected!;
        // With no object, the whole photo is the starting area.
        if (index < 0) return LocalRecognitionLimits(index);
        Rect frame = ObjectFrame(index);
        // Add a 2 mm margin around the object, converted to pixels. At 0.5 mm per pixel this is 4
        // pixels.
        double margin = 2 / photo.MmPerPixel;
        frame.Inflate(margin, margin);
        // Round outward to whole pixels and keep the result inside the photo.
        return Rect.Intersect(new Rect(0, 0, photo.Image.PixelWidth, photo.Image.PixelHeight),
            new Rect(new Point(Math.Floor(frame.Left), Math.Floor(frame.Top)), new Point(Math.Ceiling(frame.Right), Math.Ceiling(frame.Bottom))));
    }
}
