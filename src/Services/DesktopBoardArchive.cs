using System.IO;

namespace ShadowBoardDesigner.Services;

internal sealed class DesktopBoardArchive
{
    private readonly object gate = new();
    private readonly HashSet<string> _preparedBoards = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, string> _boardDirectories = [];
    private readonly Dictionary<Guid, string> _boardNames = [];
    private readonly HashSet<string> _replacedDirectories = new(StringComparer.OrdinalIgnoreCase);
    private string? _directory;
    private string? _directoryTitle;
    internal const string ImageTemplateDirectoryName = "Bildvorlagen";
    internal string BaseDirectory { get; }

    internal static string ResolveBaseDirectory(string? directory)
    {
        // An empty configuration keeps the historical Windows Desktop default.
        // A configured directory intentionally overrides it on every platform.
        return Path.GetFullPath(string.IsNullOrWhiteSpace(directory) ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) : directory.Trim());
    }

    internal DesktopBoardArchive(string? projectName, string? orderNumber, string? contact, string? openedProject = null, string? baseDirectory = null)
    {
        BaseDirectory = ResolveBaseDirectory(baseDirectory);
        _directoryTitle = DirectoryTitle(projectName, orderNumber, contact);
        if (openedProject is not null && string.Equals(Path.GetExtension(openedProject), ".boardit", StringComparison.OrdinalIgnoreCase))
        {
            // A project file inside a "Projektdaten" subfolder belongs to the folder one level up.
            var root = Path.GetDirectoryName(Path.GetFullPath(openedProject));
            if (root is not null
                && string.Equals(Path.GetFileName(root), "Projektdaten", StringComparison.OrdinalIgnoreCase))
                root = Path.GetDirectoryName(root);
            var desktop = BaseDirectory;
            if (root is null || string.IsNullOrWhiteSpace(desktop))
                return;
            var boardDirectory = Path.Combine(desktop, "Board IT");
            var parent = Path.GetDirectoryName(root);
            // When the project file belongs to a board folder, the root moves up to the project
            // folder, provided the parent sits in the base directory or in "Board IT".
            if (parent is not null
                && (File.Exists(Path.Combine(parent, "Projekt.boardit")) || File.Exists(Path.Combine(root, "Projekt.boardit")))
                && (string.Equals(Path.GetDirectoryName(parent), desktop, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetDirectoryName(parent), boardDirectory, StringComparison.OrdinalIgnoreCase)))
                root = parent;
            var name = Path.GetFileName(root);
            // An opened project is adopted only if its folder is named exactly after the current
            // title or "title (n)" with n >= 2, and it lies directly in the base directory or in
            // its "Board IT" subfolder. For the title "A100 Anna", "A100 Anna (3)" matches, but
            // "A100 Anna (1)" and "A100 Anna (x)" do not.
            if ((string.Equals(name, _directoryTitle, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(_directoryTitle + " (", StringComparison.OrdinalIgnoreCase)
                    && name.EndsWith(')')
                    && int.TryParse(name.AsSpan(_directoryTitle.Length + 2, name.Length - _directoryTitle.Length - 3), out var folderNumber)
                    && folderNumber >= 2)
                && (string.Equals(Path.GetDirectoryName(root), boardDirectory, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetDirectoryName(root), desktop, StringComparison.OrdinalIgnoreCase)))
                _directory = root;
        }
    }

    internal string GetDirectory(string? projectName, string? orderNumber, string? contact)
    {
        lock (gate)
        {
            var title = DirectoryTitle(projectName, orderNumber, contact);
            // A changed title always gets a new project folder. Titles are compared
            // case-sensitively, so a change in case alone also counts as a new title.
            if (_directory is null || !string.Equals(_directoryTitle, title, StringComparison.Ordinal))
            {
                _directory = CreateProjectDirectory(title);
                _directoryTitle = title;
            }
            // The folder and its image template subfolder are recreated on every call, because a
            // user may have deleted them since the last call.
            Directory.CreateDirectory(_directory);
            Directory.CreateDirectory(Path.Combine(_directory, ImageTemplateDirectoryName));
            return _directory;
        }
    }
    private static string DirectoryTitle(string? projectName, string? orderNumber, string? contact)
    {
        // A non-blank order number takes priority over the project name, and only the first word
        // of the contact is appended. For order "A100" and contact "Anna Berg", the title is "A100
        // Anna".
        var projectTitle = string.IsNullOrWhiteSpace(orderNumber) ? projectName : orderNumber.Trim();
        var person = contact?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        projectTitle = DxfExportService.SafeFileStem(projectTitle, "Projekt", 49);
        return string.IsNullOrWhiteSpace(person)
            ? projectTitle
            : projectTitle + " " + DxfExportService.SafeFileStem(person, "Ansprechpartner", 30);
    }

    internal static string[] BoardDirectoryNames(IEnumerable<string> boardNames)
    {
        // The names of the project-level files and folders are reserved, so a board can never take
        // one of them as its folder name.
        HashSet<string> used = new(StringComparer.OrdinalIgnoreCase) { "Projekt.boardit", "Kunden- und Projektdaten.txt", ImageTemplateDirectoryName, "Freigabezeichnungen", "Erstellerdateien" };
        return boardNames.Select(boardName =>
        {
            var baseName = DxfExportService.SafeFileStem(boardName, "Einlage");
            var name = baseName;
            var order = 2;
            // Each chosen name also reserves its "_S" variant. For the boards "Tür", "Tür",
            // "Tür_S", the folder names are "Tür", "Tür (2)" and "Tür_S (2)".
            while (used.Contains(name) || used.Contains(name + "_S"))
                name = $"{baseName} ({order++})";
            used.Add(name);
            used.Add(name + "_S");
            return name;
        }).ToArray();
    }

    internal void Save(ProjectState state)
    {
        lock (gate)
            SaveCore(state);
    }

    private void SaveCore(ProjectState state)
    {
        // Switching boards should not populate the Desktop with untouched empty
        // placeholders. A restored project is only materialized once a board
        // contains content worth exporting.
        var nonEmptyBoardIndexes = state.Boards.Select((board, index) => new { board, index })
            .Where(entry => entry.board.DesktopFolderReady && (entry.board.Objects.Count > 0
                || entry.board.Labels?.Count > 0 || entry.board.Lines?.Count > 0 || entry.board.BoardContours?.Count > 0
                || !string.IsNullOrWhiteSpace(entry.board.PhotoEditPath)))
            .Select(entry => entry.index)
            .ToArray();
        var directory = GetDirectory(state.Name, state.CustomerDetails?.OrderNumber, state.CustomerDetails?.Contact);
        // Board folders are resolved before anything is saved. This is the step that moves renamed
        // boards, so the photo paths below are looked up in their final locations.
        var boardDirectories = ResolveBoardDirectories(state);
        // Image backgrounds are stored by their exact Desktop path. If an older
        // project points at the original file but the already-relocated copy
        // exists, unsent boards must keep using the relocated copy.
        state = state with { Boards = state.Boards.Select((board, index) =>
        {
            var path = board.PhotoEditPath;
            if (path is null || File.Exists(path) || !File.Exists(BoardProjectData.ResolveFile(boardDirectories[index], Path.GetFileName(path))))
                return board;
            return board with { PhotoEditPath = BoardProjectData.ResolveFile(boardDirectories[index], Path.GetFileName(path)) };
        }).ToList() };
        var projectPath = Path.Combine(directory, "Projekt.boardit");
        ProjectStorage.Save(projectPath, state);
        if (!AppDistribution.IsCustomer)
            WriteProjectDetails(Path.Combine(directory, "Kunden- und Projektdaten.txt"), state);
        foreach (var index in nonEmptyBoardIndexes)
        {
            var board = state.Boards[index];
            var directoryName = boardDirectories[index];
            var projectDataDirectory = BoardProjectData.Ensure(directoryName);
            _preparedBoards.Add(projectDataDirectory);
            var boardPath = BoardProjectData.BoardFilePath(projectDataDirectory, board.Name);
            // Board folder files are quick-open shortcuts. Do not repeat the
            // complete project database once for every board.
            ProjectStorage.Save(boardPath, state with { Boards = [board], Library = [] });
        }
        foreach (var projectDataDirectory in nonEmptyBoardIndexes.Select(index => boardDirectories[index]))
        {
            var targetPath = Path.Combine(BoardProjectData.Ensure(projectDataDirectory), "Projekt.boardit");
            // The stored ZIP bits are identical. Copying the authoritative file
            // avoids another expensive image serialization while keeping every
            // board folder independently openable.
            var temporaryTarget = targetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(projectPath, temporaryTarget);
                File.Move(temporaryTarget, targetPath, true);
            }
            finally { File.Delete(temporaryTarget); }
        }
        // Parked folders are deleted only after the project and board files above have been
        // written successfully.
        RemoveReplacedBoardDirectories();
    }

    internal string[] PrepareExportDirectories(ProjectState state, IReadOnlyList<(Guid Id, string Name)>? boardNames = null)
    {
        lock (gate)
        {
            var boards = boardNames ?? state.Boards.Select(board => (board.WorkspaceId, board.Name)).ToArray();
            var resolved = ResolveBoardDirectories(state.Name, state.CustomerDetails?.OrderNumber, state.CustomerDetails?.Contact, boards);
            var byId = boards.Select((board, index) => (board.Id, Directory: resolved[index])).ToDictionary(entry => entry.Id, entry => entry.Directory);
            // Preserve the document order of the boards, even when the menu
            // supplies a different visual order for quick selection.
            var directories = state.Boards.Select(board => byId[board.WorkspaceId]).ToArray();
            foreach (var directory in directories)
            {
                Directory.CreateDirectory(directory);
                _preparedBoards.Add(directory);
            }
            return directories;
        }
    }

    internal static string BoardFolderTitle(StoredBoard board, string? orderNumber) => board.Name;

    internal void RememberBoardDirectories(ProjectState state)
    {
        lock (gate)
        {
            var parent = GetDirectory(state.Name, state.CustomerDetails?.OrderNumber, state.CustomerDetails?.Contact);
            var names = BoardDirectoryNames(state.Boards.Select(board => board.Name));
            for (var index = 0; index < state.Boards.Count; index++)
            {
                var board = state.Boards[index];
                var named = Path.Combine(parent, names[index]);
                var ordered = Path.Combine(parent, DxfExportService.SafeFileStem(BoardOrderNumber.Format(state.CustomerDetails?.OrderNumber, board.OrderSequence), "Einlage"));
                // TryAdd keeps the first known folder of a board. An existing folder named after
                // the board wins. Otherwise an existing folder named after the order number is
                // used, but only when an order number is set.
                _boardDirectories.TryAdd(board.WorkspaceId, Directory.Exists(named) ? named
                    : !string.IsNullOrWhiteSpace(state.CustomerDetails?.OrderNumber) && Directory.Exists(ordered) ? ordered : named);
                // Load-time matching must be able to identify a board renamed
                // since the last save. Otherwise the old folder is indexed under
                // the new StoredBoard name before the save path detects a move.
                _boardNames.TryAdd(board.WorkspaceId, board.Name);
            }
        }
    }

    internal string[] ResolveBoardDirectories(ProjectState state) => ResolveBoardDirectories(state.Name, state.CustomerDetails?.OrderNumber, state.CustomerDetails?.Contact,
        state.Boards.Select(board => (board.WorkspaceId, board.Name)).ToArray());

    internal string? RelocatedPhotoPath(Guid boardId, string? path)
    {
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path) || !_boardDirectories.TryGetValue(boardId, out var directory))
                return path;
            var relocated = BoardProjectData.ResolveFile(directory, Path.GetFileName(path));
            return File.Exists(relocated) ? relocated : path;
        }
    }

    internal string[] ResolveBoardDirectories(string? projectName, string? orderNumber, string? contact, IReadOnlyList<(Guid Id, string Name)> boards)
    {
        lock (gate)
        {
            var parent = GetDirectory(projectName, orderNumber, contact);
            var names = BoardDirectoryNames(boards.Select(board => board.Name));
            var result = names.Select(name => Path.Combine(parent, name)).ToArray();
            for (var index = 0; index < boards.Count; index++)
            {
                var board = boards[index];
                // A board counts as renamed only when it is already known under a different name.
                // Name comparison is ordinal, so a change in case alone also counts as a rename.
                var renamed = _boardNames.TryGetValue(board.Id, out var previousName) && previousName != board.Name;
                // A move happens only when the remembered folder differs from the new target and
                // either the old folder still exists, or the board was renamed and the target
                // already exists.
                if (_boardDirectories.TryGetValue(board.Id, out var existing) && !string.Equals(existing, result[index], StringComparison.OrdinalIgnoreCase)
                    && (Directory.Exists(existing) || (renamed && Directory.Exists(result[index]))))
                {
                    // The internal workspace Id is the stable identity of a board.
                    // A target folder that belongs to another open board is never
                    // taken over.
                    if (_boardDirectories.Any(pair => pair.Key != board.Id
                        && string.Equals(pair.Value, result[index], StringComparison.OrdinalIgnoreCase)
                        && boards.Any(other => other.Id == pair.Key)))
                        throw new IOException("Der neue Boardordner gehört bereits zu einem anderen geöffneten Board. Bitte einen eindeutigen Boardnamen wählen.");
                    // Never remove an already-populated target folder first.
                    // Its contents are moved to a temporary sibling before the
                    // old board folder is moved in.
                    MoveBoardContents(existing, result[index]);
                }
                // Rename tracking is updated even when nothing was moved, so the next call
                // compares against the current name.
                _boardDirectories[board.Id] = result[index];
                if (renamed)
                    RenameBoardDataFile(result[index], previousName!, board.Name);
                _boardNames[board.Id] = board.Name;
            }
            return result;
        }
    }

    private void MoveBoardContents(string source, string target)
    {
        void MoveEntry(string original, string destination)
        {
            if (Directory.Exists(original))
                Directory.Move(original, destination);
            else
                File.Move(original, destination);
        }

        source = CheckBoardDirectoryPath(source);
        target = CheckBoardDirectoryPath(target);
        // Rejects a rename where one folder would end up inside the other. Moving a folder into
        // its own subtree fails, and the rollback could not restore such a layout.
        if (source.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Boardordner dürfen beim Umbenennen nicht ineinander liegen.");
        var sourceRenamed = Directory.Exists(source);
        if (sourceRenamed)
            CheckBoardDirectoryTree(source);
        if (!Directory.Exists(target))
        {
            Directory.Move(source, target);
            return;
        }

        CheckBoardDirectoryTree(target);
        // The displaced target contents are parked in a uniquely named sibling under the base
        // directory, so they can be restored if the move fails and are deleted only after the next
        // successful save.
        var replaced = CheckBoardDirectoryPath(target + ".ersetzt-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(replaced);
        var replacedEntries = new List<(string Original, string Replaced)>();
        var restoredEntries = new List<(string Source, string Target)>();
        try
        {
            // The listing is materialized first because entries are moved out of the folder while
            // it is being walked.
            foreach (var original in Directory.EnumerateFileSystemEntries(target).ToArray())
            {
                var destination = Path.Combine(replaced, Path.GetFileName(original));
                MoveEntry(original, destination);
                replacedEntries.Add((original, destination));
            }
            if (sourceRenamed)
            {
                foreach (var original in Directory.EnumerateFileSystemEntries(source).ToArray())
                {
                    var destination = Path.Combine(target, Path.GetFileName(original));
                    MoveEntry(original, destination);
                    restoredEntries.Add((original, destination));
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The standard .NET APIs surface Windows sharing violations as
            // IOException. Restore the rename target before reporting instead
            // of silently losing a locked .lxf/.dxf under a temporary name.
            foreach (var original in restoredEntries.AsEnumerable().Reverse())
                MoveEntry(original.Target, original.Source);
            foreach (var original in replacedEntries.AsEnumerable().Reverse())
                MoveEntry(original.Replaced, original.Original);
            if (!Directory.EnumerateFileSystemEntries(replaced).Any())
                Directory.Delete(replaced);
            throw new IOException("Der Boardordner enthält eine gesperrte Datei. Bitte die Boarddateien in SheetCam, CAD oder anderen Programmen schließen und erneut speichern oder senden. Die bisherigen Boarddaten bleiben erhalten.", error);
        }
        // The emptied source folder is removed only after a successful move.
        _replacedDirectories.Add(replaced);
        if (sourceRenamed)
        {
            // Failing to delete the now-empty source is ignored because all of its contents have
            // already moved to the target.
            try { Directory.Delete(source); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private string CheckBoardDirectoryPath(string path)
    {
        var full = Path.GetFullPath(path);
        var parent = Path.TrimEndingDirectorySeparator(BaseDirectory) + Path.DirectorySeparatorChar;
        // Every path that is moved or deleted must lie strictly below the base directory. Paths
        // outside it are rejected before any filesystem change.
        if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Der Boardordner liegt außerhalb des gewählten Projektablageorts.");
        return Path.TrimEndingDirectorySeparator(full);
    }

    private static void CheckBoardDirectoryTree(string directory)
    {
        // Junction and link aliases are not a reliable replacement operation.
        // Fail conservatively before moving.
        if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Ein verknüpfter Boardordner kann nicht automatisch ersetzt werden.");
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            var attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Ein Boardordner mit verknüpften Dateien oder Unterordnern kann nicht automatisch ersetzt werden.");
            if (attributes.HasFlag(FileAttributes.Directory))
                CheckBoardDirectoryTree(entry);
        }
    }

    private static void RenameBoardDataFile(string directory, string previousName, string name)
    {
        var previousPath = BoardProjectData.BoardFilePath(directory, previousName);
        var path = BoardProjectData.BoardFilePath(directory, name);
        // File.Move overwrites any existing file with the new name. When only the letter case
        // changes, the names compare as equal and no move is attempted.
        if (!string.Equals(previousPath, path, StringComparison.OrdinalIgnoreCase) && File.Exists(previousPath))
            File.Move(previousPath, path, true);
    }

    private void RemoveReplacedBoardDirectories()
    {
        // Replaced folders are internal and are deleted once the project has
        // been saved.
        foreach (var directory in _replacedDirectories.ToArray())
        {
            var path = CheckBoardDirectoryPath(directory);
            if (Directory.Exists(path))
            {
                CheckBoardDirectoryTree(path);
                // The tree is checked again right before a recursive delete, because a link could
                // have been created since the folder was parked.
                Directory.Delete(path, true);
            }
            // If a deletion throws, that entry stays in the set and is retried after the next
            // save.
            _replacedDirectories.Remove(directory);
        }
    }

    private static void WriteProjectDetails(string path, ProjectState state)
    {
        var customer = state.CustomerDetails ?? CustomerProjectDetails.Empty;
        List<string> invoiceTypes = [];
        if (customer.XRechnung) invoiceTypes.Add("XRechnung");
        if (customer.PdfInvoice) invoiceTypes.Add("PDF");
        string[] lines = [
            "Projektname: " + state.Name,
            "Auftragsnummer: " + customer.OrderNumber,
            "Kostenstelle: " + customer.CostCenter,
            "Projekt-Ablageort: " + customer.ProjectBaseDirectory,
            "",
            "Firma: " + customer.Company,
            "Adresse: " + customer.CompanyAddress,
            "Ansprechpartner: " + customer.Contact,
            "E-Mail: " + customer.Email,
            "Telefon: " + customer.Phone,
            "",
            "Abweichende Lieferadresse: " + customer.ShippingAddress,
            "Abweichende Rechnungsadresse: " + customer.BillingAddress,
            "USt-IdNr.: " + customer.VatId,
            "Rechnungsart: " + string.Join(", ", invoiceTypes),
            "", "Einlagen / Auftragsnummern:",
            .. state.Boards.Select(board => board.Name + ": " + BoardOrderNumber.Format(customer.OrderNumber, board.OrderSequence))];
        // The text file is replaced through a uniquely named temporary file, so a failed write
        // never leaves a half-written details file in place.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(temporary, lines);
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    private string CreateProjectDirectory(string projectName)
    {
        var desktop = BaseDirectory;
        if (string.IsNullOrWhiteSpace(desktop))
            throw new IOException("Der Desktop-Ordner ist nicht verfügbar.");
        // The project folder name is not numbered, so a different project with the same title
        // shares the existing folder.
        var name = DxfExportService.SafeFileStem(projectName, "Projekt");
        var directory = Path.Combine(desktop, name);
        Directory.CreateDirectory(directory);
        return directory;
    }
}
