using SyncAnyFolder.Models;
using SyncAnyFolder.Services;
using Xunit;

namespace SyncAnyFolder.Tests;

/// <summary>The add-folder checks: the blacklist and the pre-scan.</summary>
public class PreScannerTests
{
    private static readonly HashSet<string> NodeModules = new(StringComparer.OrdinalIgnoreCase) { "node_modules" };

    private static PreScanResult Scan(string source, CancellationToken ct = default) =>
        PreScanner.Scan(source, source + "-cloud", NodeModules, new Progress<string>(), ct);

    [Fact]
    public void BlacklistRefusesMissingAndInCloudFoldersOnly()
    {
        var dir = TestEnvironment.NewDir();
        var cloud = Directory.CreateDirectory(Path.Combine(dir, "Cloud")).FullName;
        var accounts = new List<OneDriveAccount> { new() { Provider = "Dropbox", UserFolder = cloud } };

        Assert.Equal(L.T("blNotExist"), PreScanner.CheckBlacklist(Path.Combine(dir, "Missing"), accounts));
        Assert.Equal(L.T("blInCloud"), PreScanner.CheckBlacklist(Directory.CreateDirectory(Path.Combine(cloud, "Work")).FullName, accounts));
        Assert.Null(PreScanner.CheckBlacklist(Directory.CreateDirectory(cloud + "2").FullName, accounts));
        Assert.Null(PreScanner.CheckBlacklist(Directory.CreateDirectory(Path.Combine(dir, "Data")).FullName, accounts));
    }

    [Fact]
    public void ScanCountsWhatTravelsAndSkipsExcludedFolders()
    {
        var src = TestEnvironment.NewDir();
        TestEnvironment.Write(Path.Combine(src, "a.txt"), "0123456789");
        TestEnvironment.Write(Path.Combine(src, "sub", "deep", "b.txt"), "01234");
        TestEnvironment.Write(Path.Combine(src, "sub", "node_modules", "lib.js"), new string('x', 1000));

        var scan = Scan(src);

        Assert.Equal((2, 2, 15L), (scan.FileCount, scan.DirCount, scan.TotalBytes));
        Assert.False(scan.HasBlockingIssues);
        Assert.Empty(scan.Warnings);
    }

    [Fact]
    public void ScanBlocksLinksAndNamesTheCloudsRefuse()
    {
        var src = TestEnvironment.NewDir();
        var real = Directory.CreateDirectory(Path.Combine(src, "real")).FullName;
        Directory.CreateSymbolicLink(Path.Combine(src, "link"), real);
        TestEnvironment.Write(Path.Combine(src, "a:b.txt"), "x");
        TestEnvironment.Write(Path.Combine(src, "notes."), "x");

        var scan = Scan(src);

        Assert.True(scan.HasBlockingIssues);
        Assert.Contains(L.T("siLink", "link"), scan.Errors);
        Assert.Contains(L.T("siChars", "a:b.txt"), scan.Errors);
        Assert.Contains(L.T("siDotSpace", "notes."), scan.Errors);
    }

    [Fact]
    public void ScanWarnsOfDatabasesWithoutBlocking()
    {
        var src = TestEnvironment.NewDir();
        TestEnvironment.Write(Path.Combine(src, "mail.pst"), "x");

        var scan = Scan(src);

        Assert.False(scan.HasBlockingIssues);
        Assert.Equal([L.T("siRisky", "mail.pst")], scan.Warnings);
    }

    [Fact]
    public void ScanHonoursCancellation()
    {
        var src = TestEnvironment.NewDir();
        TestEnvironment.Write(Path.Combine(src, "a.txt"), "x");
        Assert.Throws<OperationCanceledException>(() => Scan(src, new CancellationToken(canceled: true)));
    }
}
