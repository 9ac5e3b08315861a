/*
 * Exercises the server lifecycle against real processes of this machine: tests start sleep or bash
 * children, write a state.json naming them, and check how ServerController judges running,
 * graceful stop and forced stop from that file. Track must run before each controller call that is
 * meant to see those processes. Other tests cover the host executable's platform check, the log
 * tail, and which folders ServerRemoval deletes. The tests rely on a Unix-like machine with sleep,
 * bash and /bin/true.
 */
using System.Diagnostics;
using System.Text.Json;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Tests;

public class ServerTests
{
    /// <summary>
    /// State files, stop files and server.log for a profile all sit in this runtime subfolder of
    /// the profile's own directory.
    /// </summary>
    private static string Runtime(ProfileStore store, ServerProfile p) => Path.Combine(store.ProfileDirectory(p.Id), "runtime");

    /// <summary>Writes state.json as the host does, naming ordinary processes of this machine.</summary>
    private static RuntimeState Track(ProfileStore store, ServerProfile p, Process server, Process host)
    {
        // Each process id is paired with its start time in UTC ticks, and the token gives the stop
        // file its name, stop-token1.
        var state = new RuntimeState(host.Id, host.StartTime.ToUniversalTime().Ticks, server.Id, server.StartTime.ToUniversalTime().Ticks, "token1", "sleep", "server.log");
        // WriteAllText creates no directories, and the runtime folder may not exist yet.
        Directory.CreateDirectory(Runtime(store, p));
        File.WriteAllText(Path.Combine(Runtime(store, p), "state.json"), JsonSerializer.Serialize(state));
        return state;
    }

    [Fact]
    public async Task HostStopsAtItsPlatformCheckAndReportsIt()
    {
        using var folder = new TempFolder();
        var request = new LaunchRequest("/bin/true", folder.Path, [], folder.Combine("runtime"), folder.Combine("runtime", "server.log"));
        // Runs the built host beside the test assembly; closing standard input after the JSON
        // request gives the host end of input.
        using var host = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ValheimManager.Host")) { RedirectStandardInput = true })!;
        await host.StandardInput.WriteAsync(JsonSerializer.Serialize(request));
        host.StandardInput.Close();
        await host.WaitForExitAsync();
        // Off Windows the host exits with code 1 and writes the exception text to host-error.txt
        // in the request's runtime folder.
        Assert.Equal(1, host.ExitCode);
        Assert.StartsWith("System.PlatformNotSupportedException: This host currently supports Windows.", File.ReadAllText(folder.Combine("runtime", "host-error.txt")));
    }

    [Fact]
    public async Task RunningMeansTheNamedProcessWithItsStartTime()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Path);
        var controller = new ServerController(store, "host");
        var profile = WorldFileTests.Profile(folder);
        Assert.False(controller.IsRunning(profile));
        using var server = Process.Start("sleep", "30");
        using var host = Process.Start("sleep", "30");
        var state = Track(store, profile, server, host);
        Assert.True(controller.IsRunning(profile));
        // Both ids still name live processes, yet shifting the server start time by one tick must
        // read as not running.
        File.WriteAllText(Path.Combine(Runtime(store, profile), "state.json"), JsonSerializer.Serialize(state with { ServerStartedUtcTicks = state.ServerStartedUtcTicks - 1 }));
        Assert.False(controller.IsRunning(profile));
        // The correct state is restored before killing, so this check shows that a matching state
        // naming exited processes also reads as not running.
        Track(store, profile, server, host);
        server.Kill(); host.Kill();
        await server.WaitForExitAsync();
        Assert.False(controller.IsRunning(profile));
        Assert.Contains("Install the server first", (await Assert.ThrowsAsync<InvalidOperationException>(() => controller.StartAsync(profile))).Message);
    }

    [Fact]
    public async Task StopAsksGracefullyThenTimesOutForTheForcedStop()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Path);
        var controller = new ServerController(store, "host") { ShutdownTimeout = TimeSpan.FromSeconds(10) };
        var profile = WorldFileTests.Profile(folder);
        var stop = Path.Combine(Runtime(store, profile), "stop-token1");
        using var host = Process.Start("sleep", "30");
        // This child polls every 0.05 seconds and exits on its own once the stop file appears.
        using var graceful = Process.Start("bash", ["-c", $"while [ ! -e '{stop}' ]; do sleep 0.05; done"]);
        Track(store, profile, graceful, host);
        await controller.StopAsync(profile);
        Assert.True(graceful.HasExited);
        // The stop file is removed so the next stop starts without a leftover signal.
        File.Delete(stop);
        using var stubborn = Process.Start("sleep", "30");
        var state = Track(store, profile, stubborn, host);
        // sleep ignores the stop file, so after 300 ms the exception carries the state that was
        // read, ready to hand to ForceStopAsync.
        controller.ShutdownTimeout = TimeSpan.FromMilliseconds(300);
        var timeout = await Assert.ThrowsAsync<GracefulShutdownTimeoutException>(() => controller.StopAsync(profile));
        Assert.Equal(state, timeout.State);
        Assert.True(File.Exists(stop));
        await controller.ForceStopAsync(profile, timeout.State);
        Assert.True(stubborn.HasExited && host.HasExited);
        Assert.False(controller.IsRunning(profile));
    }

    [Fact]
    public async Task LogShowsTheTailOfTheServerOutput()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Path);
        var controller = new ServerController(store, "host");
        var profile = WorldFileTests.Profile(folder);
        Assert.Equal("No server output yet.", await controller.ReadLogAsync(profile));
        Directory.CreateDirectory(Runtime(store, profile));
        // 70000 characters plus the last line exceed 65536, so only the final 65536 characters
        // return, ending with the newest line.
        File.WriteAllText(Path.Combine(Runtime(store, profile), "server.log"), new string('x', 70000) + "\nGame server connected\n");
        var log = await controller.ReadLogAsync(profile);
        Assert.Equal(65536, log.Length);
        Assert.EndsWith("Game server connected\n", log);
    }

    [Fact]
    public void RemovalDeletesOnlyTheServersOwnFolders()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Combine("root"));
        var cache = new ServerCache(store, new SteamService());
        var removal = new ServerRemoval(store, new ServerController(store, "host"), cache);
        var profile = WorldFileTests.Profile(folder);
        var other = WorldFileTests.Profile(folder, "South");
        foreach (var directory in new[] { profile.InstallDirectory, profile.SaveDirectory, store.ProfileDirectory(profile.Id), other.InstallDirectory }) Directory.CreateDirectory(directory);
        // Targets come back as install, save and store folder in that order; the other profile's
        // install folder is left out.
        var targets = removal.DeletionTargets(profile, [profile, other]);
        Assert.Equal([profile.InstallDirectory, profile.SaveDirectory, store.ProfileDirectory(profile.Id)], targets);
        // A save folder nested inside this profile's save folder makes removal refuse and name
        // that server.
        var shared = other.Copy(); shared.SaveDirectory = Path.Combine(profile.SaveDirectory, "South");
        Assert.Contains("overlaps the folders of South", Assert.Throws<InvalidOperationException>(() => removal.DeletionTargets(profile, [shared])).Message);
        // An install folder equal to the download cache is refused even when no other profile uses
        // it.
        var cached = profile.Copy(); cached.InstallDirectory = cache.CacheDirectory;
        Directory.CreateDirectory(cache.CacheDirectory);
        Assert.Contains("shared download cache", Assert.Throws<InvalidOperationException>(() => removal.DeletionTargets(cached, [other])).Message);
        removal.DeleteFiles(profile, [profile, other], targets);
        Assert.All(targets, target => Assert.False(Directory.Exists(target)));
        Assert.True(Directory.Exists(other.InstallDirectory) && Directory.Exists(cache.CacheDirectory));
    }
}
