using System.IO;
using System.Text.Json;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Hält den letzten eindeutigen Arbeitsstand für den Neustart nach einem unerwarteten Beenden.
/// </summary>
internal static class SessionRecoveryStore
{
    private static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDistribution.ProfileDirectoryName, "session-recovery.json");

    internal static Entry? ReadPending()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(StorePath));
                // A clean marker means the last session ended normally, so nothing is offered, not
                // even the recent workspace.
                if (entry?.Clean == true) return null;
                // A pending entry whose photo is gone falls through to the recent-workspace
                // fallback.
                if (entry is not null && !entry.Clean && File.Exists(entry.PhotoPath)) return entry;
            }
            // The fallback has no board, uses Guid.Empty, and opens in the object editor.
            var previous = PhotoWorkspaceStore.ReadRecent()?.Path;
            return previous is not null && File.Exists(previous)
                ? new Entry(previous, Guid.Empty, true, false, File.GetLastWriteTimeUtc(previous))
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            System.Diagnostics.Trace.TraceWarning("Sitzungswiederherstellung: {0}", exception.Message);
            var previous = PhotoWorkspaceStore.ReadRecent()?.Path;
            return previous is not null && File.Exists(previous) ? new Entry(previous, Guid.Empty, true, false, DateTimeOffset.UtcNow) : null;
        }
    }

    internal static void Remember(string photoPath, Guid boardId, bool objectEditor)
        => Write(new Entry(photoPath, boardId, objectEditor, false, DateTimeOffset.UtcNow));

    internal static void MarkClean()
    {
        try
        {
            // If the pending entry came from the fallback, it is written out as clean too, so the
            // next read returns null.
            var pending = ReadPending();
            if (pending is not null) Write(pending with { Clean = true });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            System.Diagnostics.Trace.TraceWarning("Sitzungsabschluss: {0}", exception.Message);
        }
    }

    private static void Write(Entry entry)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        // A unique temporary name keeps concurrent writers from overwriting each other's partial
        // file.
        var temporaryPath = StorePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The temporary file is deleted only if the move did not happen, for example after a
        // failed write.
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(entry));
            using (var stream = new FileStream(temporaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                stream.Flush(true);
            File.Move(temporaryPath, StorePath, true);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    internal sealed record Entry(string PhotoPath, Guid BoardId, bool ObjectEditor, bool Clean, DateTimeOffset SavedAt);
}
