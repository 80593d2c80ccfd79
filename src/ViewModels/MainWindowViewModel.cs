using Microsoft.Win32;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using ShadowBoardDesigner.Services;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private BoardViewModel? _photoToPreload;
    private PhotoRectificationWindow? _lastPhotoSession;
    private BoardViewModel? _lastPhotoBoard;

    private bool _showingPhotoSession;
    private BoardViewModel? _selectedBoard;
    private bool _isBoardSurfaceSelected;
    private ShadowBoardDesigner.Services.CustomerProjectDetails? _customerDetails;
    private DetectedObjectViewModel? _ausgewaehltesObjekt;
    private ObjectViewModel? _selectedBoardObject;
    private DesktopBoardArchive? _desktopArchive;
    private Task<string?>? _desktopWrite;
    private bool _desktopPending;
    private bool _placementControlEnabled;
    private bool _exporting;
    private long _editRevision;
    private bool _savingBoardInterim;
    private bool _openingPhotoEdit;
    private bool _openingProject;
    private bool _dirty;
    private bool _suspend;
    private bool _recoveryPending;
    private string? _projectPath;
    private bool _loadedBoardEditingPending;
    private (PhotoRectificationWindow Session, BoardViewModel Board, ObjectViewModel[] Photo, bool Refresh)? _photoExportArrangement;
    private Task? _recoveryWrite;
    private bool _recoveryCompleted;
    private ShadowBoardDesigner.Services.SessionRecoveryStore.Entry? _photoToRecover;
    private bool _choosingRecovery;
    private BoardViewModel? _timedBoard;
    private bool _boardWorkTimingInitialized;
    private bool _boardApplicationActive;

    internal const long MaximumBoardWorkMilliseconds = 10L * 366L * 24L * 60L * 60L * 1000L;

    internal async Task<IReadOnlyList<ObjectViewModel>> ArrangeExistingLayout(
        IReadOnlyList<ObjectViewModel[]> selection, int columns, double gapX, double gapY)
    {
        using var activity = OperationActivity.Current.Begin("Auswahl an ihrer bisherigen Lage ausrichten …");
        var previous = CaptureLayout();
        // With no layout snapshot there is nothing to undo against, so nothing is arranged and an
        // empty list comes back.
        if (previous is null)
        {
            return Array.Empty<ObjectViewModel>();
        }
        if (selection.Count < 2)
        {
            throw new ArgumentException("Wähle mindestens zwei unabhängige Objektgruppen aus.");
        }
        if (columns < 1 || columns > selection.Count)
        {
            throw new ArgumentException("Die Spaltenzahl muss zwischen 1 und der Anzahl der Objektgruppen liegen.");
        }
        if (!double.IsFinite(gapX) || !double.IsFinite(gapY) || gapX < 0 || gapY < 0)
        {
            throw new ArgumentException("Gib gültige Mindestabstände ab 0 mm ein.");
        }
        var board = previous.Board;
        double scale = board.VorschauSkalierung;
        double boardLength = board.Laenge, boardWidth = board.Breite;
        // The selection must be disjoint, non-empty per group and still on the board. A duplicate
        // item makes the set smaller than the sum of group lengths.
        var members = selection.SelectMany(group => group).ToHashSet();
        if (members.Count != selection.Sum(group => group.Length)
            || selection.Any(group => group.Length == 0) || members.Any(item => !board.Objekte.Contains(item)))
        {
            throw new InvalidOperationException("Die Auswahl hat sich geändert. Wähle die Objekte erneut aus.");
        }
        var groups = selection.Select(items =>
        {
            var bounds = items.Select(item => new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight))
                .Aggregate(Rect.Union);
            // The padding is the larger of half the requested gap and the widest confirmed object
            // frame, both in display units. For example, gapX 10 mm at scale 2 gives 10, and a 6
            // mm frame gives 12, so each side grows by 12.
            double confirmedSpace = items.Max(BoardClearanceCheck.ObjectFrameMm) * scale;
            var padded = bounds;
            padded.Inflate(Math.Max(gapX * scale / 2, confirmedSpace), Math.Max(gapY * scale / 2, confirmedSpace));
            return new ExistingGroup(items, bounds, padded);
        }).ToArray();
        var originalBounds = groups.Select(group => group.Bounds).ToArray();
        var paddedBounds = groups.Select(group => group.Padded).ToArray();
        var structure = ExistingSelectionGrid.Detect(originalBounds, scale).Reflow(originalBounds, columns);
        var positions = await Task.Run(() => structure.AlignedCenters(originalBounds, paddedBounds));
        // Re-checks the board after the background await: the selection, board size and every
        // captured item's position (within 0.000001) and rotation must match the snapshot,
        // otherwise the computed centers belong to a stale layout and nothing is moved.
        if (!ReferenceEquals(SelectedBoard, board) || board.Laenge != boardLength || board.Breite != boardWidth || previous.Items.Any(state =>
            !board.Objekte.Contains(state.Item) || Math.Abs(state.Item.X - state.PositionMm.X * scale) > 0.000001
                || Math.Abs(state.Item.Y - state.PositionMm.Y * scale) > 0.000001
                || state.Item.Rotation != state.Rotation))
        {
            throw new InvalidOperationException("Das Layout hat sich während der Berechnung geändert. Starte die Anordnung erneut.");
        }
        var arrangedBounds = groups.SelectMany((group, i) =>
        {
            var current = group.Bounds.TopLeft + new Vector(group.Bounds.Width / 2, group.Bounds.Height / 2);
            var shift = positions[i] - current;
            return group.Items.Select(item => (item, new Rect(item.DisplayX + shift.X, item.DisplayY + shift.Y,
                item.DisplayWidth, item.DisplayHeight)));
        }).ToDictionary(entry => entry.item, entry => entry.Item2);
        // The bottom-row alignment runs on the computed bounds before the tight arrangement, so
        // both act on the same dictionary and the status note describes both steps.
        var statusNote = AlignExportedBottomRow(board, selection.ToArray(), arrangedBounds, 0, 0, true);
        // TryArrange may rewrite the entries of arrangedBounds; if it fails, no item has been
        // moved yet, so the layout stays as it was.
        if (!TightObjectArrangement.TryArrange(board, arrangedBounds, null, columns))
        {
            throw new ArgumentException("Die gerichtet berechnete Auswahl lässt sich mit den Konfliktrahmen nicht platzieren. Die Objekte bleiben unverändert.");
        }
        statusNote += " Anschließend ausschließlich anhand der Konfliktrahmen platziert.";
        var arrangementCollision = new ArrangementContourCollision(
            scale, item => arrangedBounds.GetValueOrDefault(item, new Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight)), item => item.Rotation);
        // Every item is checked against labels and unrelated contours before any is moved. One
        // collision aborts the whole arrangement, so it never ends half applied.
        foreach (var (item, bounds) in arrangedBounds)
        {
            if (board.Labels.Any(label => bounds.IntersectsWith(new Rect(label.Left, label.Top, label.Width, label.Height)))
                || board.Objekte.Any(other => !ReferenceEquals(other, item) && !other.IsFingerRecess && !other.IsThroughCut
                    && !selection.Any(group => group.Contains(item) && group.Contains(other))
                    && !(item.TouchGroup is { } itemTouch && other.TouchGroup == itemTouch
                        || item.CutGroup is { } itemCut && other.CutGroup == itemCut)
                    && arrangementCollision.Overlaps(item, other)))
            {
                throw new ArgumentException("Die Anordnung bietet nicht genügend Platz ohne Konturüberlagerung. Die Objekte bleiben unverändert.");
            }
        }
        var grid = Guid.NewGuid();
        // Moves entries that TryArrange may have added for items outside the selection. They get
        // no arrangement group, so they stay unbound.
        foreach (var add in arrangedBounds.Where(entry => !members.Contains(entry.Key)))
        {
            var (item, bounds) = add;
            var delta = bounds.TopLeft - new Point(item.DisplayX, item.DisplayY);
            item.X += delta.X;
            item.Y += delta.Y;
        }
        for (int g = 0; g < groups.Length; g++)
        {
            foreach (var item in groups[g].Items)
            {
                var bounds = arrangedBounds[item];
                var delta = bounds.TopLeft - new Point(item.DisplayX, item.DisplayY);
                item.X += delta.X;
                item.Y += delta.Y;
                // A single fresh Guid binds all moved selection items, so they can later be
                // released together.
                item.ArrangementGroup = grid;
            }
        }
        SelectLayoutItems(members, groups[0].Items[0]);
        foreach (var item in arrangedBounds.Keys)
        {
            item.HideIdealFrame();
        }
        // Records the pre-move snapshot as one undoable edit.
        CommitLayoutEdit(previous);
        Status = $"{members.Count} Objekte an bisheriger Lage angeordnet und gebunden · {structure.Rows.Length} Reihe(n) und {structure.Columns.Length} Spalte(n) · Bindung lösen gibt sie wieder frei.{statusNote}";
        return members.ToArray();

    }

    internal void CommitAutomaticRecesses(BoardViewModel board, ShadowBoardDesigner.Services.AutomaticRecessPlanner.Part[] parts,
        int[] replacedIndices)
    {
        // Results for a board that is no longer selected, or an empty plan, are dropped without
        // changing anything.
        if (!ReferenceEquals(SelectedBoard, board) || parts.Length == 0)
        {
            return;
        }
        var created = parts.Select(part =>
        {
            var item = ShadowBoardDesigner.Services.BoardGeometryEdit.Placement(board, "KI-Griffmulde",
                part.Polygons, null, part.Figure);
            item.SetAutomaticRecessDepth(part.Figure.DepthMm);
            return item;
        }).ToArray();
        var before = CaptureLayout();
        // Only indices that still point at an automatic finger recess named "KI-Griffmulde" are
        // removed, so stale indices cannot delete other objects.
        var originals = replacedIndices.Select(index => board.Objekte[index])
            .Where(item => item.IsFingerRecess && item.Name == "KI-Griffmulde").ToArray();
        // Depth labels are paused while items are removed and added, so they are updated once
        // rather than for every single change.
        using (board.PauseDepthLabelUpdates())
        {
            foreach (var item in originals) board.Objekte.Remove(item);
            foreach (var item in created) board.Objekte.Add(item);
        }
        CommitLayoutEdit(before);
        RefreshArrangementClearance(board);
        PersistPhotoArrangement();
    }

    internal void DefineBoardContour(ObjectViewModel item)
    {
        var board = SelectedBoard;
        if (board is null || !board.Objekte.Contains(item)) return;
        var mask = ShadowBoardDesigner.Services.BoardRecessProfile.InBoardMm(item, board.VorschauSkalierung);
        var path = PathGeometry.CreateFromGeometry(mask);
        // Prefers an exact line/arc reading of the path. Otherwise it takes the largest-area
        // closed contour, and it fails if there is none.
        var contour = ShadowBoardDesigner.Services.PhotoLayoutContours.ReadLineArc(path, path.Transform?.Value ?? System.Windows.Media.Matrix.Identity)
            ?? ShadowBoardDesigner.Services.PhotoLayoutContours.Read(mask, 0.025, true).MaxBy(candidate => candidate.Geometry().GetArea())
            ?? throw new ArgumentException("Die Form benötigt eine geschlossene Außenkontur.");
        if (!contour.Validate(out var error)) throw new ArgumentException(error);
        var bounds = contour.Geometry().Bounds;
        if (bounds.Width < 100 || bounds.Height < 100)
            throw new ArgumentException("Die Boardaußenkontur muss mindestens 100 × 100 mm groß sein.");
        // Shifts the contour so its bounds start at 0,0. For example, bounds at (40, 25) move
        // every vertex by (-40, -25), which matches the new board rectangle.
        contour = new(contour.Vertices.Select(vertex => vertex with { Position = vertex.Position - new Vector(bounds.Left, bounds.Top) }));
        var contours = ShadowBoardDesigner.Services.BoardGeometryEdit.ValidateBoardContours(new(0,0,bounds.Width,bounds.Height), [contour]);
        var previous = CaptureLayout();
        // Marks the undo entry as a board resize that keeps the content origin, so undo restores
        // the previous length and width.
        if (previous is not null)
            previous = previous with { BoardSize = new(board.Laenge, board.Breite), IsBoardSizeEdit = true, PreserveContentOriginOnResize = true };
        board.ResizeForCad(bounds.Width, bounds.Height, contours);
        // The source object becomes the board outline and is removed, so it is not cut as well.
        board.Objekte.Remove(item);
        SelectLayoutItems([], null);
        CommitLayoutEdit(previous);
        OnPropertyChanged(nameof(AnzahlObjekte)); OnPropertyChanged(nameof(HatKeineObjekte));
        Status = $"Geladene Kontur als Board definiert · {bounds.Width:0.##} × {bounds.Height:0.##} mm · bisheriges Grundrechteck ersetzt · Rückgängig möglich.";
    }

    private void QueueAssociatedPhotoRestore()
    {
        // Only the latest requested board is kept. Earlier queued callbacks find the field cleared
        // or changed and do nothing.
        _photoToPreload = SelectedBoard;
        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new Action(async () =>
            {
                // Runs at background priority. It is skipped while a photo session is shown or
                // opening, and also when the selection changed in the meantime.
                if (_showingPhotoSession || _openingPhotoEdit) return;
                var board = _photoToPreload; _photoToPreload = null;
                if (board is not null && ReferenceEquals(board, SelectedBoard))
                {
                    await RestoreAssociatedPhoto();
                }
            }));
    }

    private async Task RestoreAssociatedPhoto()
    {
        var board = SelectedBoard;
        if (board is null || _exporting || _openingPhotoEdit || _showingPhotoSession
            || ReferenceEquals(_lastPhotoBoard, board) && _lastPhotoSession?.CanResumePhoto is true)
        {
            return;
        }
        // An existing edit file takes priority over stored photo sources. A path whose file is
        // missing is only tried after that, as a last resort.
        if (!string.IsNullOrEmpty(board.PhotoEditPath) && File.Exists(board.PhotoEditPath))
        {
            await ResumeSavedBoardPhoto(board, board.PhotoEditPath, false);
            return;
        }
        if (HasStoredBoardPhotoSources(board))
        {
            await RecoverStoredBoardPhoto(board, false);
            return;
        }
        if (!string.IsNullOrEmpty(board.PhotoEditPath))
        {
            await ResumeSavedBoardPhoto(board, board.PhotoEditPath, false);
        }
    }

    private void KeepRestoredPhotoSession(PhotoRectificationWindow dialog, BoardViewModel board)
    {
        // Clears the previous session before this dialog is stored as the resumable one for the
        // board.
        ClearPhotoSession();
        _lastPhotoSession = dialog; _lastPhotoBoard = board;
        OnPropertyChanged(nameof(CanResumePhoto));
    }

    private bool HasStoredBoardPhotoSources(BoardViewModel? board)
    {
        // A board has stored sources when any of its objects comes from a photo whose session and
        // object IDs match a known source.
        return board is not null && board.Objekte.Any(item =>
            item.PhotoOrigin is { } origin && _photoObjectSources.Values.Any(source =>
                source.SessionId == origin.Item1 && source.ObjectId == origin.Item2));
    }
}
