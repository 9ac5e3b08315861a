/*
 * Holds the desktop view of the server profiles and keeps the saved settings, the bound Servers
 * list and the selection in step. Profile edits build a copy of ManagerSettings, save it through
 * the store, and only then put the new list into Settings and the bound items. RunAsync runs one
 * operation at a time by returning early while Busy is set. The start, preview, terrain and update
 * paths share StopCoreAsync, which turns a graceful-shutdown timeout into a force stop only when
 * ConfirmForceStopAsync agrees. CheckScheduleAsync is meant to be polled and limits itself to one
 * attempt every ten minutes.
 */
using System.Collections.ObjectModel;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

public sealed class MainViewModel : Observable
{
    private string message = "Ready. Add a server or import an existing installation to begin.";
    private string operationLog = "";
    private string serverLog = "Select a server to view its output.";
    private ServerItem? selected;
    private bool busy;
    private CancellationTokenSource? previewCancellation;
    /// <summary>
    /// Earliest time CheckScheduleAsync will do work again; its default value lets the first call
    /// through.
    /// </summary>
    private DateTimeOffset nextScheduleAttempt;
    public ProfileStore Store { get; }
    public ManagerSettings Settings { get; }
    public SteamService Steam { get; } = new();
    public ServerController Controller { get; }
    public WorldFiles Worlds { get; }
    public ServerCache Cache { get; }
    /// <summary>
    /// A new SeedPreview is built on every access. Its stop callback throws when the stop had to be
    /// forced, so the caller knows the preview may be incomplete.
    /// </summary>
    public SeedPreview Previews => new(Store, Controller, async profile => { if (!await StopCoreAsync(profile)) throw new IOException("Preview generation was force-stopped. Generate the preview again before accepting it."); });
    public ObservableCollection<ServerItem> Servers { get; } = [];
    /// <summary>
    /// HasSelection and CanOperate are derived from the selection, so they are raised here too.
    /// </summary>
    public ServerItem? Selected { get => selected; set { selected = value; Changed(nameof(Selected)); Changed(nameof(HasSelection)); Changed(nameof(CanOperate)); } }
    public bool HasSelection => Selected is not null;
    public bool Busy { get => busy; private set { busy = value; Changed(nameof(Busy)); Changed(nameof(IsIdle)); Changed(nameof(CanOperate)); } }
    public bool IsIdle => !Busy;
    public bool CanOperate => HasSelection && !Busy;
    public bool PreviewGenerating => previewCancellation is not null;
    public string Message { get => message; set { message = value; Changed(nameof(Message)); } }
    public string OperationLog { get => operationLog; private set { operationLog = value; Changed(nameof(OperationLog)); } }
    public string ServerLog { get => serverLog; private set { serverLog = value; Changed(nameof(ServerLog)); } }
    /// <summary>
    /// Not raised automatically when Servers changes; SaveProfile and RemoveProfile raise it by
    /// hand. One server gives "1 server", three give "3 servers".
    /// </summary>
    public string FleetLabel => $"{Servers.Count} server{(Servers.Count == 1 ? "" : "s")} · local machine";

    public MainViewModel(ProfileStore? store = null)
    {
        Store = store ?? new();
        Settings = Store.Load();
        var host = Path.Combine(AppContext.BaseDirectory, "host", "ValheimManager.Host.exe");
        Controller = new(Store, host);
        Worlds = new(Store);
        Cache = new(Store, Steam);
        foreach (var profile in Settings.Servers)
        {
            // Each loaded profile is checked against the whole list; an invalid one throws out of
            // the constructor.
            ServerRules.Validate(profile, Settings.Servers);
            Servers.Add(new(profile));
        }
        Selected = Servers.FirstOrDefault();
    }

    public void SaveProfile(ServerProfile profile)
    {
        ServerRules.Validate(profile, Settings.Servers);
        Cache.ValidateProfile(profile);
        // Edits a copy so that a failed Save leaves Settings and the bound list unchanged.
        var next = new ManagerSettings { ShutdownTimeoutSeconds = Settings.ShutdownTimeoutSeconds, SteamCmdPath = Settings.SteamCmdPath, Servers = [.. Settings.Servers] };
        int index = next.Servers.FindIndex(x => x.Id == profile.Id);
        // A known Id replaces the entry at its position; an unknown Id appends.
        if (index < 0) next.Servers.Add(profile); else next.Servers[index] = profile;
        Store.Save(next);
        Settings.Servers = next.Servers;
        var item = Servers.FirstOrDefault(x => x.Profile.Id == profile.Id);
        // The bound item is reused when it exists, so the selection and list position stay the
        // same.
        if (item is null) { item = new(profile); Servers.Add(item); } else item.Profile = profile;
        Selected = item;
        item.Refresh(Controller);
        Changed(nameof(FleetLabel));
    }

    public void Log(string line)
    {
        // Local time is used for the stamp.
        string text = OperationLog + $"[{DateTime.Now:HH:mm:ss}] {line}\n";
        // Keeps only the last 65536 characters; a text of 70000 characters loses its first 4464.
        OperationLog = text.Length > 65536 ? text[^65536..] : text;
    }

    public void RemoveProfile(ServerProfile profile)
    {
        RequireStopped(profile);
        // Same copy-then-save order as SaveProfile, minus the removed Id.
        var next = new ManagerSettings { ShutdownTimeoutSeconds = Settings.ShutdownTimeoutSeconds, SteamCmdPath = Settings.SteamCmdPath, Servers = [.. Settings.Servers.Where(x => x.Id != profile.Id)] };
        Store.Save(next);
        Settings.Servers = next.Servers;
        var item = Servers.FirstOrDefault(x => x.Profile.Id == profile.Id);
        if (item is not null) Servers.Remove(item);
        Selected = Servers.FirstOrDefault();
        Changed(nameof(FleetLabel));
    }

    public async Task RunAsync(string description, Func<Task> action)
    {
        // A call made while another operation runs is dropped without running its action or
        // reporting anything.
        if (Busy) return;
        Busy = true; Message = description; Log(description);
        // Failures become the status message and a log line rather than being rethrown, and status
        // is refreshed whether the action succeeded or failed.
        try { await action(); Message = "Completed · " + description; Log("Completed."); } catch (Exception ex) { Message = ex.Message; Log("ERROR · " + ex.Message); } finally { Busy = false; await RefreshAsync(); }
    }

    public async Task RefreshAsync()
    {
        try
        {
            foreach (var item in Servers) item.Refresh(Controller);
            // Only the selected server's output is read.
            var selected = Selected; if (selected is not null) ServerLog = await Controller.ReadLogAsync(selected.Profile);
        }
        catch (Exception ex) { Message = "Status unavailable: " + ex.Message; }
    }

    public void RequireStopped(ServerProfile p)
    {
        if (Controller.IsRunning(p))
            throw new InvalidOperationException("Stop the server before changing its files or settings.");
        // Also refuses when a matching server process is running outside the controller.
        ServerController.RequireNoExternalProcess(p);
    }

    public async Task StartAsync(ServerProfile p)
    {
        // A preview that was generated but not accepted blocks the start, so the server does not
        // create a different world.
        if (!WorldSeed.Exists(p) && Previews.HasPreview(p)) throw new InvalidOperationException("Open the preview and choose Use this world before starting, or discard it to choose another seed.");
        // Pending world generation runs before the real start, with its progress sent to Message
        // and the log.
        if (WorldGeneration.Needed(p))
            await new WorldGeneration(Controller, Store, async profile =>
            {
                if (!await StopCoreAsync(profile)) throw new IOException("Generation was force-stopped. The pending world is retained; retry Start to finish generation before playing.");
            }).GenerateAsync(p, new Progress<string>(message => { Message = message; Log(message); }));
        await Controller.StartAsync(p);
    }

    public void CancelPreview() => previewCancellation?.Cancel();

    public async Task<SeedPreviewResult> GeneratePreviewAsync(ServerProfile profile)
    {
        previewCancellation = new();
        Changed(nameof(PreviewGenerating));
        // The token source is disposed and cleared in finally, so PreviewGenerating turns false
        // even when generation throws or is cancelled.
        try { return await Previews.GenerateAsync(profile, new Progress<string>(message => { Message = message; Log(message); }), previewCancellation.Token); }
        finally { previewCancellation?.Dispose(); previewCancellation = null; Changed(nameof(PreviewGenerating)); }
    }

    /// <summary>
    /// When unset, or when it returns false, a graceful-shutdown timeout is rethrown to the caller.
    /// </summary>
    public Func<ServerProfile, Task<bool>>? ConfirmForceStopAsync { get; set; }
    public async Task StopAsync(ServerProfile p) => await StopCoreAsync(p);
    public async Task BuildTerrainAsync(ServerProfile p)
    {
        RequireStopped(p);
        // Builds only while the profile is stopped; stopping the helper goes through
        // StopCoreAsync.
        await new ImportedWorldTerrain(Store, Controller, async helper =>
        {
            if (!await StopCoreAsync(helper)) throw new IOException("Terrain generation was force-stopped. Retry building the terrain map.");
        }).BuildAsync(p, new Progress<string>(message => { Message = message; Log(message); }));
    }

    /// <summary>
    /// Returns true for a graceful stop and false for a force stop; callers treat false as a result
    /// that cannot be trusted.
    /// </summary>
    private async Task<bool> StopCoreAsync(ServerProfile p)
    {
        try { await Controller.StopAsync(p); return true; }
        catch (GracefulShutdownTimeoutException timeout)
        {
            Log("Graceful shutdown timed out for " + p.Name + ".");
            if (ConfirmForceStopAsync is null || !await ConfirmForceStopAsync(p)) throw;
            // Passes the state carried by the timeout exception to the force stop.
            await Controller.ForceStopAsync(p, timeout.State);
            Log("Force-stopped " + p.Name + " at the user's request. Unsaved progress may have been lost.");
            return false;
        }
    }

    public async Task CheckAsync(ServerProfile p)
    {
        // The whole Settings object is saved after the profile's fields are updated.
        p.AvailableBuild = await Steam.CheckAsync(Settings.SteamCmdPath, new Progress<string>(Log)); p.LastUpdateCheck = DateTimeOffset.UtcNow; Store.Save(Settings);
        Log($"Latest public build: {p.AvailableBuild}. Installed: {SteamService.InstalledBuild(p.InstallDirectory)?? "unknown"}.");
    }

    public async Task UpdateAsync(ServerProfile p, bool restart)
    {
        SteamService.ValidateExecutable(Settings.SteamCmdPath); Cache.ValidateProfile(p);
        // Stops a managed server first, then RequireStopped still rejects an external process.
        if (Controller.IsRunning(p)) await StopAsync(p); RequireStopped(p);
        // The save directory is backed up before any install or update touches the server.
        if (Directory.Exists(p.SaveDirectory)) { string backup = await Task.Run(() => Worlds.Backup(p)); Log("Backup saved: " + backup); }
        // A missing or empty install directory counts as a fresh install through the cache, which
        // also records the installed version.
        if (!Directory.Exists(p.InstallDirectory) || !Directory.EnumerateFileSystemEntries(p.InstallDirectory).Any())
        { string version = await Cache.InstallNewAsync(p, Settings.SteamCmdPath, new Progress<string>(Log)); p.AvailableBuild = version; p.LastUpdateCheck = DateTimeOffset.UtcNow; Store.Save(Settings); }
        else await Steam.UpdateAsync(Settings.SteamCmdPath, p.InstallDirectory, new Progress<string>(Log));
        if (restart) await Controller.StartAsync(p);
    }

    public async Task CheckScheduleAsync()
    {
        // Skipped while another operation runs, before the next attempt time, or when SteamCMD is
        // absent.
        if (Busy || DateTimeOffset.UtcNow < nextScheduleAttempt || !File.Exists(Settings.SteamCmdPath)) return;
        // The next attempt is set before any checks, so a failing run still waits ten minutes.
        nextScheduleAttempt = DateTimeOffset.UtcNow.AddMinutes(10);
        var due = Settings.Servers.Where(x => ServerRules.CheckDue(x, DateTimeOffset.UtcNow)).ToArray();
        // Only used to decide whether there is work; the update loop below evaluates this again
        // after the checks.
        var updates = Settings.Servers.Where(x => x.AutoUpdate && x.AvailableBuild is not null && SteamService.InstalledBuild(x.InstallDirectory) is { } installed && installed != x.AvailableBuild && !Controller.IsRunning(x)).ToArray();
        if (due.Length == 0 && updates.Length == 0) return;
        await RunAsync("Scheduled update check", async () =>
        {
            var failures = new List<string>();
            foreach (var p in due)
                try { await CheckAsync(p); }
                catch (Exception exception) { failures.Add(p.Name + ": " + exception.Message); Log("Update check failed for " + p.Name + ": " + exception.Message); }
            // Evaluated again after the due checks, so a newly found AvailableBuild can start an
            // update in the same run.
            foreach (var p in Settings.Servers.Where(x => x.AutoUpdate && x.AvailableBuild is not null))
                if (!Controller.IsRunning(p) && SteamService.InstalledBuild(p.InstallDirectory) is { } installed && installed != p.AvailableBuild)
                {
                    try { await UpdateAsync(p, false); }
                    catch (Exception exception) { failures.Add(p.Name + ": " + exception.Message); Log("Automatic update failed for " + p.Name + ": " + exception.Message); }
                }
            // Errors from individual servers are collected, so one failure does not stop the
            // others, and are then reported together through RunAsync.
            if (failures.Count > 0) throw new IOException("Scheduled updates finished with errors: " + string.Join("; ", failures));
        });
    }
}
