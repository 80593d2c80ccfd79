using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ShadowBoardDesigner.Services;
using BoundsRectangleGeometry = System.Windows.Media.RectangleGeometry;
using Point = System.Windows.Point;

namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow : Window
{
    /// <summary>
    /// Returns true when the key was consumed, so the caller skips its own handling. While a depth
    /// is being typed, Enter, Esc, Backspace and separator keys belong to the buffer.
    /// </summary>
    private bool HandleDepthInput(KeyEventArgs e)
    {
        if (_depthInputObjectIds.Length != 0)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    CommitDepthInput();
                    return true;
                case Key.Escape:
                    CancelDepthInput();
                    _status.Text = "Frästiefeneingabe abgebrochen.";
                    return true;
                case Key.Back:
                    _depthInput = _depthInput[..^1];
                    if (_depthInput.Length == 0)
                    {
                        CancelDepthInput();
                        _status.Text = "Frästiefeneingabe abgebrochen.";
                    }
                    else
                    {
                        RestartDepthInputTimer();
                    }

                    return true;
                // Comma, minus, period and their numpad keys all append a plain ".". The buffer is
                // capped at 10 characters, so repeated presses cannot grow it without bound.
                case Key.Subtract or Key.Decimal or Key.OemComma or Key.OemMinus or Key.OemPeriod:
                    if (_depthInput.Length < 10)
                    {
                        _depthInput += ".";
                    }

                    RestartDepthInputTimer();
                    return true;
                // Ctrl+Z and Delete commit the pending depth first and then fall through (break,
                // not return). Undo or deletion then acts on the state after the commit, and the
                // undo stack holds that depth edit.
                case Key.Z when Keyboard.Modifiers == ModifierKeys.Control:
                case Key.Delete:
                    CommitDepthInput();
                    break;
            }
        }

        // Digits start a depth entry only when no tool, drag, text box or modifier could also
        // claim the key. A completed object measurement is the one exception that still allows
        // typing.
        if (!_busy && _showCorrected && (SelectedObject >= 0 || _frameSelection.Count > 0) && e.OriginalSource is not TextBoxBase
                                    && Keyboard.Modifiers == ModifierKeys.None && _cut == null
                                    && _objectDrag == null && _selectionStart == null && _selectedArc < 0
                                    && _traceContour.IsChecked != true && _threePointCurve.IsChecked != true
                                    && _buildShape.IsChecked != true && _buildCircle.IsChecked != true
                                    && !IsPolygonToolActive && _eraser.IsChecked != true
                                    && (_measure.IsChecked != true || HasCompletedObjectMeasurement) && _trimSegment.IsChecked != true
                                    && _roundCorner.IsChecked != true && !ContourNodeToolActive
                                    && _smoothContour.IsChecked != true && _valleyFill.IsChecked != true
                                    && _selectedCrossSection.IsChecked != true)
        {
            var digit = e.Key switch
            {
                >= Key.D0 and <= Key.D9 => e.Key - Key.D0,
                >= Key.NumPad0 and <= Key.NumPad9 => e.Key - Key.NumPad0,
                _ => -1
            };
            if (digit < 0)
            {
                return false;
            }

            // Auto-repeat is swallowed but still reported as handled, so holding a digit adds it
            // once and does not leak to other handlers.
            if (!e.IsRepeat)
            {
                AddDepthDigit(digit);
            }

            return true;
        }

        return false;
    }

    private void AddDepthDigit(int digit)
    {
        // A frame selection wins over the single selection and is ordered by index. This keeps the
        // id sequence stable for the SequenceEqual check below. Recognition templates never
        // receive depths.
        var ids = _frameSelection.Count > 0
            ? _frameSelection.OrderBy(index => index)
                .Where(index => !_recognizedObjects[index].IsRecognitionTemplate)
                .Select(index => _objectIds[index]).ToArray()
            : _recognizedObjects[SelectedObject].IsRecognitionTemplate
                ? Array.Empty<int>()
                : [_objectIds[SelectedObject]];
        if (ids.Length == 0)
        {
            _status.Text = "Ursprungskontur zuerst über Vorlage scannen neu erzeugen.";
            return;
        }

        // If the target objects change mid-entry, the old buffer is dropped rather than applied to
        // the new selection.
        if (!_depthInputObjectIds.SequenceEqual(ids))
        {
            CancelDepthInput();
        }

        _depthInputObjectIds = ids;
        if (_depthInput.Length < 10)
        {
            _depthInput += (char)('0' + digit);
        }

        RestartDepthInputTimer();
    }

    private void RestartDepthInputTimer()
    {
        _status.Text = $"Frästiefe für {_depthInputObjectIds.Length} Objekt(e): {_depthInput} mm · Enter übernimmt · Esc bricht ab.";
        _depthInputTimer.Stop();
        _depthInputTimer.Start();
    }

    private void CancelDepthInput()
    {
        _depthInputTimer.Stop();
        _depthInputObjectIds = Array.Empty<int>();
        _depthInput = "";
    }

    private void CommitDepthInput()
    {
        // Ids are resolved back to indices only now, because objects may have been removed or
        // reordered since typing began. A missing id yields -1, and the commit is then discarded.
        var indices = _depthInputObjectIds.Select(id => Array.IndexOf(_objectIds, id)).ToArray();
        var text = _depthInput;
        // The buffer is cleared before any validation, so every outcome, including errors, ends
        // the entry.
        CancelDepthInput();
        if (!_showCorrected || indices.Length == 0 || indices.Any(index => index < 0
            || _recognizedObjects[index].IsRecognitionTemplate))
        {
            return;
        }

        if (!TryParseOuterDepth(text, out var depth))
        {
            _status.Text = $"Gib eine ganzzahlige Tiefe von 0 bis {_maximumDepth} mm ein.";
            return;
        }

        Dictionary<int, CutSegmentDepths.Assignment> preview;
        int applied;
        try
        {
            // Only a single object is balanced against its cut group. A multi-selection gets the
            // plain depth with no offset.
            preview = indices.Length == 1
                ? PhotoCutDepths(indices[0], depth)
                : indices.ToDictionary(index => index, _ => new CutSegmentDepths.Assignment(depth, null));
        }
        catch (ArgumentException exception)
        {
            _status.Text = exception.Message;
            return;
        }

        // An undo step is recorded only if applying would change depth, offset, reference flag or
        // fill state. Re-entering the same confirmed depth leaves the undo history untouched.
        if (preview.Any(entry => _objectDepths[entry.Key] != entry.Value.Depth
            || _recognizedObjects[entry.Key].CutDepthOffsetMm != entry.Value.DepthOffsetMm
            || !_depthWasEdited[entry.Key] || !_useMatColor[entry.Key] || _hiddenObjectFills[entry.Key]
            || (indices.Length == 1 && entry.Key == indices[0] && entry.Value.DepthOffsetMm != null
                && !_recognizedObjects[entry.Key].IsCutDepthReference)))
        {
            var restore = CaptureDeletionState();
            RecordObjectEdit(-1, () =>
            {
                var current = CaptureDeletionState();
                restore();
                return current;
            });
            ApplyPhotoDepths(preview, indices.Length == 1 ? indices[0] : null);
        }

        // The applied depth can differ from the typed one when group balancing adjusted it. Both
        // the status text and the measurement follow-up use the applied value.
        applied = preview[indices[0]].Depth;
        _status.Text = $"Frästiefe {applied} mm für {indices.Length} Objekt(e).";
        // A preview larger than the selection means cut-group partners were updated as well.
        if (preview.Count > indices.Length)
        {
            _status.Text += " Schnittsegmente auf gemeinsame Mittellinie berechnet.";
        }

        if (applied != depth)
        {
            _status.Text += " Vorgabe angepasst, damit alle Teile aufliegen und die Tiefengrenzen eingehalten werden.";
        }

        if (indices.Length == 1 && applied > 0)
        {
            var index = indices[0];
            if (HasCompletedObjectMeasurement && _measureTargetId == _objectIds[index] && _measureForObjectDimensions
                && IsCircleOrRectangle(index))
            {
                ConfirmPhotoMeasurement(_measureEnd!.Value - _measureStart!.Value);
            }
            else
            {
                ReleaseMeasuredObject(index);
            }
        }
    }

    private bool TryParseOuterDepth(string text, out int depth)
    {
        return int.TryParse(text, out depth) && depth >= 0 && depth <= _maximumDepth;
    }

    private Dictionary<int, CutSegmentDepths.Assignment> PhotoCutDepths(int index, int depth)
    {
        // A zero depth, or an object outside any cut group, is never balanced.
        if (depth <= 0 || _recognizedObjects[index].CutGroupId == null)
        {
            return new() { [index] = new CutSegmentDepths.Assignment(depth, null) };
        }

        var group = _recognizedObjects[index].CutGroupId;
        var members = Enumerable.Range(0, _recognizedObjects.Count)
            .Where(other => _recognizedObjects[other].CutGroupId == group).ToArray();
        var outlines = members.Select(PhotoCutOutlineMm).ToArray();
        // A group can shrink to one member after deletions. Balancing then has nothing to pair
        // with.
        if (members.Length < 2)
        {
            return new() { [index] = new CutSegmentDepths.Assignment(depth, null) };
        }

        var widths = members.Select(other => _recognizedObjects[other].MeasuredCutWidthMm).ToArray();
        var calculated = CutSegmentDepths.Calculate(
            outlines, Array.IndexOf(members, index), depth, _maximumDepth, widths);
        // A null result from Calculate falls back to the typed depth with no offset, rather than
        // failing the commit.
        return calculated == null
            ? new() { [index] = new CutSegmentDepths.Assignment(depth, null) }
            : members.Select((other, i) => (other, calculated[i])).ToDictionary(item => item.other, item => item.Item2);
    }

    private Geometry PhotoCutOutlineMm(int index)
    {
        var matrix = ObjectTransform(index).Value;
        var scale = _corrected!.MmPerPixel;
        // The scale is appended after the object transform, so photo pixels become millimetres.
        // For example, at 0.5 mm per pixel a 200 px edge becomes 100 mm.
        matrix.Scale(scale, scale);
        return BoardRecessProfile.Transform(ObjectOutline(index), matrix);
    }

    /// <summary>
    /// Returns null when no depth was derived, 0 when the width cannot fit within the depth limit,
    /// otherwise the derived depth.
    /// </summary>
    private int? ApplyMeasuredPhotoWidth(int index, double width)
    {
        if (index < 0 || width <= 0 || _maximumDepth < 1)
        {
            return null;
        }

        var recognized = _recognizedObjects[index];
        if (recognized.CutGroupId is not { } group)
        {
            return null;
        }

        if (TryApplyReferencedPhotoWidth(index, width, out var referencedDepth))
        {
            return referencedDepth;
        }

        var fixedOffset = recognized.CutDepthOffsetMm;
        if (fixedOffset != null)
        {
            var members = Enumerable.Range(0, _recognizedObjects.Count)
                .Where(member => _recognizedObjects[member].CutGroupId == group).ToArray();
            var widths = members.Select(member => member == index ? width
                : _recognizedObjects[member].MeasuredCutWidthMm).ToArray();
            // A stored offset is kept only if the group's outlines and widths still allow deriving
            // it. Otherwise the width is just remembered and the offset is cleared.
            if (!CutSegmentDepths.CanDeriveFromMeasurement(members.Select(PhotoCutOutlineMm).ToArray(), widths))
            {
                fixedOffset = null;
            }
        }

        if (fixedOffset is not { } solverWidth)
        {
            // The edit is recorded only on an actual change, so repeating the same measurement
            // adds no undo entry.
            if (recognized.MeasuredCutWidthMm != width || recognized.CutDepthOffsetMm != null)
            {
                RememberShapeEdit(index, recognized, _objectOffsets[index]);
                SetRecognizedObject(index, recognized with
                {
                    MeasuredCutWidthMm = width,
                    CutDepthOffsetMm = null
                }, true);
            }

            return null;
        }

        if (!CutSegmentDepths.FitsWidth(width, solverWidth, _maximumDepth))
        {
            return 0;
        }

        var depth = CutSegmentDepths.FromWidth(width, solverWidth, _maximumDepth);
        if (_objectDepths[index] != depth || recognized.MeasuredCutWidthMm != width)
        {
            RememberShapeEdit(index, recognized, _objectOffsets[index]);
            SetRecognizedObject(index, recognized with { MeasuredCutWidthMm = width }, true);
            ApplyPhotoDepths(new Dictionary<int, CutSegmentDepths.Assignment>
                { [index] = new(depth, solverWidth) });
        }

        return depth;
    }

    private void ApplyPhotoDepths(IReadOnlyDictionary<int, CutSegmentDepths.Assignment> depths,
        int? referenceIndex = null)
    {
        BinaryPolygonRecognition.RecognizedObject[]? objects = null;
        foreach (var (index, assignment) in depths)
        {
            _objectDepths[index] = assignment.Depth;
            var recognized = _recognizedObjects[index];
            // With no explicit reference, or a single assignment, the existing reference flag is
            // kept. Otherwise only referenceIndex becomes the reference. Objects without an offset
            // never are.
            var isReference = assignment.DepthOffsetMm != null
                && (referenceIndex == null || depths.Count == 1 ? recognized.IsCutDepthReference : index == referenceIndex);
            if (recognized.CutDepthOffsetMm != assignment.DepthOffsetMm
                || recognized.IsCutDepthReference != isReference)
            {
                // The object array is copied once, on the first change, and swapped in after the
                // loop. Unchanged assignments do not reallocate it.
                objects ??= [.. _recognizedObjects];
                objects[index] = recognized with
                {
                    CutDepthOffsetMm = assignment.DepthOffsetMm,
                    IsCutDepthReference = isReference
                };
            }

            _depthWasEdited[index] = true;
            // A positive depth shows the board colour, while zero keeps the object fill. Every
            // applied object counts as edited and visible.
            _useMatColor[index] = assignment.Depth > 0;
            _hiddenObjectFills[index] = false;
        }

        if (objects != null)
        {
            _recognizedObjects = objects;
        }

        DrawRecognizedObjects();
        UpdateButtons();
    }

    private void ShowBoardFill(int index)
    {
        _useMatColor[index] = _objectDepths[index] > 0;
        _hiddenObjectFills[index] = false;
        DrawRecognizedObjects();
        UpdateButtons();
    }

    private bool ConfirmRecognizedObjectClick(int index, bool allowGenerated = false)
    {
        // Only user-edited depths within 1.._maximumDepth that are not yet confirmed can be
        // confirmed by click. Generated shapes need allowGenerated.
        if (index < 0 || index >= _recognizedObjects.Count || _recognizedObjects[index].IsStamp
            || (!allowGenerated && (_recognizedObjects[index].IsGeometricShape || _recognizedObjects[index].HasBuiltShape))
            || _useMatColor[index] || !_depthWasEdited[index]
            || _objectDepths[index] <= 0 || _objectDepths[index] > _maximumDepth)
        {
            return false;
        }

        var restore = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var current = CaptureDeletionState();
            restore();
            return current;
        });
        ShowBoardFill(index);
        _status.Text = $"Objekt bestätigt · Frästiefe {_objectDepths[index]} mm · Boardfarbe übernommen.";
        return true;
    }

    private int SelectedObject
    {
        get => _selectedObject;
        set
        {
            // The deletion frame is cleared even when the value is unchanged, so any selection
            // assignment dismisses a stale frame.
            _deletionSelectionFrame = null;
            if (_selectedObject == value) { return; }
            _photoArrowRotation = false;
            _selectedObject = value;
            // Choosing a single object always drops the frame selection; the two are kept mutually
            // exclusive.
            _frameSelection.Clear();
            UpdateButtons();
            DrawRecognizedObjects();
        }
    }

    private bool IsSelectionDrag(Rect frame)
    {
        // The drag size is converted from canvas to view units, and 4 view units counts as a drag.
        // For example, with a 2000-wide canvas shown 500 wide, a 16-unit frame qualifies.
        return Math.Max(frame.Width, frame.Height) * _view.Width / _canvas.Width >= 4;
    }

    private void FinishSelection(Rect frame, Point point)
    {
        _frameSelection.Clear();
        SelectedObject = IsSelectionDrag(frame) ? -1 : HitRecognizedObject(point);
        if (IsSelectionDrag(frame))
        {
            for (var index = 0; index < _recognizedObjects.Count; index++)
            {
                if (!PhotoObjectVisibleInReview(index)) { continue; }
                var referenceFrame = ObjectFrame(index);
                if (frame.Contains(referenceFrame))
                {
                    _frameSelection.Add(index);
                    continue;
                }

                // A partly overlapping object still qualifies if its transformed outline bounds
                // lie fully inside the frame. This is tighter than the reference frame.
                if (!frame.IntersectsWith(referenceFrame)) { continue; }
                var corrected = BoardRecessProfile.Transform(ObjectOutline(index),
                    ObjectTransform(index).Value).Bounds;
                if (!corrected.IsEmpty && frame.Contains(corrected)) { _frameSelection.Add(index); }
            }

            ShowSelectionStatus();
            _deletionSelectionFrame = frame;
        }
        else if (SelectedObject >= 0)
        {
            _canvas.Focus();
            _status.Text = $"Objekt {SelectedObject + 1} · Frästiefe direkt tippen.";
        }

        DrawRecognizedObjects();
        UpdateButtons();
    }

    private void ShowSelectionStatus()
    {
        // The hint depends on the selection: with any circle or rectangle, Enter confirms depths;
        // otherwise Enter merges.
        var suffix = _frameSelection.Count < 2 ? ""
            : _frameSelection.Any(IsCircleOrRectangle) ? " · Enter bestätigt Frästiefen von Kreisen und Rechtecken"
            : " · Enter verschmilzt die Auswahl";
        _status.Text = $"{_frameSelection.Count} Objekt(e) ausgewählt{suffix}.";
    }

    private bool IsCircleOrRectangle(int index)
    {
        var recognized = _recognizedObjects[index];
        return recognized.Label.CircleRadius > 0 || recognized.Rectangle is not null;
    }

    private bool CanConfirmDepth(int index)
    {
        return IsCircleOrRectangle(index) && _depthWasEdited[index]
               && (_useMatColor?[index] != true || _hiddenObjectFills?[index] == true);
    }

    private void ConfirmSelectedDepths()
    {
        if (!_confirmSelectedDepths!.IsEnabled) { return; }
        // Objects that cannot be confirmed are skipped but counted in the total, which the status
        // reports as "x of y".
        var confirmed = _frameSelection.Where(CanConfirmDepth).ToArray();
        var restore = CaptureDeletionState();
        RecordObjectEdit(-1, () =>
        {
            var current = CaptureDeletionState();
            restore();
            return current;
        });
        foreach (var index in confirmed)
        {
            _useMatColor![index] = true;
            _hiddenObjectFills![index] = false;
        }

        DrawRecognizedObjects();
        UpdateButtons();
        _status.Text = $"Frästiefe bestätigt für {confirmed.Length} von {_frameSelection.Count} ausgewählten Objekten.";
    }

    private bool CanDeleteSelectedObjects => !_busy && _showCorrected &&
                                             (_frameSelection.Count > 0 || SelectedObject >= 0)
                                             && _objectDrag == null && _selectionStart == null
                                             && _buildShape.IsChecked != true && _buildCircle.IsChecked != true
                                             && !IsPolygonToolActive;

    private void RemoveObjectSlots(HashSet<int> selected, int nextSelection)
    {
        // Clearing the selection first means the later assignment of nextSelection always runs the
        // setter's redraw and button update.
        SelectedObject = -1;
        _frameSelection.Clear();
        // Every per-object array is filtered with the same index set, so all of them stay aligned
        // by index. A new parallel array must be added here too.
        T[] Remove<T>(IEnumerable<T> items) => [.. items.Where((_, index) => !selected.Contains(index))];
        _recognizedObjects = Remove(_recognizedObjects);
        _objectScales = Remove(_objectScales);
        _heightRatios = Remove(_heightRatios);
        _hiddenObjectFills = Remove(_hiddenObjectFills!);
        _useMatColor = Remove(_useMatColor!);
        _objectOffsets = Remove(_objectOffsets);
        _cornerRadii = Remove(_cornerRadii);
        _objectIds = Remove(_objectIds);
        _objectDepths = Remove(_objectDepths);
        _depthWasEdited = Remove(_depthWasEdited);
        _framedObject = nextSelection;
        SelectedObject = nextSelection;
        DrawRecognizedObjects();
        UpdateCorrectedPreview();
    }
}
