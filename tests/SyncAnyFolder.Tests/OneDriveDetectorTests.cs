using SyncAnyFolder.Services;
using Xunit;

namespace SyncAnyFolder.Tests;

/// <summary>Cloud detection, through Dropbox's info.json (the part that runs off Windows).</summary>
public class OneDriveDetectorTests
{
    private static readonly string InfoJson = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dropbox", "info.json");

    private static List<(string, string)> Dropbox() => OneDriveDetector.GetAllAccounts()
        .Where(a => a.Provider == "Dropbox").Select(a => (a.AccountKey, a.UserFolder)).ToList();

    [Fact]
    public void DropboxAccountsComeFromInfoJsonWhereTheirFoldersExist()
    {
        var personal = TestEnvironment.NewDir();
        var business = TestEnvironment.NewDir();
        try
        {
            TestEnvironment.Write(InfoJson,
                $$"""{"personal": {"path": "{{personal}}"}, "business": {"path": "{{business}}", "is_team": true} }""");
            Assert.Equal([("personal", personal), ("business", business)], Dropbox());

            TestEnvironment.Write(InfoJson, $$"""{"personal": {"path": "{{personal}}-gone"} }""");
            Assert.Empty(Dropbox());

            TestEnvironment.Write(InfoJson, "{ broken");
            Assert.Empty(Dropbox());
        }
        finally { File.Delete(InfoJson); }
    }
}
