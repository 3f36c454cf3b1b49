using SyncAnyFolder.Models;
using SyncAnyFolder.Services;
using Xunit;

namespace SyncAnyFolder.Tests;

/// <summary>Refreshing mirrors, with stubs/robocopy.exe standing in for Windows' robocopy.</summary>
public class MirrorServiceTests
{
    [Fact]
    public void SyncAllMirrorsTheCloudFolderAndSkipsAMissingOne()
    {
        var stubs = Path.Combine(FindRepoRoot(), "stubs");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        try
        {
            var dir = TestEnvironment.NewDir();
            var synced = new ManagedFolder
            {
                OriginalPath = Path.Combine(dir, "Project"), OneDrivePath = Path.Combine(dir, "OneDrive", "Project"),
                Mirrors = [new MirrorTarget { Provider = "Dropbox", Path = Path.Combine(dir, "Dropbox", "Project") }]
            };
            var missing = new ManagedFolder
            {
                OriginalPath = Path.Combine(dir, "Gone"), OneDrivePath = Path.Combine(dir, "OneDrive", "Gone"),
                Mirrors = [new MirrorTarget { Provider = "Dropbox", Path = Path.Combine(dir, "Dropbox", "Gone") }]
            };
            TestEnvironment.Write(Path.Combine(synced.OneDrivePath, "a.txt"), "a");
            TestEnvironment.Write(Path.Combine(synced.OneDrivePath, "sub", "b.txt"), "b");
            TestEnvironment.Write(Path.Combine(synced.Mirrors[0].Path, "stale.txt"), "old");

            Assert.Equal(1, MirrorService.SyncAll([synced, missing]));

            Assert.Equal(Tree(synced.OneDrivePath), Tree(synced.Mirrors[0].Path));
            Assert.NotNull(synced.Mirrors[0].LastSync);
            Assert.Null(missing.Mirrors[0].LastSync);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    private static List<string> Tree(string root) => Directory.GetFiles(root, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(root, f) + "=" + File.ReadAllText(f)).Order().ToList();

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
