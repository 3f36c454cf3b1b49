using SyncAnyFolder.Models;
using SyncAnyFolder.Services;
using Xunit;

namespace SyncAnyFolder.Tests;

/// <summary>Interrupted migrations, restore and the checks Migrate makes before any file moves.</summary>
public class MigrationServiceTests
{
    private static MigrationJournal Journal(string dir, MigrationState state, bool sameVolume = true) => new()
    {
        OriginalPath = Path.Combine(dir, "Project"),
        OneDrivePath = Path.Combine(dir, "Cloud", "Project"),
        SameVolume = sameVolume,
        State = state
    };

    [Fact]
    public void IncompleteJournalsAreOnlyTheUnfinishedOnes()
    {
        var dir = TestEnvironment.NewDir();
        var copied = Journal(dir, MigrationState.Copied);
        var completed = Journal(dir, MigrationState.Completed);
        var rolledBack = Journal(dir, MigrationState.RolledBack);
        foreach (var j in new[] { copied, completed, rolledBack }) ConfigStore.WriteJournal(j);

        var ids = ConfigStore.GetIncompleteJournals().Select(j => j.Id).ToList();
        Assert.Contains(copied.Id, ids);
        Assert.DoesNotContain(completed.Id, ids);
        Assert.DoesNotContain(rolledBack.Id, ids);
        foreach (var j in new[] { copied, completed, rolledBack }) ConfigStore.RemoveJournal(j);
    }

    [Fact]
    public void RollbackOnSameVolumeMovesTheFolderBackAndRemovesTheJournal()
    {
        var j = Journal(TestEnvironment.NewDir(), MigrationState.OriginalRenamed);
        TestEnvironment.Write(Path.Combine(j.OneDrivePath, "doc.txt"), "data");
        ConfigStore.WriteJournal(j);

        MigrationService.TryRollback(j);

        Assert.Equal("data", File.ReadAllText(Path.Combine(j.OriginalPath, "doc.txt")));
        Assert.False(Directory.Exists(j.OneDrivePath));
        Assert.Equal(MigrationState.RolledBack, j.State);
        Assert.DoesNotContain(ConfigStore.GetIncompleteJournals(), x => x.Id == j.Id);
    }

    [Fact]
    public void RollbackAcrossVolumesRestoresBackupDeletesCloudCopyAndReturnsExcludedFolders()
    {
        var dir = TestEnvironment.NewDir();
        var j = Journal(dir, MigrationState.OriginalRenamed, sameVolume: false);
        j.BackupPath = j.OriginalPath + ".sqf-backup";
        j.LocalStorePath = j.OriginalPath + ".sqf-local";
        j.ExcludedPaths = ["node_modules", Path.Combine("web", ".next")];
        TestEnvironment.Write(Path.Combine(j.BackupPath, "web", "index.html"), "original");
        TestEnvironment.Write(Path.Combine(j.OneDrivePath, "web", "index.html"), "copy");
        TestEnvironment.Write(Path.Combine(j.LocalStorePath, "node_modules", "lib.js"), "lib");
        TestEnvironment.Write(Path.Combine(j.LocalStorePath, "web", ".next", "build.js"), "build");
        ConfigStore.WriteJournal(j);

        MigrationService.TryRollback(j);

        Assert.Equal("original", File.ReadAllText(Path.Combine(j.OriginalPath, "web", "index.html")));
        Assert.False(Directory.Exists(j.BackupPath));
        Assert.False(Directory.Exists(j.OneDrivePath));
        Assert.Equal("lib", File.ReadAllText(Path.Combine(j.OriginalPath, "node_modules", "lib.js")));
        Assert.Equal("build", File.ReadAllText(Path.Combine(j.OriginalPath, "web", ".next", "build.js")));
        Assert.False(Directory.Exists(j.LocalStorePath));
        Assert.DoesNotContain(ConfigStore.GetIncompleteJournals(), x => x.Id == j.Id);
    }

    [Fact]
    public void RestoreRefusesAFolderThatIsNotALink()
    {
        var dir = TestEnvironment.NewDir();
        var folder = new ManagedFolder { OriginalPath = Path.Combine(dir, "Project"), OneDrivePath = Path.Combine(dir, "Cloud", "Project") };
        TestEnvironment.Write(Path.Combine(folder.OriginalPath, "local.txt"), "local");
        TestEnvironment.Write(Path.Combine(folder.OneDrivePath, "cloud.txt"), "cloud");

        Assert.Throws<IOException>(() => MigrationService.Restore(folder, new Progress<MigrationProgress>(), default));

        Assert.Equal("local", File.ReadAllText(Path.Combine(folder.OriginalPath, "local.txt")));
        Assert.Equal("cloud", File.ReadAllText(Path.Combine(folder.OneDrivePath, "cloud.txt")));
    }

    [Fact]
    public void MigrateRefusesAnExistingTargetAndTouchesNothing()
    {
        var dir = TestEnvironment.NewDir();
        string source = Path.Combine(dir, "Project"), target = Path.Combine(dir, "Cloud", "Project");
        TestEnvironment.Write(Path.Combine(source, "a.txt"), "source");
        TestEnvironment.Write(Path.Combine(target, "b.txt"), "target");
        var excluded = new HashSet<string>();
        var scan = PreScanner.Scan(source, target, excluded, new Progress<string>(), default);

        Assert.Throws<IOException>(() =>
            MigrationService.Migrate(source, target, false, scan, new Progress<MigrationProgress>(), default, excluded));

        Assert.Equal(["a.txt"], Directory.GetFiles(source).Select(Path.GetFileName));
        Assert.Equal(["b.txt"], Directory.GetFiles(target).Select(Path.GetFileName));
    }

    [Fact]
    public void MigrateThatFailsMovingAnExcludedFolderReturnsTheOnesAlreadyMoved()
    {
        var dir = TestEnvironment.NewDir();
        string source = Path.Combine(dir, "Project"), target = Path.Combine(dir, "Cloud", "Project");
        TestEnvironment.Write(Path.Combine(source, "node_modules", "lib.js"), "lib");
        TestEnvironment.Write(Path.Combine(source, ".venv", "python"), "py");
        var excluded = new HashSet<string> { "node_modules", ".venv" };
        var scan = PreScanner.Scan(source, target, excluded, new Progress<string>(), default);
        // The second folder the walk meets can't move: its place in the local store is taken.
        var order = Directory.GetDirectories(source).Select(Path.GetFileName).ToList();
        Directory.CreateDirectory(Path.Combine(source + ".sqf-local", order[1]!));

        Assert.Throws<IOException>(() =>
            MigrationService.Migrate(source, target, false, scan, new Progress<MigrationProgress>(), default, excluded));

        Assert.True(File.Exists(Path.Combine(source, "node_modules", "lib.js")));
        Assert.True(File.Exists(Path.Combine(source, ".venv", "python")));
        Assert.False(Directory.Exists(target));
    }
}
