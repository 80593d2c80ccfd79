using System;
using System.ComponentModel;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class MainWindow : Window
{
    void LabelPointDown(object sender, MouseButtonEventArgs e)
    {
        if (_labelBoard is not { } board
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard != board)
        {
            return;
        }
        if (!ReadLabelPlacementOptions(
            board, out var kind, out var filled, out var depth, out var error))
        {
            model.Status = error;
            e.Handled = true;
            return;
        }

        // The click is converted from preview pixels to board units by dividing by
        // VorschauSkalierung, so with a scale of 2 a click at (300, 100) becomes (150, 50); clicks
        // outside the board are passed on unhandled.
        var local = (Point)((Vector)e.GetPosition(BoardSelectionCanvas) / board.VorschauSkalierung);
        var bounds = new Rect(0, 0, board.Laenge, board.Breite);
        if (!bounds.Contains(local))
        {
            return;
        }

        e.Handled = true;
        // Any open entry box is closed before a new one is created, so only one editor exists on
        // the overlay at a time.
        FinishLabelPlacement(true);

        var editor = new TextBox
        {
            Width = 200,
            Height = 28,
            FontSize = 14,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = System.Windows.Media.Brushes.White,
            Foreground = System.Windows.Media.Brushes.Black,
            ToolTip = "Beschriftung eingeben · Enter übernimmt · Esc bricht ab"
        };
        System.Windows.Automation.AutomationProperties.SetName(editor, "Beschriftung eingeben");
        _labelEntry = new LabelEntry(board, local, editor, kind, filled, depth);
        BoardLabelEntryOverlay.Children.Add(editor);
        BoardLabelEntryOverlay.Visibility = Visibility.Visible;
        PositionLabelEntry();

        editor.PreviewKeyDown += (_, args) =>
        {
            if (args.Key != Key.Return)
            {
                return;
            }
            args.Handled = true;
            CommitLabelEntry(model);
        };
        editor.LostKeyboardFocus += (_, _) =>
        {
            // Focus loss from an editor that is no longer current is ignored, which keeps a
            // replaced or already closed editor from committing again.
            if (_labelEntry?.Editor != editor)
            {
                return;
            }
            // Leaving an empty box discards it without storing, whereas Enter always attempts a
            // commit, so empty text then reaches StoreBoardLabel.
            if (string.IsNullOrWhiteSpace(editor.Text))
            {
                CloseLabelEntry();
                return;
            }
            CommitLabelEntry(model);
        };
        editor.Focus();
        model.Status = "Beschriftung direkt eingeben · Enter übernimmt · Esc bricht ab.";
    }

    void PositionLabelEntry()
    {
        var entry = _labelEntry;
        if (entry is null)
        {
            return;
        }
        // The entry box belongs to one board; if another board has been selected, the box is
        // closed rather than repositioned.
        if (DataContext is not MainWindowViewModel model || model.SelectedBoard != entry.Board)
        {
            CloseLabelEntry();
            return;
        }

        var board = entry.Board;
        var visual = (Point)((Vector)entry.Position * board.VorschauSkalierung);
        var overlay = BoardSelectionCanvas.TranslatePoint(visual, BoardLabelEntryOverlay);
        // The editor is kept inside the overlay; when the overlay is narrower than the editor,
        // Math.Max keeps the upper bound at 0, so the clamp range stays valid.
        Canvas.SetLeft(entry.Editor, Math.Clamp(
            overlay.X, 0, Math.Max(0, BoardLabelEntryOverlay.ActualWidth - entry.Editor.Width)));
        Canvas.SetTop(entry.Editor, Math.Clamp(
            overlay.Y, 0, Math.Max(0, BoardLabelEntryOverlay.ActualHeight - entry.Editor.Height)));
    }

    void CommitLabelEntry(MainWindowViewModel model)
    {
        var entry = _labelEntry;
        if (entry is null || model.SelectedBoard != entry.Board)
        {
            return;
        }
        try
        {
            // New labels start with a height of 8, no bold, no vector path and rotation 0; the
            // text is trimmed before storing.
            StoreBoardLabel(model, entry.Board,
            new StoredBoardLabel(entry.Editor.Text.Trim(), entry.Position.X,
                entry.Position.Y, 8, false, null, entry.Kind, entry.Filled,
                entry.DepthMm, null, 0), null);
            // The entry stays open when storing throws, so the user can correct the text after
            // reading the status.
            CloseLabelEntry();
            model.Status = "Beschriftung auf der Einlage gespeichert.";
        }
        catch (ArgumentException exception)
        {
            model.Status = exception.Message;
        }
    }

    void CloseLabelEntry()
    {
        var entry = _labelEntry;
        if (entry is null)
        {
            return;
        }
        // The field is cleared before the editor is removed, since removal can take keyboard focus
        // and fire LostKeyboardFocus, which then sees no current entry.
        _labelEntry = null;
        BoardLabelEntryOverlay.Children.Remove(entry.Editor);
        BoardLabelEntryOverlay.Visibility = Visibility.Collapsed;
    }

    void BoardLabelMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.DataContext is not BoardLabelViewModel label
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board)
        {
            return;
        }
        e.Handled = true;

        if (!element.CaptureMouse())
        {
            return;
        }
        var transform = new TranslateTransform();
        element.RenderTransform = transform;
        _labelDrag = new LabelDrag(
            board,
            label,
            element,
            e.GetPosition(BoardSelectionCanvas),
            e.GetPosition(BoardSurface),
            transform);
    }

    void BoardLabelMouseMove(object sender, MouseEventArgs e)
    {
        var drag = _labelDrag;
        if (drag is null
            || sender != drag.Element
            || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        // Until the pointer leaves the system drag threshold, a press stays a click; the check
        // uses BoardSurface coordinates, the same space ScreenStart was recorded in, and is
        // skipped once any offset exists so that small moves back toward the start still count.
        if (drag.Offset.X == 0 && drag.Offset.Y == 0
            && Math.Abs(e.GetPosition(BoardSurface).X - drag.ScreenStart.X)
            < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(e.GetPosition(BoardSurface).Y - drag.ScreenStart.Y)
            < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Left and top are clamped so the whole label stays inside the preview, while Offset holds
        // only the difference from the stored position, so the render transform shows the clamped
        // result.
        var current = e.GetPosition(BoardSelectionCanvas) - drag.Start;
        var proposedLeft = Math.Clamp(
            drag.Label.Left + current.X,
            0,
            Math.Max(0, drag.Board.VorschauBreite - drag.Label.Width));
        var proposedTop = Math.Clamp(
            drag.Label.Top + current.Y,
            0,
            Math.Max(0, drag.Board.VorschauHoehe - drag.Label.Height));
        drag.Offset.X = proposedLeft - drag.Label.Left;
        drag.Offset.Y = proposedTop - drag.Label.Top;
        e.Handled = true;
    }

    void BoardLabelMouseUp(object sender, MouseButtonEventArgs e)
    {
        var drag = _labelDrag;
        if (drag is null || sender != drag.Element)
        {
            return;
        }
        var moved = drag.Offset.X != 0 || drag.Offset.Y != 0;
        var select = !IsBoardSelectionDrag(
            drag.ScreenStart, e.GetPosition(BoardSurface));
        // The new position is computed from the preview offset before ClearLabelDrag removes the
        // transform; dividing by VorschauSkalierung turns preview units back into board units, so
        // with a scale of 2 a left of 120 plus an offset of 30 stores X = 75.
        var proposed = drag.Label.Label with
        {
            X = Math.Max(0, (drag.Label.Left + drag.Offset.X) / drag.Board.VorschauSkalierung),
            Y = Math.Max(0, (drag.Label.Top + drag.Offset.Y) / drag.Board.VorschauSkalierung)
        };
        // The drag state is cleared before capture is released: releasing capture raises
        // BoardLabelCaptureLost, and with _labelDrag already null that handler does nothing more.
        ClearLabelDrag();
        drag.Element.ReleaseMouseCapture();
        e.Handled = true;

        if (DataContext is not MainWindowViewModel model || model.SelectedBoard != drag.Board)
        {
            return;
        }
        // A real move is stored; a press without movement opens the editor only when
        // IsBoardSelectionDrag says the pointer did not travel like a selection drag.
        if (moved)
        {
            try
            {
                StoreBoardLabel(model, drag.Board, proposed, drag.Label);
                model.Status = "Beschriftung verschoben.";
            }
            catch (ArgumentException exception)
            {
                model.Status = exception.Message;
            }
        }
        else if (select)
        {
            EditBoardLabel(model, drag.Board, drag.Label.Label, drag.Label);
        }
    }

    void BoardLabelCaptureLost(object sender, MouseEventArgs e)
    {
        if (sender == _labelDrag?.Element)
        {
            ClearLabelDrag();
        }
    }

    void ClearLabelDrag()
    {
        var drag = _labelDrag;
        if (drag is null)
        {
            return;
        }
        _labelDrag = null;
        drag.Element.ClearValue(UIElement.RenderTransformProperty);
    }

    void BoardLabelMenu(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element
            || element.DataContext is not BoardLabelViewModel label
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board)
        {
            return;
        }
        var menu = new ContextMenu { PlacementTarget = element };
        var edit = new MenuItem { Header = "Beschriftung bearbeiten …" };
        edit.Click += (_, _) => EditBoardLabel(model, board, label.Label, label);
        var remove = new MenuItem { Header = "Beschriftung entfernen" };
        remove.Click += (_, _) =>
        {
            // The menu can outlive the state it was built for, so the removal is checked again
            // against the current board and its label list.
            if (model.SelectedBoard != board || !board.Labels.Contains(label))
            {
                return;
            }
            // The layout is captured before the change so CommitLayoutEdit can record the edit as
            // one step.
            var before = model.CaptureLayout();
            board.Labels.Remove(label);
            model.CommitLayoutEdit(before);
            model.Status = "Beschriftung entfernt.";
        };
        menu.Items.Add(edit);
        menu.Items.Add(remove);
        menu.IsOpen = true;
        e.Handled = true;
    }

    void EditBoardLabel(MainWindowViewModel model, BoardViewModel board,
        StoredBoardLabel initial, BoardLabelViewModel? existing = null)
    {
        string Format(double value) => value.ToString("G", System.Globalization.CultureInfo.CurrentCulture);

        var panel = new StackPanel { Margin = new Thickness(16) };
        var text = PropertyField(panel, "Beschriftung", initial.Text);
        // Imported vector outlines keep their shape, so their text is read-only and bold is
        // disabled; only position, size and rotation apply.
        text.IsReadOnly = initial.VectorPath is not null;
        if (initial.VectorPath is not null)
        {
            text.ToolTip = "Importierte Schriftkonturen: Originalform bleibt erhalten. Position und Größe können geändert werden.";
        }
        var height = PropertyField(panel,
            initial.VectorPath is null ? "Schrifthöhe (mm)" : "Höhe der Schriftkontur (mm)",
            Format(initial.Height));
        var rotation = PropertyField(panel, "Drehwinkel (°)", Format(initial.Rotation));
        var kind = new ComboBox
        {
            SelectedIndex = initial.Kind == BoardLabelKind.Auxiliary ? 1 : 0,
            ItemsSource = new[] { "Laser", "Hilfsbeschriftung" }
        };
        panel.Children.Add(new Label { Content = "Verfahren", Target = kind });
        panel.Children.Add(kind);
        var depth = new TextBlock
        {
            Text = "Darstellungstiefe Laser: 0,1 mm",
            Margin = new Thickness(0, 4, 0, 4),
            Visibility = initial.Kind == BoardLabelKind.Auxiliary
                ? Visibility.Collapsed : Visibility.Visible
        };
        panel.Children.Add(depth);
        kind.SelectionChanged += (_, _) =>
            depth.Visibility = kind.SelectedIndex == 1
                ? Visibility.Collapsed : Visibility.Visible;
        var fill = new ComboBox
        {
            SelectedIndex = initial.Filled ? 1 : 0,
            ItemsSource = new[] { "Kontur", "Füllung" }
        };
        panel.Children.Add(new Label { Content = "Darstellung", Target = fill });
        panel.Children.Add(fill);
        var bold = new CheckBox
        {
            Content = "Fettschrift",
            IsChecked = initial.Bold,
            IsEnabled = initial.VectorPath is null,
            Margin = new Thickness(0, 8, 0, 4)
        };
        panel.Children.Add(bold);
        var error = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.DarkRed,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(error);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var cancel = new Button
        {
            Content = "Abbrechen",
            IsCancel = true,
            Margin = new Thickness(0, 8, 8, 0)
        };
        var confirm = new Button
        {
            Content = "Übernehmen",
            IsDefault = true,
            Margin = new Thickness(0, 8, 0, 0)
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        panel.Children.Add(buttons);

        var dialog = new Window
        {
            Owner = this,
            Title = existing is null ? "Beschriftung hinzufügen" : "Beschriftung bearbeiten",
            Width = 350,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            Content = panel,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        void CenterOnce(object? sender, EventArgs args)
        {
            dialog.Loaded -= CenterOnce;
            // Owner here is the main window's own owner, not the dialog's; without one, placement
            // rests on CenterOwner alone.
            if (Owner is not null)
            {
                dialog.Left = Owner.Left + (Owner.ActualWidth - dialog.ActualWidth) / 2;
                dialog.Top = Owner.Top + (Owner.ActualHeight - dialog.ActualHeight) / 2;
            }
        }
        dialog.Loaded += CenterOnce;
        const string BoldInputMessage = "Fettschrift ein- oder ausschalten.";
        // A three-state box left undecided gives no bold value.
        static bool TryReadBoldInput(bool? isChecked, out bool value)
        {
            value = isChecked == true;
            return isChecked.HasValue;
        }
        // The entered text, height and rotation replace those of the initial label; position,
        // kind and vector outline carry over. Numbers are read in the culture they are shown in.
        bool TryReadStoredLabel(string textValue, string heightValue, string rotationValue,
            out StoredBoardLabel label, out string validationError)
        {
            label = initial;
            var trimmed = textValue.Trim();
            if (trimmed.Length == 0)
            {
                validationError = "Gib einen Beschriftungstext ein.";
                return false;
            }
            if (!double.TryParse(heightValue, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out var heightMm)
                || !double.IsFinite(heightMm) || heightMm <= 0)
            {
                validationError = "Gib eine Höhe größer als 0 mm ein.";
                return false;
            }
            if (!double.TryParse(rotationValue, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out var degrees) || !double.IsFinite(degrees))
            {
                validationError = "Gib einen Drehwinkel in Grad ein.";
                return false;
            }
            label = initial with { Text = trimmed, Height = heightMm, Rotation = degrees };
            validationError = "";
            return true;
        }
        confirm.Click += (_, _) =>
        {
            bool parsedBold = initial.Bold;
            // Bold is only read for laser labels without a vector path; otherwise the initial
            // value is carried over unchanged.
            if (kind.SelectedIndex == 0 && initial.VectorPath is null
                && !TryReadBoldInput(bold.IsChecked, out parsedBold))
            {
                error.Text = BoldInputMessage;
                return;
            }
            if (!TryReadStoredLabel(text.Text, height.Text, rotation.Text,
                out var label, out var validationError))
            {
                error.Text = validationError;
                return;
            }
            label = label with
            {
                Bold = parsedBold,
                Kind = kind.SelectedIndex == 1 ? BoardLabelKind.Auxiliary : BoardLabelKind.Laser,
                Filled = fill.SelectedIndex == 1,
                VectorPath = initial.VectorPath,
                VectorBounds = initial.VectorBounds
            };
            try
            {
                StoreBoardLabel(model, board, label, existing);
            }
            catch (ArgumentException exception)
            {
                error.Text = exception.Message;
                return;
            }
            // Setting DialogResult closes the dialog only after storing succeeded; validation or
            // store errors keep it open with the message shown.
            dialog.DialogResult = true;
        };
        dialog.ShowDialog();
    }

    static void StoreBoardLabel(MainWindowViewModel model, BoardViewModel board,
        StoredBoardLabel value, BoardLabelViewModel? existing)
    {
        // Milling labels are rejected even when loaded from existing data, so every stored label
        // is laser or auxiliary.
        if (value.Kind == BoardLabelKind.Milling)
        {
            throw new ArgumentException(
                "Fräsbeschriftung ist nicht mehr verfügbar. Bitte Laser- oder Hilfsbeschriftung wählen.");
        }
        var label = new BoardLabelViewModel(value, board.VorschauSkalierung);
        var outline = label.Outline.Bounds;
        // The outline must fit the board in each direction; the tiny tolerance lets an outline
        // that equals the board size pass despite rounding.
        if (outline.Width > board.Laenge + 0.00000001
            || outline.Height > board.Breite + 0.00000001)
        {
            throw new ArgumentException(
                "Die Beschriftung muss vollständig auf die Einlage passen.");
        }
        // The position is clamped so the outline lies fully on the board; for example, on a board
        // 100 long, an outline 30 wide at X 90 moves to X 70.
        var clamped = value with
        {
            X = Math.Clamp(value.X, 0, Math.Max(0, board.Laenge - outline.Width)),
            Y = Math.Clamp(value.Y, 0, Math.Max(0, board.Breite - outline.Height))
        };
        // Storing a value equal to the existing label does nothing, so no empty undo step is
        // recorded.
        if (existing?.Label == clamped)
        {
            return;
        }
        if (clamped != value)
        {
            label = new BoardLabelViewModel(clamped, board.VorschauSkalierung);
        }
        var before = model.CaptureLayout();
        if (existing is null)
        {
            board.Labels.Add(label);
        }
        else
        {
            var index = board.Labels.IndexOf(existing);
            if (index < 0)
            {
                // If the existing label was removed in the meantime, nothing is stored and no
                // layout edit is committed.
                return;
            }
            board.Labels[index] = label;
        }
        model.CommitLayoutEdit(before);
    }

    bool ReadLabelPlacementOptions(
        BoardViewModel board, out BoardLabelKind kind,
        out bool filled, out int depth, out string error)
    {
        kind = LabelKindChoice.SelectedIndex switch
        {
            1 => BoardLabelKind.Auxiliary,
            _ => BoardLabelKind.Laser
        };
        filled = LabelFillChoice.SelectedIndex == 1;
        depth = 1;
        error = "";
        // Any index other than 0 or 1, including no selection (-1), is reported as an error even
        // though kind already defaults to laser.
        if (LabelKindChoice.SelectedIndex is < 0 or > 1)
        {
            error = "Bitte Laser- oder Hilfsbeschriftung wählen.";
            return false;
        }
        return true;
    }

    void BeginMeasureLabelDrag(object sender, MouseButtonEventArgs e)
    {
        // Badge dragging is not started while another tool or mode uses the mouse, or with no
        // board selected.
        if (OrthogonalInput.IsHeld || BoardSurface.IsMeasuring || _geometryTool is not null
            || _recessBoard is not null || _labelBoard is not null
            || DataContext is not MainWindowViewModel model
            || model.SelectedBoard is not { } board)
        {
            return;
        }

        DependencyObject? visual = e.OriginalSource as DependencyObject;
        // The hit element may sit deep inside the badge, so the visual tree is walked up to the
        // badge, stopping at BoardSurface.
        while (visual is not null && visual is not DepthLabelBadge && visual != BoardSurface)
        {
            visual = VisualTreeHelper.GetParent(visual);
        }
        if (visual is not DepthLabelBadge badge
            || badge.DataContext is not BoardDepthLabel label
            || label.Item is null
            || VisualTreeHelper.GetParent(badge) is not FrameworkElement presenter
            || VisualTreeHelper.GetParent(presenter) is not Canvas canvas)
        {
            return;
        }
        if (!badge.CaptureMouse())
        {
            return;
        }
        SetArrowRotationMode(false);

        var translation = new TranslateTransform();
        var editable = MeasureBadgeEditing && !label.IsPlainText;
        // Resizing starts only when editing applies to this badge and the press lands on its
        // resize grip; otherwise the drag moves it.
        var resizing = editable && badge.ResizeGrip.Contains(e.GetPosition(badge));
        var scale = new ScaleTransform(
            1, 1, label.Bounds.Width / 2, label.Bounds.Height / 2);
        presenter.RenderTransform = new TransformGroup
        {
            Children = new TransformCollection { scale, translation }
        };
        _pendingIncrementalUp = null;
        _measureLabelDrag = new MeasureLabelDrag(board, label, badge, presenter,
            canvas, e.GetPosition(canvas), e.GetPosition(BoardSurface), translation,
            editable, resizing, scale)
        {
            FontPoints = label.FontSize / label.UnitsPerMillimeter * 72.0 / 25.4
        };
        badge.MouseMove += MoveMeasureLabelDrag;
        badge.MouseLeftButtonUp += EndMeasureLabelDrag;
        badge.LostMouseCapture += CancelMeasureLabelDrag;
        e.Handled = true;
    }

    void MoveMeasureLabelDrag(object sender, MouseEventArgs e)
    {
        if (_measureLabelDrag is not { } drag)
        {
            return;
        }
        if (!drag.Editable || !MeasureBadgeEditing)
        {
            e.Handled = true;
            return;
        }
        if (!drag.Moved
            && Math.Abs(e.GetPosition(BoardSurface).X - drag.ScreenStart.X)
            < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(e.GetPosition(BoardSurface).Y - drag.ScreenStart.Y)
            < SystemParameters.MinimumVerticalDragDistance)
        {
            e.Handled = true;
            return;
        }
        drag.Moved = true;
        var currentOffset = e.GetPosition(drag.Canvas) - drag.Start;
        if (drag.Resizing)
        {
            var startingPoints = drag.Label.FontSize / drag.Label.UnitsPerMillimeter
                * 72.0 / 25.4;
            // Diagonal movement relative to the badge's width plus height sets the growth; moving
            // by half that sum doubles the size, and the result is kept between 10 and 36 pt.
            var movement = (currentOffset.X + currentOffset.Y)
                / Math.Max(1, drag.Label.Bounds.Width + drag.Label.Bounds.Height);
            var ratio = Math.Max(0.1, 1 + movement * 2);
            drag.FontPoints = Math.Clamp(startingPoints * ratio, 10, 36);
            var preview = DepthLabelBadge.SizeForInk(
                DepthLabelBadge.MeasureInk(
                    drag.Label.Text, drag.Label.Dimensions),
                drag.FontPoints * 25.4 / 72.0 * drag.Label.UnitsPerMillimeter,
                drag.Label.UnitsPerMillimeter, true);
            // The preview only scales the existing badge to the size the new font would produce;
            // the real size is applied on release.
            drag.Scale.ScaleX = preview.Width / drag.Label.Bounds.Width;
            drag.Scale.ScaleY = preview.Height / drag.Label.Bounds.Height;
        }
        else
        {
            drag.Preview.X = currentOffset.X;
            drag.Preview.Y = currentOffset.Y;
        }
        e.Handled = true;
    }

    void EndMeasureLabelDrag(object sender, MouseButtonEventArgs e)
    {
        if (_measureLabelDrag is not { } drag)
        {
            return;
        }
        var offset = e.GetPosition(drag.Canvas) - drag.Start;
        // The drop offset is read before CancelMeasureLabelDrag, because cancelling resets the
        // presenter transform and releases capture.
        CancelMeasureLabelDrag(sender, e);
        if (DataContext is MainWindowViewModel model
            && model.SelectedBoard == drag.Board && drag.Label.Item is { } item
            && drag.Board.Objekte.Contains(item))
        {
            ClearLayoutDepth();
            BoardSurface.Focusable = true;
            BoardSurface.Focus();
            if (drag.Moved && drag.Editable && MeasureBadgeEditing)
            {
                model.MoveBoardMeasureLabel(drag.Board, item, drag.Label.PolygonIndex,
                    new Point(drag.Label.Bounds.X + drag.Label.Bounds.Width / 2
                        + (drag.Resizing ? 0 : offset.X),
                        drag.Label.Bounds.Y + drag.Label.Bounds.Height / 2
                        + (drag.Resizing ? 0 : offset.Y)),
                    drag.Resizing ? drag.FontPoints : null);
            }
            else
            {
                // A click without movement selects the object and opens its arrangement and
                // rotation grip instead.
                if (!item.IsSelected)
                {
                    model.SelectedBoardObject = item;
                }
                OpenArrangementForObjectSelection();
                item.ShowRotationGrip();
            }
        }
        e.Handled = true;
    }

    void CancelMeasureLabelDrag(object sender, MouseEventArgs e)
    {
        CancelMeasureLabelDrag();
    }

    void CancelMeasureLabelDrag()
    {
        if (_measureLabelDrag is not { } drag)
        {
            return;
        }
        _measureLabelDrag = null;
        drag.Badge.MouseMove -= MoveMeasureLabelDrag;
        drag.Badge.MouseLeftButtonUp -= EndMeasureLabelDrag;
        drag.Badge.LostMouseCapture -= CancelMeasureLabelDrag;
        // The preview transform is reset and capture released only if still held, so this path
        // also serves as the handler for lost capture.
        drag.Presenter.RenderTransform = Transform.Identity;
        if (drag.Badge.IsMouseCaptured)
        {
            drag.Badge.ReleaseMouseCapture();
        }
    }

    void ConfirmObjectLine(MainWindowViewModel model, GeometrySession session, Point point)
    {
        try
        {
            SetObjectLinePoint(model, session, point);
        }
        catch (ArgumentException exception)
        {
            model.Status = exception.Message;
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // A COM failure while adding the chip-breaker line is shown as a status message
            // instead of escaping the input handler.
            model.Status = "Die Spanbrechlinie konnte in dieser Kontur nicht angelegt werden.";
        }
    }
}
