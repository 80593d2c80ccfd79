using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using Microsoft.Win32;
using BarcodeResult = ShadowBoardDesigner.Services.BinaryPolygonRecognition.RecognizedObject;

namespace ShadowBoardDesigner;

/// <summary>Ordnet ein aufgenommenes Werkzeugbrett-Foto über einer Maßreferenz an.</summary>
internal sealed partial class PhotoRectificationWindow : Window
{
    private void AddNextStepsHint(Panel toolbar)
    {
        toolbar.Children.Add(new Border
        {
            Child=_nextStepsText,
            Width=300,
            Padding=new Thickness(6,4,6,4),
            Margin=new Thickness(8,3,3,3),
            CornerRadius=new CornerRadius(6),
            Background=new SolidColorBrush(Color.FromRgb(255,249,217)),
            BorderBrush=new SolidColorBrush(Color.FromRgb(190,176,113)),
            BorderThickness=new Thickness(1),
            VerticalAlignment=VerticalAlignment.Center
        });
    }

    private void RefreshNextStepsHint()
    {
        // The first matching state wins, so busy and local recognition take priority over the
        // photo workflow; reordering these checks changes which hint appears.
        var step=_busy
            ? "Bearbeitung läuft. Bitte warten."
            : _localRecognition is not null && _returnToRegionRecognition
            ? "Schwarzweiß-Schwelle und Ausschnitt prüfen → Fotobereich scannen erneut anklicken. Enter bestätigt ebenfalls; Esc bricht ab."
            : _localRecognition is not null
            ? "Schwarzweiß-Schwelle und Ausschnitt prüfen → Bereich übernehmen. Enter bestätigt ebenfalls; Esc bricht ab."
            : _original is null
            ? "Foto laden → Maßreferenz wählen → Bild entzerren."
            : !_showCorrected || _corrected is null
            ? "Maßreferenz und Begrenzung prüfen → Bild entzerren."
            : _additionalPhotoRegionScan
            ? "Teilbereich scannen wählen → mit der linken Maustaste einen Rahmen ziehen → Schwarzweiß-Schwelle prüfen → Enter übernimmt die geglätteten Außenkonturen."
            : _recognizedObjects.Count==0 ? "Schwarzweiß-Schwelle einstellen → bei Bedarf radieren → Vorlage scannen."
            : _wasteReview.IsChecked==true && _wasteIds.Count>0 ? "Gewünschte Objekte mit Linksklick zurückholen → übrige Pixelreste löschen."
            : !_pixelReviewCompleted ? "Pixelreste prüfen → gewünschte Objekte behalten → übrige Reste löschen."
            : _useMatColor.Any(value=>value) ? "Weitere Konturen und Tiefen prüfen → bestätigte Objekte mit Objekt Export an Mein Layout übergeben."
            : "Konturen prüfen → bei Bedarf Teilbereich scannen → Objekte messen und Frästiefe bestätigen → Objekt Export.";
        var text="Nächste Schritte: "+step;
        // Skips the assignment when nothing changed, so repeated refreshes do not reset the text
        // or tooltip.
        if(_nextStepsText.Text==text)return;
        _nextStepsText.Text=text;
        _nextStepsText.ToolTip=text;
    }

    /// <summary>
    /// Returns a 1-based page number within 1..count, or null when the dialog is cancelled or
    /// closed.
    /// </summary>
    private uint? SelectPdfPage(uint count)
    {
        var page=new TextBox{Text="1",Margin=new Thickness(0,4,0,6)};
        var error=new TextBlock{TextWrapping=TextWrapping.Wrap};
        var ok=new Button{Content="Seite öffnen",IsDefault=true,Margin=new Thickness(0,6,8,0)};
        var cancel=new Button{Content="Abbrechen",IsCancel=true,Margin=new Thickness(0,6,0,0)};
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Children={ok,cancel}};
        var dialog=new Window
        {
            Owner=this,
            Title="PDF-Seite auswählen",
            Width=300,
            SizeToContent=SizeToContent.Height,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,
            ResizeMode=ResizeMode.NoResize,
            ShowInTaskbar=false,
            Content=new StackPanel{Margin=new Thickness(12),Children={new Label{Content=$"Seite (1–{count})",Target=page},page,error,buttons}}
        };
        uint selected=1;
        // Focus and selection wait until the content is rendered, so typing replaces the preset
        // "1" at once.
        dialog.ContentRendered+=(_,_)=>
        {
            page.Focus();
            page.SelectAll();
        };
        ok.Click+=(_,_)=>
        {
            // TryParse writes 0 on failure, but DialogResult is set only for a valid number, so
            // the returned value is always within range.
            if(uint.TryParse(page.Text,out selected)&&selected>=1&&selected<=count)dialog.DialogResult=true;
            else error.Text=$"Gib eine Seitennummer von 1 bis {count} ein.";
        };
        return dialog.ShowDialog()==true ? selected : null;
    }

    /// <summary>
    /// Per-object values copied on the UI thread, with frozen shapes and copied badge dictionaries,
    /// so the archive can be built later without touching live collections.
    /// </summary>
    private sealed record ItemSnapshot(int Id,BarcodeResult Shape,ReferenceCorner Offset,double Scale,double HeightRatio,
        bool Hidden,bool MatColor,int Depth,bool DepthEdited,double Radius,
        IReadOnlyDictionary<string,double>? BadgeFonts,IReadOnlyDictionary<string,StoredBoardPoint>? BadgeAnchors);

    internal Func<string>? ProjectDirectoryProvider{get;set;}
    internal Func<string>? PhotoSaveDirectoryProvider{get;set;}
    internal Func<string,bool,Task>? SaveSessionRecovery{get;set;}
    internal void ShowRecoveredPhotoNotice(string text)=>_status.Text=text;

    /// <summary>
    /// Returns null without writing when the window is closed or no photo or reference is loaded;
    /// otherwise returns the archive path.
    /// </summary>
    internal string? SaveBoardEditingArchive(string directory)
    {
        if(_closed||_original is null||_photoReference is null)return null;
        // The directory may not exist yet; CreateDirectory does nothing when it does.
        Directory.CreateDirectory(directory);
        var file=Path.Combine(directory,"Objektbearbeitung.boarditfoto");
        var (state,items)=CapturePhotoEdit(_photoReference);
        // An already stored photo image is reused only when no save is running and both the
        // original and the corrected bitmap are the same instances that were last saved; otherwise
        // the images are written again.
        var reusePath=_photoSaveTask is { IsCompleted: false }
            ||!ReferenceEquals(_original,_savedPhotoOriginal)||!ReferenceEquals(_corrected?.Image,_savedPhotoCorrected)
            ? null : _savedPhotoImagePath;
        PhotoEditStorage.Save(file,state with { Items=[.. items.Select(MakeItem)] },
            _original,_corrected?.Image,reusePath);
        return file;
    }

    internal async Task<string?> SaveBoardEditingArchiveAsync(string directory)
    {
        // Waits for any running save so two writers never target the same archive at once; the
        // reuse check below then sees the finished save's recorded paths.
        if(_photoSaveTask is { IsCompleted: false }task)await task;
        if(_closed||_original is null||_photoReference is null)return null;
        var path=Path.Combine(directory,"Objektbearbeitung.boarditfoto");
        var (state,items) =CapturePhotoEdit(_photoReference);
        var source=FrozenBitmap(_original);
        var corrected=_corrected?.Image is {} correctedImage ? FrozenBitmap(correctedImage) : null;
        // Unlike the synchronous path, no running-task check is needed here because any earlier
        // save was awaited above.
        var reuse=!ReferenceEquals(_original,_savedPhotoOriginal)||!ReferenceEquals(_corrected?.Image,_savedPhotoCorrected)
            ? null : _savedPhotoImagePath;
        // The snapshot and frozen copies are taken on the UI thread before Task.Run; only frozen
        // bitmaps and geometries may be read from the worker thread.
        await(_photoSaveTask=Task.Run(()=>{Directory.CreateDirectory(directory);
            PhotoEditStorage.Save(path,state with { Items=[.. items.Select(MakeItem)] },
                source,corrected,reuse);}));
        return path;
    }

    /// <summary>
    /// Pending depth input is committed first so the typed depth is part of the saved state.
    /// </summary>
    private async Task SavePhotoEdit()
    {
        if(_busy||_original is null||_photoReference is null)return;
        InitializePhotoAutosave();
        _photoSavesCompleted=false;
        if(_depthInputObjectIds.Length>0)CommitDepthInput();
        await SavePhotoAutosave(true);
        // The success message is shown only when the save cleared the dirty flag and a target path
        // exists.
        if(!_photoSaveDirty&&_photoEditPath is {} path)
            _status.Text="Bearbeitung im Mattenordner gespeichert · "+path;
    }

    /// <summary>
    /// Builds the whole state from parallel per-object lists that share one index, so they must all
    /// have the same length as _recognizedObjects.
    /// </summary>
    private (PhotoEditStorage.State State,ItemSnapshot[] Items) CapturePhotoEdit(PhotoReferenceOptions reference)
    {
        // Calibration is stored only when a reference has been applied and a corrected image
        // exists; otherwise it is null.
        var calibration=_appliedReference is {} calibrated&&_corrected is {} photo
            ? new PhotoEditStorage.Calibration([.. calibrated.Corners.Select(StorePoint)],calibrated.Width,
                calibrated.Height,photo.MmPerPixel)
            : null;
        var items=_recognizedObjects.Select((shape,index)=>new ItemSnapshot(_objectIds[index],
            FreezeShape(shape),StorePoint((Point)_objectOffsets[index]),_objectScales[index],_heightRatios[index],
            _hiddenObjectFills[index],_useMatColor[index],_objectDepths[index],_depthWasEdited[index],
            _cornerRadii[index],_photoBadgeFonts.TryGetValue(_objectIds[index],out var badgeFonts)
                ? new Dictionary<string,double>(badgeFonts) : null,
            _photoBadgeAnchors.TryGetValue(_objectIds[index],out var badgeAnchors)
                ? new Dictionary<string,StoredBoardPoint>(badgeAnchors) : null)).ToArray();
        // The perspective is left out of the stored reference; the corner points and size are
        // stored next to it.
        var state=new PhotoEditStorage.State(1,PhotoSessionId,_sourceName,
            reference with { Perspective=null },[.. _corners.Select(StorePoint)],_width,_height,calibration,
            _showCorrected,(int)_threshold.Value,_eraserSize.Value,_zoom,_measuredPhotoSlot,
            [.. _erasures.Reverse().Select(stroke=>stroke.Select(mark=>new PhotoEditStorage.Erasure(
                StorePoint(mark.Position),mark.Radius,mark.Black)).ToArray())],[],
            _nextPhotoObjectId,new Dictionary<string,int>(_recognitionIds),
            [.. _openArcs.Select(arc=>new PhotoEditStorage.Arc(StorePoint(arc.Start),StorePoint(arc.Middle),StorePoint(arc.End)))],
            [.. _mergedArcs],[.. _deletedArcs],
            _templateLoaded ? new PhotoEditStorage.ArticleTemplate(_articleIsInsert,_articleSize?.Length,
                _articleSize?.Width) : null,
            _photoBoard?.Name??_insertName.Text,PhotoThroughDepth,_photoBoard?.Laenge,_photoBoard?.Breite,
            _photoBoard?.OrderSequence,_photoBoard?.OrderStem,_initialContourCleanupDone,
            CurrentContourCleanupVersion,[.. _pendingAreaReviewIds],[.. _keptWasteIds],
            _photoBoard?.Corners,[..
                _rejectedFigureContours.Select(PhotoEditStorage.OutlineData.Capture)],
            _photoBoard?.LastImageDirectory??_lastImageDirectory,_photoAreaScanAvailable,
            _additionalPhotoRegionScan,_additionalPhotoRegionScanCompleted);
        return (state,items);
    }

    /// <summary>
    /// Returns the image itself when already frozen, otherwise a frozen copy, so it can be passed
    /// to a worker thread.
    /// </summary>
    private static BitmapSource FrozenBitmap(BitmapSource image)
        =>image.IsFrozen ? image : (BitmapSource)image.GetCurrentValueAsFrozen();

    private static PhotoEditStorage.Item MakeItem(ItemSnapshot item)
        => new(item.Id,StoreShape(item.Shape),item.Offset,item.Scale,item.HeightRatio,item.Hidden,
            item.MatColor,item.Depth,item.DepthEdited,item.Radius,item.BadgeFonts,item.BadgeAnchors);

    /// <summary>
    /// Freezes every geometry of the shape, skipping those already frozen, so the copy can be read
    /// from another thread.
    /// </summary>
    private static BarcodeResult FreezeShape(BarcodeResult shape)
    {
        Geometry Frozen(Geometry geometry)=>geometry.IsFrozen ? geometry : (Geometry)geometry.GetCurrentValueAsFrozen();
        var rectangle=shape.Rectangle;
        if(rectangle?.Outline is {IsFrozen:false})rectangle=rectangle with { Outline=Frozen(rectangle.Outline)};
        return shape with
        {
            Outline=Frozen(shape.Outline),
            Rectangle=rectangle,
            Interior=shape.Interior is {} interior ? Frozen(interior) : null,
            OriginalOutline=shape.OriginalOutline is {} original ? Frozen(original) : null,
            OriginalInterior=shape.OriginalInterior is {} originalInterior ? Frozen(originalInterior) : null
        };
    }

    /// <summary>
    /// Turns a recognized shape into its storage form; null parts such as the rectangle, interior
    /// or original outline stay null.
    /// </summary>
    private static PhotoEditStorage.Shape StoreShape(BarcodeResult shape)
    {
        var rectangle=shape.Rectangle is {} captured
            ? new PhotoEditStorage.RectangleData(PhotoEditStorage.OutlineData.Capture(captured.Outline),
                captured.Width,captured.Height,captured.Angle,captured.DetectedRadius) : null;
        return new(PhotoEditStorage.OutlineData.Capture(shape.Outline),StorePoint(shape.Label.Position),
            shape.Label.CircleRadius,StorePoint(shape.ScaleCenter),rectangle,shape.Wave,
            shape.Interior is {} interior ? PhotoEditStorage.OutlineData.Capture(interior) : null,
            shape.InteriorDepths,shape.InteriorOffsets,
            shape.OriginalOutline is {} original ? PhotoEditStorage.OutlineData.Capture(original) : null,
            shape.PartialCoreAnchor is {} anchor ? StorePoint(anchor) : null,shape.RectangleMergePending,
            shape.HasBuiltShape,shape.IsGeometricShape,shape.IsCutPart,shape.CutGroupId,
            shape.CutDepthOffsetMm,shape.Rotation,
            shape.DiameterAxis is {} diameterAxis ? StorePoint((Point)diameterAxis) : null,
            shape.MeasuredCutWidthMm,shape.DetectedDiameterMm,
            shape.OriginalInterior is {} originalInterior
                ? PhotoEditStorage.OutlineData.Capture(originalInterior) : null,
            shape.OriginalInteriorCaptured,shape.ContourAllowanceMm,shape.IsCutDepthReference,
            shape.IsLocalRecognitionObject,shape.IsStamp,shape.KeepHandleGapOpen,
            shape.IsRecognitionTemplate,shape.PhotoScanAlternativeId);
    }
}
