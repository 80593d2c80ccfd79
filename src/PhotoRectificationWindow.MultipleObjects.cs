using System.Windows;
using System.Windows.Controls;
using ShadowBoardDesigner.Services;
namespace ShadowBoardDesigner;

internal sealed partial class PhotoRectificationWindow
{
    /// <summary>
    /// Returns recognized-object indices for transfer in ascending order. Indices that are out of
    /// range or belong to recognition templates are left out.
    /// </summary>
    private int[] AdditionalPhotoSelection()
    {
        // With no frame selection, the single SelectedObject is used. When that is -1, the range
        // filter below turns the result into an empty array.
        var selected = _frameSelection.Count == 0
            ? Enumerable.Repeat(SelectedObject, 1)
            : _frameSelection.OrderBy(index => index);
        return selected
            .Where(index => index >= 0 &&
                            index < _recognizedObjects.Count &&
                            !_recognizedObjects[index].IsRecognitionTemplate)
            .ToArray();
    }

    private void AddObjectsFromPhoto()
    {
        // Objects can only be added from a corrected photo that is currently shown, and not while
        // the window is busy.
        if (_busy || _corrected is null || !_showCorrected) return;
        if (ExportLayout is null)
        {
            _status.Text = "Kein Zielboard verfügbar. Zusätzliche Objekte können nur dem Board hinzugefügt werden.";
            return;
        }

        // An existing session is reused only when it can resume its photo. Otherwise it is
        // replaced by a new window.
        var session = _additionalPhotoSession is { CanResumePhoto: true }
            ? _additionalPhotoSession
            : null;
        if (session is null)
        {
            // Discards a previous session that cannot resume before creating its replacement, so
            // only one additional session is kept.
            _additionalPhotoSession?.DiscardPhotoSession();
            session = new PhotoRectificationWindow(_maximumDepth, _matBrush, false)
            {
                Owner = this,
            };
            _additionalPhotoSession = session;
            // The lambda captures this particular session, so received indices are always resolved
            // against the window that produced them.
            session._transferPhotoSelection = indices => ReceivePhotoObjects(session, indices);
            session._layoutExport.Content = "Auswahl übernehmen";
            session._backToLayout.Content = "Zurück ohne Übernahme";
            session.ProjectDirectoryProvider = ProjectDirectoryProvider;
            session.PhotoSaveDirectoryProvider = PhotoSaveDirectoryProvider;
            if (_photoBoard is not null)
                session.ConfigureInsertName(_photoBoard, true);
        }
        else
        {
            // A resumed session starts with nothing selected, so objects chosen earlier are not
            // offered again by accident.
            session._frameSelection.Clear();
            session.SelectedObject = session._framedObject = -1;
            session.DrawRecognizedObjects();
            session.UpdateButtons();
            session._status.Text =
                "Weiteres Objekt auswählen und mit „Auswahl übernehmen“ hinzufügen. " +
                "Foto Import öffnet bei Bedarf ein anderes Foto.";
        }
        // Reset on every entry, for new and resumed sessions alike, so each visit starts a fresh
        // region scan.
        session._additionalPhotoRegionScan = true;
        session._additionalPhotoRegionScanCompleted = false;
        session.UpdateButtons();
        bool exited = false;
        try
        {
            exited = session.ShowPhotoSession(_maximumDepth, _matBrush);
        }
        finally
        {
            // The finally block discards a session that can no longer resume even when
            // ShowPhotoSession throws, and clears the reference so the next call creates a new
            // window.
            if (!session.CanResumePhoto)
            {
                session.DiscardPhotoSession();
                _additionalPhotoSession = null;
            }
        }
        // When the session exits, the export of this window completes as well. Otherwise focus
        // returns here.
        if (exited) CompletePhotoExport(); else Activate();
    }

    /// <summary>
    /// Returns null on success and a user-facing message on failure. The message goes back to the
    /// source session, and nothing is transferred unless every index yields a contour.
    /// </summary>
    private string ReceivePhotoObjects(PhotoRectificationWindow source, int[] indices)
    {
        // Keeps only in-range indices and drops objects awaiting area review, stamps and
        // recognition templates. Distinct prevents the same object from being added twice.
        indices = indices
            .Where(index => index >= 0 && index < source._objectIds.Length &&
                            !source._pendingAreaReviewIds.Contains(source._objectIds[index]) &&
                            !source._recognizedObjects[index].IsStamp &&
                            !source._recognizedObjects[index].IsRecognitionTemplate)
            .Distinct()
            .ToArray();
        if (source._corrected is null || indices.Length == 0)
            return "Bitte zuerst ein oder mehrere erkannte Objekte auswählen.";
        // ExportLayout is read again here rather than relying on the check made when the session
        // opened.
        var transfer = ExportLayout;
        if (transfer is null)
            return "Kein Zielboard verfügbar. Die bisherige Fotobearbeitung bleibt unverändert.";

        var failed = new List<string>();
        var objects = source.BuildPhotoObjectSources(indices, failed);
        // A single object without a valid contour blocks the whole transfer, and the message lists
        // the failing names.
        if (failed.Count > 0 || objects.Count == 0)
            return failed.Count > 0
                ? "Keine gültige Kontur für " + string.Join(", ", failed) + "."
                : "Keine übernehmbaren Objekte ausgewählt.";

        // A non-null result from the transfer is passed through unchanged as the error message.
        if (transfer(objects) is { } transferError)
            return transferError;
        _status.Text = $"{objects.Count} zusätzliche Objekt(e) direkt dem Board hinzugefügt. " +
                       "Die bisherige Fotobearbeitung bleibt unverändert.";
        return null;
    }

    internal void ConfigureAddingToBoard(string name)
    {
        Title = "Fotoobjekte hinzufügen · " + name;
        _layoutExport.Content = "Zum Board hinzufügen";
        _layoutExport.ToolTip = "Bestätigte Fotoobjekte zum vorhandenen Board „" + name + "“ hinzufügen.";
    }
}
