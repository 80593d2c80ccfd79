using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>Exklusiv gesperrter Index freigegebener Boards.</summary>
internal sealed class ApprovalDrawingArchive : IDisposable
{
    private readonly FileStream _lease;
    private readonly State _state;

    internal string DirectoryPath { get; }
    internal string ManifestPath => Path.Combine(DirectoryPath, "Freigabeindizes.json");
    internal IReadOnlyList<Drawing> Drawings { get; }
    internal IReadOnlyList<string> ObsoleteFiles { get; }
    internal string ManifestJson =>
        JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
    internal string TotalsPath { get; }
    internal string TotalsText { get; }

    internal ApprovalDrawingArchive(
        string projectDirectory,
        ProjectState project,
        IReadOnlyList<string> workbookNames,
        IReadOnlyList<bool> conflicts)
    {
        // The order number takes precedence over the project name when it is not blank.
        string projectName = string.IsNullOrWhiteSpace(project.CustomerDetails?.OrderNumber)
            ? project.Name
            : project.CustomerDetails!.OrderNumber;
        string[] ownerParts = (project.CustomerDetails?.Contact ?? "").Split(
            default(char[]),
            StringSplitOptions.RemoveEmptyEntries);
        // Owner is the first three characters of the first and last name parts, e.g. "Anna Maria
        // Berg" gives "Ann Ber".
        string owner = ownerParts.Length == 0
            ? ""
            : ShortName(ownerParts[0]) + (ownerParts.Length > 1 ? " " + ShortName(ownerParts[^1]) : "");
        string creatorName = "Erstellerdateien " + DxfExportService.SafeFileStem(projectName, "Projekt", 80) +
                             (owner.Length == 0 ? "" : " " + owner);
        DirectoryPath = Path.Combine(projectDirectory, creatorName);
        string oldName = "Freigabezeichnungen " + DxfExportService.SafeFileStem(projectName, "Projekt", 80);
        string oldPath = Path.Combine(projectDirectory, oldName);
        // An existing folder under the older naming is moved only when the new folder is absent,
        // so existing content is never overwritten.
        if (!Directory.Exists(DirectoryPath) && Directory.Exists(oldPath))
            Directory.Move(oldPath, DirectoryPath);
        TotalsPath = Path.Combine(projectDirectory, "Plusobjekte_Gesamt.txt");
        Directory.CreateDirectory(DirectoryPath);
        // FileShare.None holds the lock file exclusively for the archive's lifetime, so a second
        // instance on the same folder fails here instead of mixing indices.
        _lease = new FileStream(Path.Combine(DirectoryPath, "Freigabeindizes.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            _state = File.Exists(ManifestPath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(ManifestPath)) ?? throw new InvalidDataException("Die Freigabeindizes sind unvollständig.")
                : new State(1, []);
            // A bad manifest throws before anything is written, leaving the existing drawings
            // untouched. Fingerprints must be 64 hex characters, matching SHA-256.
            if (_state.Version != 1 || _state.Boards == null || _state.Boards.Values.Any(static entry => entry == null || entry.Index < 0 || entry.Fingerprint == null || entry.Fingerprint.Length != 64 || !FileName(entry.Pdf) || !FileName(entry.Workbook) || entry.ObjectCount is < 0 || entry.Quantity < 1))
                throw new InvalidDataException("Die gespeicherten Freigabeindizes sind ungültig. Die bisherigen Zeichnungen bleiben erhalten.");

            List<Drawing> drawings = [];
            HashSet<string> obsolete = new(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < project.Boards.Count; index++)
            {
                StoredBoard board = project.Boards[index];
                string key = board.WorkspaceId != Guid.Empty ? board.WorkspaceId.ToString("N") : board.OrderSequence > 0 ? "Auftrag:" + board.OrderSequence : "Board:" + board.Name;
                // The fingerprint hashes the board with volatile fields reset (photo path, image
                // folder, creation time, object source and reference), so only content, customer
                // data, conflict flag and pricing move the revision.
                string fingerprint = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Board = board with { DesktopFolderReady = true, PhotoEditPath = null, LastImageDirectory = null, CreationTimeMilliseconds = 0, CreationTimeCompleted = false, Objects = board.Objects.Select(item => item with { Object = item.Object with { Source = "", Reference = null } }).ToList() }, ProjectName = project.Name, project.CustomerDetails, Fraser = conflicts[index], Approval = ApprovalPricing.Calculate(board) })));
                string workbookName = workbookNames[index];
                if (!FileName(workbookName)) throw new InvalidDataException("Ungültiger Dateiname der Freigabezeichnung.");
                string pdfName = Path.ChangeExtension(workbookName, ".pdf");
                _state.Boards.TryGetValue(key, out Entry? previous);
                KeyValuePair<string, Entry>[] aliases = _state.Boards.Where(pair => pair.Key != key && string.Equals(pair.Value.Pdf, pdfName, StringComparison.OrdinalIgnoreCase)).ToArray();
                // A board found under another key but writing the same PDF takes over the highest
                // revision among those entries, so a changed key does not restart numbering.
                previous ??= aliases.Select(pair => pair.Value).OrderByDescending(item => item.Index).FirstOrDefault();
                // Same fingerprint keeps the revision, a changed one adds exactly one, a new board
                // starts at 0. Example: stored index 2 with a different hash gives 3.
                int nextIndex = previous == null ? 0 : previous.Fingerprint == fingerprint ? previous.Index : previous.Index + 1;
                // Aliases are removed so that one PDF name is owned by only one key in the
                // manifest.
                foreach (KeyValuePair<string, Entry> alias in aliases) _state.Boards.Remove(alias.Key);
                if (previous != null)
                {
                    if (!string.Equals(previous.Pdf, pdfName, StringComparison.OrdinalIgnoreCase)) obsolete.Add(Path.Combine(DirectoryPath, previous.Pdf));
                    if (!string.Equals(previous.Workbook, workbookName, StringComparison.OrdinalIgnoreCase)) obsolete.Add(Path.Combine(DirectoryPath, previous.Workbook));
                }
                _state.Boards[key] = new Entry(nextIndex, fingerprint, pdfName, workbookName, board.Name, ApprovalPricing.Calculate(board).ObjectCount, board.Quantity);
                drawings.Add(new Drawing(Path.Combine(DirectoryPath, pdfName), Path.Combine(DirectoryPath, workbookName), nextIndex, previous?.Index, previous?.BoardName));
            }
            Drawings = drawings;
            foreach ((string key, Entry entry) in _state.Boards.ToArray())
            {
                // Older entries without an object count are filled from their previous workbook
                // once; if it cannot be read the entry stays unchanged.
                if (entry.ObjectCount.HasValue) continue;
                ApprovalObjectTotals.Counts? counts = ApprovalObjectTotals.ReadPreviousWorkbook(Path.Combine(DirectoryPath, entry.Workbook));
                if (counts != null)
                    _state.Boards[key] = entry with { BoardName = counts.Name, ObjectCount = counts.ObjectCount, Quantity = counts.Quantity };
            }
            HashSet<string> generated = drawings.Select(static drawing => drawing.PdfPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Totals include only boards generated now or whose PDF or workbook still exists on
            // disk.
            Entry[] archivedEntries = _state.Boards.Values.Where(entry => generated.Contains(Path.Combine(DirectoryPath, entry.Pdf)) || File.Exists(Path.Combine(DirectoryPath, entry.Pdf)) || File.Exists(Path.Combine(DirectoryPath, entry.Workbook))).ToArray();
            TotalsText = ApprovalObjectTotals.Text(projectName, archivedEntries);
            HashSet<string> activeFiles = _state.Boards.Values.SelectMany(entry => new[] { Path.Combine(DirectoryPath, entry.Pdf), Path.Combine(DirectoryPath, entry.Workbook) }).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A renamed file is offered as obsolete only while no remaining entry still points at
            // it.
            ObsoleteFiles = [.. obsolete.Where(path => !activeFiles.Contains(path))];
        }
        catch { _lease.Dispose(); throw; }
    }

    /// <summary>
    /// Accepts only a bare file name without directory parts or invalid characters, so entries
    /// cannot point outside the archive folder.
    /// </summary>
    private static bool FileName(string name) =>
        !string.IsNullOrWhiteSpace(name) && name != "." && name != ".." &&
        Path.GetFileName(name) == name && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    private static string ShortName(string name) =>
        DxfExportService.SafeFileStem(name[..Math.Min(3, name.Length)], "Name", 12);

    public void Dispose() => _lease.Dispose();

    internal sealed record Entry(int Index, string Fingerprint, string Pdf, string Workbook, string BoardName = "", int? ObjectCount = null, int Quantity = 1);
    internal sealed record State(int Version, Dictionary<string, Entry> Boards);
    internal sealed record Drawing(string PdfPath, string WorkbookPath, int Index, int? PreviousIndex = null, string? PreviousBoardName = null);
}
