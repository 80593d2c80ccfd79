using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Sends the selected board: a snapshot of it is prepared for export, depth problems stop the
    /// send, clearance conflicts must be confirmed, the customer's access is checked, and then the
    /// board files, the PDF and the encrypted order are written and handed over.
    /// </summary>
    internal async Task ExportBoards()
    {
        if (_exporting || SelectedBoard is not { } board) return;
        // IsBoardReadyToSend is the one gate for sending: customer details, content, depths,
        // accepted conflicts, and no pending edit or running operation.
        if (!IsBoardReadyToSend)
        {
            Status = "Board noch nicht bereit zum Senden: Kundendaten, Frästiefen und Abstandskonflikte prüfen.";
            return;
        }
        var owner = System.Windows.Application.Current.MainWindow;
        _exporting = true;
        OnPropertyChanged(nameof(IsEditorAvailable));
        OnPropertyChanged(nameof(IsBoardReadyToSend));
        try
        {
            BoardViewModel[] boards = [board];
            var snapshot = ProjectStorage.Capture(this, false);
            snapshot = snapshot with { Boards = snapshot.Boards.Where(stored => stored.WorkspaceId == board.WorkspaceId).ToList() };
            ExportPreparation prepared;
            using (OperationActivity.Current.Begin("Board für den Versand prüfen …"))
            {
                Status = "Board wird für den Versand geprüft …";
                // Manufacturing files (DXF) are only built where manufacturing is allowed.
                prepared = await PrepareExport(snapshot, includeManufacturing: !AppDistribution.IsCustomer);
            }
            if (prepared.DepthProblems.Count > 0)
            {
                Status = "Board nicht gesendet: Frästiefen prüfen.";
                MessageBox.Show(owner, string.Join("\n", prepared.DepthProblems), "Frästiefen prüfen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!await ConfirmExportClearance(owner, boards, prepared) || !await AuthorizeCustomerSending()) return;
            // The activation may have added the order number to the customer details after the
            // snapshot was taken.
            prepared = prepared with { State = prepared.State with { CustomerDetails = CustomerDetails } };
            using (OperationActivity.Current.Begin("Board senden …"))
                await ExportApprovalWorkbooksCoreAsync(prepared, boards);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException
                                   or ArgumentException or System.Text.Json.JsonException or System.Net.Http.HttpRequestException or TaskCanceledException
                                   or System.Security.Cryptography.CryptographicException or COMException)
        {
            Status = "Board nicht gesendet: " + ex.Message;
            MessageBox.Show(owner, Status, "Board senden", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _exporting = false;
            OnPropertyChanged(nameof(IsEditorAvailable));
            OnPropertyChanged(nameof(IsBoardReadyToSend));
            // Geometry updates skipped during the export run now.
            if (_geometryUpdates.Count > 0) _boardGeometryTimer.Start();
        }
    }

    private async Task ExportApprovalWorkbooksCoreAsync(ExportPreparation prepared, BoardViewModel[] boards)
    {
        if (System.Windows.Application.Current is App activeApp)
        {
            activeApp.CustomerAccess.RequireOrder(
                prepared.State.CustomerDetails?.OrderNumber,
                prepared.State.CustomerDetails?.Email);
        }

        string[] directories = await PrepareBoardExportDirectories(prepared.State);
        string[] baseNames = DesktopBoardArchive.BoardDirectoryNames(
            prepared.State.Boards.Select(board => board.Name));
        string[] workbookNames = baseNames.Select(name => name + "_Dein Shadowboard.xlsx").ToArray();
        bool[] conflicts = prepared.Conflicts
            .Select(result => result.Objects.Length != 0 || result.BoardCollision)
            .ToArray();
        // Per-order folder under local app data; falls back to the project name, then "Projekt",
        // when no order number is set.
        string privateRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppDistribution.ProfileDirectoryName,
            "Freigaben",
            DxfExportService.SafeFileStem(
                prepared.State.CustomerDetails?.OrderNumber ?? prepared.State.Name,
                "Projekt"));
        ApprovalDrawingArchive drawings = await Task.Run(() => new ApprovalDrawingArchive(
            privateRoot,
            prepared.State,
            workbookNames,
            conflicts));

        try
        {
            for (int boardIndex = 0; boardIndex < prepared.State.Boards.Count; boardIndex++)
            {
                StoredBoard exportedBoard = prepared.State.Boards[boardIndex];
                HashSet<Guid> sessions = exportedBoard.Objects
                    .Select(item => item.PhotoOrigin?.SessionId)
                    .OfType<Guid>()
                    .ToHashSet();
                // Each board is saved as its own project holding only that board, an empty library
                // and only the photo objects from sessions that board uses.
                ProjectState boardState = prepared.State with
                {
                    Boards = [exportedBoard with { DesktopFolderReady = true }],
                    Library = [],
                    PhotoObjects = prepared.State.PhotoObjects?.Where(item => sessions.Contains(item.SessionId)).ToList()
                };
                string boardDirectory = BoardProjectData.Ensure(directories[boardIndex]);
                string boardFile = Path.Combine(
                    boardDirectory,
                    baseNames[boardIndex] + (string.Equals(baseNames[boardIndex], "Projekt", StringComparison.OrdinalIgnoreCase)
                        ? "_Board.boardit" : ".boardit"));
                Status = "Geschützte Boarddatei und PDF „Dein Shadowboard“ werden gespeichert …";
                await Task.Run(() => ProjectStorage.Save(boardFile, boardState));
                string pdfPath = Path.Combine(directories[boardIndex], baseNames[boardIndex] + "_Dein Shadowboard.pdf");
                string temporaryPdfPath = pdfPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await RenderApprovalPdf(
                        temporaryPdfPath,
                        exportedBoard,
                        prepared.State,
                        prepared.Images[boardIndex],
                        conflicts[boardIndex],
                        drawings.Drawings[boardIndex].Index,
                        customerReceipt: true);
                    // The PDF is rendered to a uniquely named temp file and only moved over the
                    // final name once complete, so a failed render never leaves a partial PDF
                    // under the real name.
                    File.Move(temporaryPdfPath, pdfPath, true);
                }
                finally
                {
                    // Runs on success and failure alike; after a successful move the temp file no
                    // longer exists, so this only removes leftovers from a failed render.
                    if (File.Exists(temporaryPdfPath))
                        File.Delete(temporaryPdfPath);
                }
            }

            string manifestTemporaryPath = drawings.ManifestPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // The manifest is written after all boards, so it only appears once every board
                // file and PDF was saved; the temp-then-move step keeps a reader from seeing
                // half-written JSON.
                await File.WriteAllTextAsync(manifestTemporaryPath, drawings.ManifestJson);
                File.Move(manifestTemporaryPath, drawings.ManifestPath, true);
            }
            finally
            {
                if (File.Exists(manifestTemporaryPath))
                    File.Delete(manifestTemporaryPath);
            }

            Directory.CreateDirectory(CustomerOrderOutbox.DirectoryPath);
            var submissionId = CustomerOrderOutbox.SubmissionId(prepared.State);
            string customerOrder = Path.Combine(CustomerOrderOutbox.DirectoryPath, submissionId.ToString("N") + ".torsalorauftrag");
            // The order file name comes from the submission id, so an existing file is reused
            // rather than rebuilt, and a retry sends the same encrypted order again.
            if (!File.Exists(customerOrder))
            {
                Status = "Auftrag wird für Board IT verschlüsselt …";
                // The receipts are the PDFs "Dein Shadowboard" written above for each board.
                string[] builderReceipts = directories.Select((directory, index) => Path.Combine(directory, baseNames[index] + "_Dein Shadowboard.pdf")).ToArray();
                await Task.Run(() => CustomerOrderForm.CreateMessage(prepared.State, customerOrder, builderReceipts));
            }

            Status = "Verschlüsselten Auftrag übergeben …";
            // Access is checked again right before upload because it was first checked before the
            // slow file work; without a running App instance the transfer is allowed.
            bool mayTransfer = !(System.Windows.Application.Current is App appForTransfer)
                || await appForTransfer.CustomerAccess.TryRevalidate(
                    prepared.State.CustomerDetails?.OrderNumber,
                    prepared.State.CustomerDetails?.Email);
            if (!mayTransfer)
                throw new InvalidOperationException("Freischaltcode fehlt. Das Board wurde nicht online übergeben.");
            var transfer = await CustomerOrderOutbox.TrySend(
                customerOrder,
                submissionId,
                (System.Windows.Application.Current as App)?.CustomerAccess.UploadRequest(submissionId));
            Status = $"{prepared.State.Boards.Count} PDF(s) „Dein Shadowboard“ und bearbeitbare geschützte Boarddateien gespeichert. {transfer.Message}";
            RequestCustomerProjectArchive();
            // An unsent order still counts as saved locally: status and archive request have run,
            // but work time, backups and the ready view are skipped until a send succeeds.
            if (!transfer.Sent)
            {
                MessageBox.Show(System.Windows.Application.Current.MainWindow, Status, "Board noch nicht gesendet",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            CompleteBoardWorkTiming(boards);
            await CompleteExportBackups(_editRevision, directories, boards);
            if (SelectedBoard is { } selectedBoard && boards.Contains(selectedBoard))
                ShowReadyBoardAfterSending(selectedBoard);
        }
        finally
        {
            // Disposes the drawing archive whether the export finished, returned early or threw.
            drawings.Dispose();
        }
    }
}
