/*
 * Runs the Steam download workflow against the repository's SteamCMD script, whose reported build
 * is set through a process-wide environment variable. The class joins the SteamCMD collection
 * because xunit does not run tests of one collection in parallel, so one test's published build
 * cannot leak into another.
 */
using ValheimManager.Infrastructure;

namespace ValheimManager.Tests;

[Collection("SteamCMD")]
public class SteamTests
{
    /// <summary>
    /// Collects reported output lines; Add is locked so reports from more than one thread cannot
    /// corrupt the list.
    /// </summary>
    private sealed class Lines : List<string>, IProgress<string> { public void Report(string value) { lock (this) Add(value); } }

    [Fact]
    public async Task CheckReturnsThePublicBuild()
    {
        TestFiles.PublishBuild("20001");
        var lines = new Lines();
        Assert.Equal("20001", await new SteamService().CheckAsync(TestFiles.SteamCmd, lines));
        Assert.Contains("Logged in as anonymous.", lines);
    }

    [Fact]
    public async Task FreshInstallCopiesTheCacheThenUpdatesInPlace()
    {
        using var folder = new TempFolder();
        var cache = new ServerCache(new ProfileStore(folder.Path), new SteamService());
        var profile = WorldFileTests.Profile(folder);
        TestFiles.PublishBuild("20001");
        Assert.Null(cache.Build);
        Assert.Equal("20001", await cache.InstallNewAsync(profile, TestFiles.SteamCmd, new Lines()));
        Assert.True(File.Exists(Path.Combine(profile.InstallDirectory, "valheim_server.exe")));
        Assert.Equal("20001", SteamService.InstalledBuild(profile.InstallDirectory));
        TestFiles.PublishBuild("20002");
        // Updating the profile's own install folder moves it to 20002 without touching the cache.
        Assert.Equal("20002", await new SteamService().UpdateAsync(TestFiles.SteamCmd, profile.InstallDirectory, new Lines()));
        Assert.Equal("20002", SteamService.InstalledBuild(profile.InstallDirectory));
        // With false the cache stays at 20001 although 20002 is published; only true downloads the
        // newer build.
        await cache.RefreshAsync(TestFiles.SteamCmd, new Lines(), false);
        Assert.Equal("20001", cache.Build);
        await cache.RefreshAsync(TestFiles.SteamCmd, new Lines(), true);
        Assert.Equal("20002", cache.Build);
    }

    [Fact]
    public async Task MissingToolAndFailingRunGiveTheirMessages()
    {
        using var folder = new TempFolder();
        Assert.Contains("App settings", Assert.Throws<InvalidOperationException>(() => SteamService.ValidateExecutable(folder.Combine("steamcmd.exe"))).Message);
        File.WriteAllText(folder.Combine("file"), "");
        // A plain file as install folder makes SteamCMD fail, and the IOException message joins
        // the exit code with the error SteamCMD printed.
        var failure = await Assert.ThrowsAsync<IOException>(() => new SteamService().UpdateAsync(TestFiles.SteamCmd, folder.Combine("file"), new Lines()));
        Assert.Equal("SteamCMD failed with exit code 8. ERROR! Failed to install app '896660' (Disk write failure)", failure.Message);
    }

    [Fact]
    public void ProfileFoldersMustStayOutOfTheCache()
    {
        using var folder = new TempFolder();
        var cache = new ServerCache(new ProfileStore(folder.Path), new SteamService());
        var profile = WorldFileTests.Profile(folder);
        cache.ValidateProfile(profile);
        // Any install folder inside the cache directory is rejected.
        profile.InstallDirectory = Path.Combine(cache.CacheDirectory, "server");
        Assert.Throws<InvalidOperationException>(() => cache.ValidateProfile(profile));
    }
}
