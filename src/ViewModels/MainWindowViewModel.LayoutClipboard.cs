using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    internal void TraverseLayoutHistory(bool redo)
    {
        var current = CaptureLayout();
        if (current != null && _layoutHistory.TryGetValue(current.Board, out var history) &&
            (redo ? history.Redo : history.Undo).TryPeek(out var target))
        {
            if (target.RestoreInterface is { } restoreInterface)
            {
                if (target.CanRestoreInterface?.Invoke() == false)
                {
                    Status = "Diese Schaltflächenänderung gehört zu einer anderen persönlichen Oberfläche.";
                    return;
                }
                // The interface change is applied before the stacks move, so the entry stays on
                // its stack if the delegate throws. The reversed entry swaps the two delegates,
                // which lets the next traversal undo what this one did.
                restoreInterface();
                (redo ? history.Redo : history.Undo).Pop();
                (redo ? history.Undo : history.Redo).Push(current with
                {
                    RestoreInterface = target.ReverseInterface,
                    ReverseInterface = restoreInterface,
                    CanRestoreInterface = target.CanRestoreInterface
                });
                Status = redo
                    ? "Entfernen der freien Schaltfläche wiederhergestellt."
                    : "Freie Schaltfläche an ihrer Position wiederhergestellt.";
                return;
            }
            var board = current.Board;
            var targetLength = target.BoardSize?.Width ?? board.Laenge;
            var targetWidth = target.BoardSize?.Height ?? board.Breite;
            if (target.BoardContours.Count > 0)
            {
                try
                {
                    // Board contours are validated against the target rectangle before anything is
                    // changed, so a failure leaves the board untouched.
                    BoardGeometryEdit.ValidateBoardContours(new(0, 0, targetLength, targetWidth), target.BoardContours);
                }
                catch (ArgumentException ex)
                {
                    Status = ex.Message;
                    return;
                }
            }
            // For a board size edit only the milling depths are checked, since the items are
            // positioned for the target size anyway. Otherwise every item must fit the current
            // board, or the stored target size when there is one. Only labels that are not already
            // on the board are checked against the target dimensions.
            if (target.Items.Any(state =>
                    (target.IsBoardSizeEdit
                        ? state.Item.Polygone.Any(polygon => !polygon.IsThroughCut && polygon.DepthMm > board.MaximumDepth)
                        : !FitsBoard(state, board, target.BoardSize)))
                || target.Labels.Except(current.Labels).Any(label =>
                    !BoardLabelGeometry.Fits(label.Label, label.Outline, targetLength, targetWidth)))
            {
                Status = "Dieser Bearbeitungsstand passt mit den aktuellen Einlagenmaßen oder Frästiefen nicht auf das Board.";
                return;
            }
            // The current board size is recorded before resizing, so traversing back restores it.
            // The flags are copied from the target because the move back is the same kind of edit.
            if (target.BoardSize is not null)
                current = current with { BoardSize = new(board.Laenge, board.Breite), IsBoardSizeEdit = target.IsBoardSizeEdit, PreserveContentOriginOnResize = target.PreserveContentOriginOnResize };
            (redo ? history.Redo : history.Undo).Pop();
            (redo ? history.Undo : history.Redo).Push(current);
            SelectedBoardObject = null;
            if (target.BoardSize is not null)
            {
                if (target.PreserveContentOriginOnResize) board.ResizeForPhotoAddition(targetLength, targetWidth);
                else board.ResizeTemplate(targetLength, targetWidth);
            }
            var scale = board.VorschauSkalierung;
            board.BoardContours = target.BoardContours;
            board.Corners = target.Corners ?? new(false, 4);
            board.AlignmentGuide = target.AlignmentGuide;
            board.DrawingLines = target.DrawingLines;
            board.CrossEdge = target.CrossEdge;
            board.Dimensions = target.Dimensions;
            var retained = target.Items.Select(state => state.Item).ToHashSet();
            // Items missing from the target are removed first, so the reorder loop below only
            // deals with items that stay or come back.
            foreach (var item in board.Objekte.Where(item => !retained.Contains(item)).ToArray()) board.Objekte.Remove(item);
            for (var index = 0; index < target.Items.Length; index++)
            {
                var state = target.Items[index];
                var item = state.Item;
                // The preview is rescaled only when its width no longer matches the current board
                // scale, so unchanged items skip the update.
                if (Math.Abs(item.VorschauBreite - item.BreiteMm * scale) > .00000001) item.UpdatePreviewScale(scale);
                item.X = state.PositionMm.X * scale;
                item.Y = state.PositionMm.Y * scale;
                item.Rotation = state.Rotation;
                item.ArrangementGroup = state.ArrangementGroup;
                // The depth of a through cut follows the mat height, which may differ from the
                // height when the state was captured.
                if (item.IsThroughCut) item.UpdateThroughCutDepth(board.MattenHoehe);
                var position = board.Objekte.IndexOf(item);
                // Items are inserted or moved to their target index, so the order of the objects,
                // and with it the drawing order, matches the captured state.
                if (position < 0) board.Objekte.Insert(index, item);
                else if (position != index) board.Objekte.Move(position, index);
            }
            // Labels are rebuilt only when they differ, so unchanged label instances are kept on
            // the board.
            if (!current.Labels.SequenceEqual(target.Labels))
            {
                board.Labels.Clear();
                foreach (var label in target.Labels)
                {
                    label.UpdateScale(scale);
                    board.Labels.Add(label);
                }
            }
            SelectLayoutItems(target.Selection, target.Active);
            Status = redo ? "Layoutänderung wiederhergestellt." : "Layoutänderung rückgängig gemacht.";
        }
        else Status = redo ? "Keine Layoutänderung zum Wiederherstellen." : "Keine Layoutänderung zum Rückgängigmachen.";
    }

    internal void CopyLayoutObjects(IEnumerable<ObjectViewModel> selection)
    {
        var current = CaptureLayout();
        if (current == null) return;
        var selected = selection.ToHashSet();
        // The captured layout states are stored rather than the live objects, so later moves of
        // the originals do not change what is pasted.
        LayoutItem[] copied = [.. current.Items.Where(item => selected.Contains(item.Item))];
        if (copied.Length > 0)
        {
            _layoutClipboard = copied;
            Status = $"{copied.Length} Objekt(e) kopiert.";
        }
        else Status = "Wähle zuerst die Objekte zum Kopieren aus.";
    }

    internal IReadOnlyList<ObjectViewModel> PasteLayoutObjects(Point? target = null)
    {
        var current = CaptureLayout();
        if (current == null || _layoutClipboard.Length == 0)
        {
            Status = "Es sind keine Layoutobjekte zum Einfügen kopiert.";
            return [];
        }
        var board = current.Board;
        var scale = board.VorschauSkalierung;
        // The clipboard may come from another board with a greater maximum depth, so depths are
        // checked against this board.
        if (_layoutClipboard.Any(state => state.Item.Polygone.Any(polygon => !polygon.IsThroughCut && polygon.DepthMm > board.MaximumDepth)))
        {
            Status = "Mindestens eine kopierte Frästiefe überschreitet die zulässige Tiefe dieser Einlage.";
            return [];
        }
        var clones = CloneLayoutItems(board, _layoutClipboard);
        var bounds = Rect.Empty;
        foreach (var item in clones) bounds.Union(new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight));
        // The bounds of the whole group are used, so the arrangement is rejected when it cannot
        // fit anywhere, even before any offset is applied.
        if (bounds.Width > board.VorschauBreite || bounds.Height > board.VorschauHoehe)
        {
            Status = "Die kopierte Anordnung passt nicht vollständig auf diese Einlage.";
            return [];
        }
        // With a drop point, the group is centred on it and clamped inside the board. Without one,
        // it is offset by 5 mm from the source.
        var deltaX = target is { } point
            ? Math.Clamp(point.X - bounds.Left - bounds.Width / 2, -bounds.Left, board.VorschauBreite - bounds.Right)
            : PasteOffset(-bounds.Left, board.VorschauBreite - bounds.Right, 5 * scale);
        var deltaY = target is { } vertical
            ? Math.Clamp(vertical.Y - bounds.Top - bounds.Height / 2, -bounds.Top, board.VorschauHoehe - bounds.Bottom)
            : PasteOffset(-bounds.Top, board.VorschauHoehe - bounds.Bottom, 5 * scale);
        foreach (var item in clones)
        {
            item.X += deltaX;
            item.Y += deltaY;
            board.Objekte.Add(item);
        }
        // The last clone becomes the active object, and the edit is committed against the layout
        // captured before the paste.
        SelectLayoutItems(clones, clones[^1]);
        CommitLayoutEdit(current);
        Status = $"{clones.Length} Objekt(e) eingefügt.";
        return clones;
    }

    internal IReadOnlyList<ObjectViewModel> DuplicateLayoutGrid(IReadOnlyCollection<ObjectViewModel> selection, int columns, int rows, double gapX, double gapY)
    {
        var current = CaptureLayout();
        if (current == null) return [];
        var selected = current.Items.Where(state => selection.Contains(state.Item)).ToArray();
        if (selected.Length == 0) throw new ArgumentException("Wähle mindestens ein Objekt als Vorlage aus.");
        // The count is computed as a long so that a large column count times a large row count
        // cannot overflow an int.
        var positions = (long)columns * rows;
        if (columns < 1 || rows < 1 || positions <= 1) throw new ArgumentException("Gib mindestens eine Spalte und eine Zeile sowie insgesamt mindestens zwei Positionen an.");
        if (!double.IsFinite(gapX) || !double.IsFinite(gapY) || gapX < 0 || gapY < 0) throw new ArgumentException("Gib in X und Y einen Abstand ab 0 mm ein.");
        // This limits the copy count to (positions - 1) × selection size, which must stay within
        // Array.MaxLength, and the division avoids overflowing that product.
        if (positions - 1 > Array.MaxLength / selected.Length) throw new ArgumentException("Die gewählte Anordnung enthält zu viele Kopien.");
        var board = current.Board;
        var scale = board.VorschauSkalierung;
        var bounds = selected.Select(state => new Rect(state.Item.DisplayX, state.Item.DisplayY, state.Item.DisplayWidth, state.Item.DisplayHeight)).Aggregate(Rect.Union);
        // A step of 0 for a single column or row keeps the gap from counting toward the fit check.
        var stepX = columns > 1 ? bounds.Width + gapX * scale : 0;
        var stepY = rows > 1 ? bounds.Height + gapY * scale : 0;
        // The check assumes the grid starts at the current selection and grows only right and
        // down. The 1e-6 tolerance absorbs rounding at the board edge.
        if ((columns - 1) * stepX + bounds.Right > board.VorschauBreite + .000001 ||
            (rows - 1) * stepY + bounds.Bottom > board.VorschauHoehe + .000001)
            throw new ArgumentException("Die Anordnung passt von dieser Position aus nicht auf die Einlage. Verringere Anzahl oder Abstand.");
        var cutClip = board.BoardPreviewClip;
        var clones = new List<ObjectViewModel>();
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                // Cell (0, 0) is the original selection itself and is not copied.
                if (row == 0 && column == 0) continue;
                foreach (var clone in CloneLayoutItems(board, selected))
                {
                    clone.X += column * stepX;
                    clone.Y += row * stepY;
                    // A clone is rejected when it does not fit the board, or when it falls outside
                    // the cut clip. In both cases it is still accepted if it forms a valid edge
                    // recess profile.
                    if (!FitsBoard(new(clone, new(clone.X / scale, clone.Y / scale), clone.Rotation), board) ||
                        (cutClip is not null && !cutClip.FillContains(BoardRecessProfile.Transform(clone.DisplayGeometry, new(1, 0, 0, 1, clone.DisplayX, clone.DisplayY)), .005 * scale, ToleranceType.Absolute)) &&
                        BoardEdgeRecessProfile.Create(board, clone) is null)
                        throw new ArgumentException("Mindestens eine Kopie liegt außerhalb der Einlage oder in einer Aussparung.");
                    clones.Add(clone);
                }
            }
        // Objects are added only after every clone has passed the checks, so an exception leaves
        // the board unchanged.
        foreach (var item in clones) board.Objekte.Add(item);
        SelectLayoutItems([.. selected.Select(state => state.Item), .. clones], selected[0].Item);
        CommitLayoutEdit(current);
        Status = $"Mehrfachanordnung {columns} × {rows} · {clones.Count} Kopie(n) erstellt.";
        return clones;
    }

    private static ObjectViewModel[] CloneLayoutItems(BoardViewModel board, IReadOnlyList<LayoutItem> source)
    {
        var scale = board.VorschauSkalierung;
        // Cut, touch and arrangement groups get fresh ids per clone batch. Copies stay
        // grouped with each other but never join the groups of their source.
        var groups = source.SelectMany(state => state.Item.Polygone).Where(polygon => polygon.CutGroupId.HasValue).Select(polygon => polygon.CutGroupId!.Value).Distinct().ToDictionary(id => id, _ => Guid.NewGuid());
        var touchGroups = source.Select(state => state.Item.TouchGroup).OfType<Guid>().Distinct().ToDictionary(id => id, _ => Guid.NewGuid());
        var arrangementGroups = source.Select(state => state.ArrangementGroup).OfType<Guid>().Distinct().ToDictionary(id => id, _ => Guid.NewGuid());
        return [.. source.Select(state => state.Item.Clone(
            board.CopyContentToFurtherBoard(state.Item.Quelldatei),
            state.PositionMm.X * scale,
            state.PositionMm.Y * scale,
            state.Item.Name,
            state.Item.Polygone.Select(polygon => polygon with { CutGroupId = polygon.CutGroupId.HasValue ? groups[polygon.CutGroupId.Value] : null }).ToList(),
            state.Rotation,
            state.Item.TouchGroup.HasValue ? touchGroups[state.Item.TouchGroup.Value] : null,
            state.ArrangementGroup.HasValue ? arrangementGroups[state.ArrangementGroup.Value] : null))];
    }

    /// <summary>
    /// The preferred offset is positive when there is room to the right or bottom, and negative
    /// otherwise. For example, a maximum of 0 with a minimum of -20 and a preferred value of 10
    /// gives -10.
    /// </summary>
    private static double PasteOffset(double minimum, double maximum, double preferred) =>
        Math.Clamp(maximum > .000001 ? preferred : -preferred, minimum, maximum);

    internal void SelectLayoutItems(IEnumerable<ObjectViewModel> items, ObjectViewModel? active)
    {
        var selected = items.ToHashSet();
        foreach (var item in _selectedBoardObjects.Where(item => !selected.Contains(item))) item.IsSelected = false;
        foreach (var item in selected) item.IsSelected = true;
        _selectedBoardObjects.Clear();
        _selectedBoardObjects.UnionWith(selected);
        SetActiveBoardObject(active != null && selected.Contains(active) ? active : selected.FirstOrDefault());
    }

    private static bool FitsBoard(LayoutItem state, BoardViewModel board, Size? targetSize = null)
    {
        var item = state.Item;
        // This ratio converts the item's own preview scale to the board's scale, for items whose
        // preview was built at a different scale.
        var scale = board.VorschauSkalierung / (item.VorschauBreite / item.BreiteMm);
        var bounds = item.BoundsAtRotation(state.Rotation);
        if (item.Polygone.Any(polygon => !polygon.IsThroughCut && polygon.DepthMm > board.MaximumDepth)) return false;
        if (state.PositionMm.X + bounds.Left * scale / board.VorschauSkalierung >= -.000001 &&
            state.PositionMm.Y + bounds.Top * scale / board.VorschauSkalierung >= -.000001 &&
            state.PositionMm.X + bounds.Right * scale / board.VorschauSkalierung <= (targetSize?.Width ?? board.Laenge) + .000001 &&
            state.PositionMm.Y + bounds.Bottom * scale / board.VorschauSkalierung <= (targetSize?.Height ?? board.Breite) + .000001) return true;
        // With a target size, edge recesses are not considered, and out of bounds means the item
        // does not fit.
        if (targetSize is not null) return false;
        var displayScale = board.VorschauSkalierung;
        var preview = new ObjectViewModel(item.Name, item.Kontur, state.PositionMm.X * displayScale, state.PositionMm.Y * displayScale, item.BreiteMm * displayScale, item.HoeheMm * displayScale, item.BreiteMm, item.HoeheMm, item.Polygone, item.Quelldatei, item.Referenz, item.MmPerPixel, item.Figure)
        {
            Rotation = state.Rotation
        };
        return BoardEdgeRecessProfile.Create(board, preview) is not null || BoardEdgeRecessProfile.IsImportedOverhang(board, preview);
    }

    internal void CommitBoardName(BoardViewModel board)
    {
        if (!Boards.Contains(board)) return;
        var name = board.Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            // A blank name reverts to the last committed name.
            if (_numberedBoardNames.TryGetValue(board, out var previous)) board.Name = previous;
            return;
        }
        board.Name = name;
        if (_numberedBoardNames.TryGetValue(board, out var old) && !string.Equals(old, name, StringComparison.Ordinal))
        {
            // Renaming a board moves it to the end of the order sequence. Setting the same name
            // again keeps its number.
            board.OrderSequence = NextBoardOrderSequence++;
            MarkDirty();
        }
        _numberedBoardNames[board] = name;
    }

    internal void RestorePhotoBoardIdentity(BoardViewModel board, string name, int? sequence, string? stem)
    {
        board.Name = name;
        // The saved sequence is accepted only when the stem matches the current order number, the
        // value is in range, and no other board already holds it. Otherwise the number assigned
        // earlier is kept.
        if (string.Equals(stem, CustomerDetails?.OrderNumber ?? "", StringComparison.Ordinal) &&
            sequence is > 0 and < 1000000000 && Boards.All(other => other == board || other.OrderSequence != sequence))
        {
            board.OrderSequence = sequence.Value;
            NextBoardOrderSequence = Math.Max(NextBoardOrderSequence, sequence.Value + 1);
        }
        _numberedBoardNames[board] = name;
        MarkDirty();
    }

    private void InitializeOrderNumbers()
    {
        RefreshBoardOrderNumbers();
        Boards.CollectionChanged += (_, args) =>
        {
            // Boards that were removed are dropped from the name map on every collection change,
            // including resets.
            foreach (var board in _numberedBoardNames.Keys.Where(board => !Boards.Contains(board)).ToArray())
                _numberedBoardNames.Remove(board);
            if (args.NewItems == null) return;
            foreach (BoardViewModel board in args.NewItems) AssignBoardOrderNumber(board);
        };
    }

    private void RefreshBoardOrderNumbers()
    {
        foreach (var board in Boards) AssignBoardOrderNumber(board);
    }

    private void AssignBoardOrderNumber(BoardViewModel board)
    {
        // Boards without a number, or with a number already in use, get the next free one.
        // Otherwise the counter is moved past the existing number.
        if (board.OrderSequence < 1 || Boards.Any(other => other != board && other.OrderSequence == board.OrderSequence))
            board.OrderSequence = NextBoardOrderSequence++;
        else NextBoardOrderSequence = Math.Max(NextBoardOrderSequence, board.OrderSequence + 1);
        board.OrderStem = CustomerDetails?.OrderNumber ?? "";
        _numberedBoardNames.TryAdd(board, board.Name);
    }

    private async void OpenPhotoEdit(string? selectedPath = null)
    {
        // The flag blocks a second open while a load is still running, because the async void
        // method can be entered again.
        if (_openingPhotoEdit || SelectedBoard is not { } board || Application.Current.MainWindow is not { } owner) return;
        var photoDirectory = PreferredProjectDirectory;
        var recent = PhotoWorkspaceStore.ReadRecent()?.Path;
        var recentInDirectory = recent is not null && File.Exists(recent) &&
            Path.GetFullPath(recent).StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(photoDirectory)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Fotobearbeitung wiederherstellen", Filter = "Board IT-Fotobearbeitung|*.boarditfoto", CheckFileExists = true,
            InitialDirectory = photoDirectory, FileName = HasPendingPhotoRecovery ? _photoToRecover!.PhotoPath : recentInDirectory ? recent! : ""
        };
        if (selectedPath is null && dialog.ShowDialog(owner) != true) return;
        var photoPath = selectedPath ?? dialog.FileName;
        _openingPhotoEdit = true;
        PhotoRectificationWindow? window = null;
        try
        {
            Status = "Fotobearbeitung wird geladen …";
            var loaded = await Task.Run(() => PhotoEditStorage.Load(photoPath));
            // After the await, the board may have been removed or the window closed, and in that
            // case the result is discarded.
            if (!Boards.Contains(board) || !owner.IsLoaded) return;
            window = new PhotoRectificationWindow(board.MaximumDepth, board.Farbbuerste) { Owner = owner };
            window.RestorePhotoEdit(loaded, photoPath);
            ConfigurePhotoExport(window, board, true, false);
            _photoToRecover = null;
            Status = "Fotobearbeitung geladen · " + Path.GetFileName(photoPath);
            ShowPhotoSession(window, board);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException
            or System.Text.Json.JsonException or ArgumentException or FormatException or NotSupportedException or COMException)
        {
            // A window created before the failure is discarded, so no half-restored session is
            // left open.
            window?.DiscardPhotoSession();
            Status = "Fotobearbeitung konnte nicht geöffnet werden. " + ex.Message;
            MessageBox.Show(owner, Status, "Fotobearbeitung wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _openingPhotoEdit = false; }
    }
}
