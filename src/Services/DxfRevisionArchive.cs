using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShadowBoardDesigner.Services;

internal static class DxfRevisionArchive
{
    internal const string ArchiveDirectoryName = "Sicherungsarchiv";

    internal static void MigrateArchive(string directory)
    {
        var target = Path.Combine(BoardProjectData.Ensure(directory), ArchiveDirectoryName);
        foreach (var source in new[] { Path.Combine(directory, "DXF_Archiv"), Path.Combine(directory, ArchiveDirectoryName) })
        {
            if (!Directory.Exists(source)) continue;
            var movedTarget = target;
            // When the archive already exists, the old folder is nested inside it, and a GUID
            // suffix avoids clobbering an earlier nested copy.
            if (Directory.Exists(target))
            {
                movedTarget = Path.Combine(target, "Bisheriges_DXF_Archiv");
                if (Directory.Exists(movedTarget) || File.Exists(movedTarget))
                    movedTarget += "_" + Guid.NewGuid().ToString("N");
            }
            Directory.Move(source, movedTarget);

            // Job files store paths with doubled backslashes, so both prefixes are escaped the
            // same way and end in a separator, which keeps a sibling folder with a longer name
            // from matching.
            var oldPrefix = source.Replace("\\", "\\\\") + "\\\\";
            var newPrefix = movedTarget.Replace("\\", "\\\\") + "\\\\";
            foreach (var job in Directory.EnumerateFiles(directory, "*.job")
                .Concat(Directory.EnumerateFiles(movedTarget, "*.job")))
            {
                // Latin-1 maps every byte to one character and back, so bytes outside the edited
                // lines survive the rewrite unchanged.
                var content = Encoding.Latin1.GetString(File.ReadAllBytes(job));
                var updated = Regex.Replace(content, @"(?m)^DrawingFile=[^\r\n]*",
                    match => match.Value.Replace(oldPrefix, newPrefix, StringComparison.OrdinalIgnoreCase));
                if (updated == content) continue;

                // Writing to a temporary file and then moving it over the job keeps a half-written
                // job from replacing the original; the finally removes the leftover after a
                // failure.
                var temporary = job + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temporary, Encoding.Latin1.GetBytes(updated));
                    File.Move(temporary, job, true);
                }
                finally { File.Delete(temporary); }
            }
        }
    }

    internal static IReadOnlyList<Copy> Plan(string directory, string fileName, ApprovalDrawingArchive.Drawing drawing, StoredBoard? board = null)
    {
        // Nothing is archived unless there is a previous index that differs from the current one,
        // or a board is given for comparing same-index file names.
        if (drawing.PreviousIndex is { } previousIndex && (previousIndex != drawing.Index || board is not null)) { }
        else return [];
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.GetFileNameWithoutExtension(fileName) };
        bool BelongsToBoard(string stem) => stems.Contains(stem) || ManufacturingFileNames.MatchesMaterialStem(stem, stems);
        if (!string.IsNullOrWhiteSpace(drawing.PreviousBoardName))
            stems.Add(DxfExportService.SafeFileStem(drawing.PreviousBoardName, "Einlage", 120, ".dxf"));

        var copies = new List<Copy>();
        foreach (var path in Directory.EnumerateFiles(directory))
        {
            var extension = Path.GetExtension(path);
            if (!extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".job", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".nc", StringComparison.OrdinalIgnoreCase)) continue;
            var stem = Path.GetFileNameWithoutExtension(path);
            var indexSeparator = stem.LastIndexOf('_');
            // A file counts as an older revision when its stem ends in _number, its prefix belongs
            // to this board, and the number is below the current index, or equal to it but not the
            // current manufacturing file name.
            var revision = indexSeparator > 0 && BelongsToBoard(stem[..indexSeparator]) &&
                int.TryParse(stem.AsSpan(indexSeparator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var index) &&
                (index < drawing.Index || index == drawing.Index && board is not null &&
                 !Path.GetFileName(path).Equals(
                     ManufacturingFileNames.Create(board, drawing.Index, extension.ToLowerInvariant()),
                     StringComparison.OrdinalIgnoreCase));
            if (!revision && !BelongsToBoard(stem)) continue;
            // Revision files keep their name; unnumbered files get the previous index appended,
            // e.g. Tray.dxf with index 3 becomes Tray_03.dxf.
            var targetName = revision ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path) + "_" + previousIndex.ToString("00", CultureInfo.InvariantCulture) + extension;
            copies.Add(new Copy(path, Path.Combine(BoardProjectData.DirectoryPath(directory), ArchiveDirectoryName, targetName)));
        }
        return copies;
    }

    internal static void CopyPrevious(IEnumerable<Copy> copies)
    {
        foreach (var copy in copies)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(copy.Target)!);
            var temporary = copy.Target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The copy lands in a temporary file first so an existing archive target is replaced
            // only by a complete file.
            try { File.Copy(copy.Source, temporary); File.Move(temporary, copy.Target, true); }
            finally { File.Delete(temporary); }
        }
    }

    internal sealed record Copy(string Source, string Target);
}
