using System.IO;
using ShadowBoardDesigner.Services;
using Xunit;

namespace ShadowBoardDesigner.Tests;

// One class: these stores share files under the profile folder, so their tests must not run in parallel.
public class ProfileStoreTests
{
    [Fact]
    public void PhotoWorkspaceKeepsTheEarlierPathWhenOnlyTheNameChanges()
    {
        PhotoWorkspaceStore.Remember("A", "/x");
        // A null path keeps the earlier "/x"; only the name is replaced.
        PhotoWorkspaceStore.Remember("B", null);
        Assert.Equal(new PhotoWorkspaceStore.Recent("B", "/x"), PhotoWorkspaceStore.ReadRecent());
    }

    [Fact]
    public void SessionRecoveryIsPendingUntilMarkedClean()
    {
        var photo = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
        File.WriteAllBytes(photo, [1]);
        var board = Guid.NewGuid();
        SessionRecoveryStore.Remember(photo, board, false);
        var pending = SessionRecoveryStore.ReadPending();
        Assert.NotNull(pending);
        Assert.Equal((photo, board, false), (pending.PhotoPath, pending.BoardId, pending.Clean));
        SessionRecoveryStore.MarkClean();
        Assert.Null(SessionRecoveryStore.ReadPending());
    }

    [Fact]
    public async Task ImageFolderPrefersRememberedThenSavedThenFallback()
    {
        string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        string remembered = Folder(), saved = Folder(), fallback = Folder();
        var board = Guid.NewGuid();
        // A saved folder that does not exist is skipped in favour of the fallback.
        Assert.Equal(fallback, ImageImportDirectoryStore.Resolve(board, "/does/not/exist", fallback));
        Assert.Equal(saved, ImageImportDirectoryStore.Resolve(board, saved, fallback));
        await ImageImportDirectoryStore.Remember(board, remembered);
        // The remembered folder is stored per board and outranks an existing saved folder.
        Assert.Equal(remembered, ImageImportDirectoryStore.Resolve(board, saved, fallback));
        // A fresh board has nothing remembered, and a relative fallback is not accepted, so the
        // result is null.
        Assert.Null(ImageImportDirectoryStore.Resolve(Guid.NewGuid(), null, "relative/path"));
    }

    [Fact]
    public void BoardBackupsAreRemovedWhenTheBoardFolderIsGone()
    {
        var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Backups live beside the board folder in "<folder>_S"; the board folder itself is never
        // created here.
        var generation = Directory.CreateDirectory(Path.Combine(directory + "_S", "20260101_120000_000Z_0123abcd")).FullName;
        File.WriteAllBytes(Path.Combine(generation, "Projekt.boardit"), [1]);
        BoardBackupStorage.DeleteBoardBackups(directory);
        Assert.False(Directory.Exists(directory + "_S"));
    }
}
