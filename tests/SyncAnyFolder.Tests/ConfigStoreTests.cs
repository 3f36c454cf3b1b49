using SyncAnyFolder.Models;
using SyncAnyFolder.Services;
using Xunit;

namespace SyncAnyFolder.Tests;

/// <summary>The folder list: what is saved comes back.</summary>
public class ConfigStoreTests
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyncAnyFolder", "config.json");

    [Fact]
    public void SavedFoldersLoadWithMirrorsBackupAndExclusions()
    {
        var folder = new ManagedFolder
        {
            OriginalPath = @"C:\Work\Project", OneDrivePath = @"D:\OneDrive\Foldery komputera\PC\Project",
            BackupPath = @"C:\Work\Project.sqf-backup", Provider = "OneDrive", Pinned = true,
            ExcludedPaths = ["node_modules", @"web\.next"], LocalStorePath = @"C:\Work\Project.sqf-local",
            Mirrors = [new MirrorTarget { Provider = "Dropbox", Path = @"E:\Dropbox\Project", LastSync = new DateTime(2026, 5, 1) }]
        };
        ConfigStore.Save([folder]);

        var loaded = Assert.Single(ConfigStore.Load());
        Assert.Equal(folder.Id, loaded.Id);
        Assert.Equal(folder.OneDrivePath, loaded.OneDrivePath);
        Assert.Equal(folder.BackupPath, loaded.BackupPath);
        Assert.Equal(folder.ExcludedPaths, loaded.ExcludedPaths);
        Assert.Equal(folder.LocalStorePath, loaded.LocalStorePath);
        var mirror = Assert.Single(loaded.Mirrors);
        Assert.Equal(("Dropbox", @"E:\Dropbox\Project", (DateTime?)new DateTime(2026, 5, 1)), (mirror.Provider, mirror.Path, mirror.LastSync));
    }

    [Fact]
    public void CorruptConfigLoadsAsEmptyListAndIsKeptAsideFromTheNextSave()
    {
        TestEnvironment.Write(ConfigPath, "[{ \"OriginalPath\": ");
        Assert.Empty(ConfigStore.Load());

        ConfigStore.Save([]);
        Assert.Contains(Directory.GetFiles(Path.GetDirectoryName(ConfigPath)!, "config.json.bad-*"),
            f => File.ReadAllText(f) == "[{ \"OriginalPath\": ");
    }
}
