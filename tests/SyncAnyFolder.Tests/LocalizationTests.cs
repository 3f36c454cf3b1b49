using Xunit;

namespace SyncAnyFolder.Tests;

public class LocalizationTests
{
    [Fact]
    public void MissingKeyFallsBackToPolishThenToItselfAndArgumentsAreFormatted()
    {
        Assert.Equal("Sync Any Folder - Lorrino", L.T("app")); // only the Polish table holds "app"
        Assert.Equal("noSuchKey", L.T("noSuchKey"));
        Assert.Contains("1234", L.T("pScanFmt", 1234));
        Assert.DoesNotContain("{0}", L.T("pScanFmt", 1234));
    }
}
