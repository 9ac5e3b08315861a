/*
 * Drives MainViewModel over a real ProfileStore and the SteamCMD script: adding, editing and
 * removing servers, checking and installing builds, scheduled auto-updates, and turning failures
 * into status text. Each model reads a store rooted in its own temporary folder, and the class
 * shares the SteamCMD collection because builds are published through a process-wide environment
 * variable.
 */
using ValheimManager.Core;
using ValheimManager.Desktop;
using ValheimManager.Infrastructure;

namespace ValheimManager.Tests;

[Collection("SteamCMD")]
public class ViewModelTests
{
    private static MainViewModel Model(TempFolder folder)
    {
        var model = new MainViewModel(new ProfileStore(folder.Combine("root")));
        // Check and update calls in these tests run the repository's SteamCMD script through this
        // setting.
        model.Settings.SteamCmdPath = TestFiles.SteamCmd;
        return model;
    }

    [Fact]
    public void ServersAreAddedEditedAndRemoved()
    {
        using var folder = new TempFolder();
        var model = Model(folder);
        var profile = WorldFileTests.Profile(folder);
        model.SaveProfile(profile);
        // Saving a new profile selects it, and the selection wraps the very same instance.
        Assert.Same(profile, model.Selected!.Profile);
        var edited = profile.Copy(); edited.Name = "North Hall";
        model.SaveProfile(edited);
        Assert.Equal("North Hall", Assert.Single(model.Servers).Profile.Name);
        // A second model on the same store sees one renamed server, so the edited copy replaced
        // the entry and was persisted.
        Assert.Equal("North Hall", Assert.Single(new MainViewModel(model.Store).Servers).Profile.Name);
        // South keeps the default ports, which collide with North's, so saving throws and the
        // stored list stays at one.
        Assert.StartsWith("Ports overlap", Assert.Throws<InvalidOperationException>(() => model.SaveProfile(WorldFileTests.Profile(folder, "South"))).Message);
        Assert.Single(model.Store.Load().Servers);
        model.RemoveProfile(edited);
        Assert.Empty(model.Servers);
        Assert.Null(model.Selected);
        Assert.Empty(model.Store.Load().Servers);
    }

    [Fact]
    public async Task CheckInstallAndUpdateWithABackupFirst()
    {
        using var folder = new TempFolder();
        var model = Model(folder);
        var profile = WorldFileTests.Profile(folder);
        model.SaveProfile(profile);
        TestFiles.PublishBuild("30001");
        await model.CheckAsync(profile);
        Assert.Equal("30001", model.Store.Load().Servers[0].AvailableBuild);
        await model.UpdateAsync(profile, false);
        Assert.Equal("30001", SteamService.InstalledBuild(profile.InstallDirectory));
        WorldFileTests.WriteWorld(Path.Combine(profile.SaveDirectory, "worlds_local"));
        TestFiles.PublishBuild("30002");
        // A world now exists, so this update backs it up first; the earlier update had none,
        // leaving exactly one zip.
        await model.UpdateAsync(profile, false);
        Assert.Equal("30002", SteamService.InstalledBuild(profile.InstallDirectory));
        Assert.Single(Directory.GetFiles(model.Store.BackupDirectory(profile.Id), "*.zip"));
    }

    [Fact]
    public async Task ScheduledCheckUpdatesAutomatically()
    {
        using var folder = new TempFolder();
        var model = Model(folder);
        var profile = WorldFileTests.Profile(folder);
        profile.AutoUpdate = true; profile.UpdateFrequency = CheckFrequency.Daily;
        model.SaveProfile(profile);
        TestFiles.PublishBuild("30001");
        await model.UpdateAsync(profile, false);
        // Clearing the last check makes the daily schedule due, so CheckScheduleAsync checks and,
        // with AutoUpdate set, installs 30002.
        profile.LastUpdateCheck = null;
        TestFiles.PublishBuild("30002");
        await model.CheckScheduleAsync();
        Assert.Equal(("30002", "30002"), (profile.AvailableBuild, SteamService.InstalledBuild(profile.InstallDirectory)));
        Assert.StartsWith("Completed", model.Message);
    }

    [Fact]
    public async Task FailedOperationBecomesTheStatusMessage()
    {
        using var folder = new TempFolder();
        var model = Model(folder);
        // RunAsync absorbs the exception: the awaited call completes, the message and an ERROR log
        // line are set, and the model returns to idle.
        await model.RunAsync("Failing job", () => throw new InvalidOperationException("Boom"));
        Assert.Equal("Boom", model.Message);
        Assert.Contains("ERROR · Boom", model.OperationLog);
        Assert.True(model.IsIdle);
    }
}
