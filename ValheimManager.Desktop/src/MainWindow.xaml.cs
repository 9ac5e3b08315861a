/*
 * Code-behind for the main WPF window: it turns button clicks into MainViewModel operations and
 * rebuilds button states and guidance text from the selected server profile. Each action that
 * needs a dialog first runs it synchronously inside WithDialog and copies the answers into local
 * variables. Only then does the long work run through Model.RunAsync, usually via Operate, so the
 * Busy flag and error logging apply. A DispatcherTimer polls server state every three seconds.
 * RefreshWorkspace is the main place where UI state is derived, and it resets the map and the
 * configuration editor when the selected profile changes. Closing is intercepted so running
 * servers can be kept or stopped first.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Polls every three seconds once the Loaded handler starts it; it never starts when the
    /// constructor receives startMonitoring false.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Set while a timer tick is still awaiting, because Tick handlers can re-enter while an
    /// earlier async tick is still running.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Once true, the next Closing event is allowed through; ConfirmClosingAsync sets it before
    /// calling Close again.
    /// </summary>
    private bool allowClose;
    /// <summary>
    /// True while a WithDialog action or the close prompt is open; timer ticks, further WithDialog
    /// calls and closing are refused meanwhile.
    /// </summary>
    private bool modal;
    private WorldMapPanel? mapPanel;
    /// <summary>
    /// Id of the profile whose map, seed and editor are currently shown; RefreshWorkspace compares
    /// it with the selection to detect a switch.
    /// </summary>
    private Guid? displayedProfile;
    private ProfileEditor? profileEditor;
    /// <summary>
    /// Keeps one editor per profile id so unsaved edits survive switching between servers; entries
    /// are dropped when a seed is saved or the profile is removed.
    /// </summary>
    private readonly Dictionary<Guid, ProfileEditor> configurationDrafts = new();
    public MainViewModel Model { get; }

    public MainWindow(MainViewModel? model = null, bool startMonitoring = true)
    {
        Model = model ?? new MainViewModel();
        InitializeComponent();
        DataContext = Model;
        // Any model property change re-derives the whole workspace, so Busy, Selected and Message
        // changes all update button states.
        Model.PropertyChanged += (_, _) => RefreshWorkspace();
        RefreshWorkspace();
        // The model calls this when a graceful stop fails; the default result is No, so pressing
        // Enter leaves the server running.
        Model.ConfirmForceStopAsync = profile => Task.FromResult(MessageBox.Show(this,
            $"{profile.Name} could not be stopped gracefully: the shutdown timed out or its server host is unavailable. Force shutdown now?\n\nUnsaved progress may be lost and a save in progress could be damaged. Choose No to leave the server running and inspect its log.",
            "Server shutdown timed out", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes);
        timer.Tick += async (_, _) =>
        {
            // Skips the tick instead of queueing it, so ticks cannot overlap and no refresh runs
            // behind an open dialog.
            if (refreshing || modal) return;
            refreshing = true;
            // Status is refreshed before the schedule check so the check sees current running
            // states; errors go to the status message because an exception in an async void
            // handler would otherwise be unobserved by the UI.
            try { await Model.RefreshAsync(); await Model.CheckScheduleAsync(); RefreshWorkspace(); }
            catch (Exception ex) { Model.Message = ex.Message; }
            finally { refreshing = false; }
        };
        Loaded += async (_, _) =>
        {
            // The timer starts only after the first refresh finishes, so the first tick cannot
            // overlap it.
            if (startMonitoring) { await Model.RefreshAsync(); timer.Start(); }
        };
        // Stops polling and releases the map panel's resources when the window is gone.
        Closed += (_, _) => { timer.Stop(); mapPanel?.Dispose(); };
    }

    /// <summary>
    /// Runs dialog code while Busy is false and no other dialog is open; otherwise nothing runs and
    /// callers see their captured defaults (null, "cancel", false) and skip the follow-up work.
    /// Exceptions are shown and logged, not rethrown, so a failing check inside the action also
    /// leaves those defaults unchanged.
    /// </summary>
    private void WithDialog(Action action)
    {
        if (Model.Busy || modal) return;
        modal = true;
        try { action(); }
        catch (Exception ex) { Model.Message = ex.Message; Model.Log($"ERROR · {ex.Message}"); }
        finally { modal = false; }
    }

    private void Add_Click(object sender, RoutedEventArgs e) => WithDialog(() => EditNew(null));

    /// <summary>
    /// Two-step import: parse a launch batch file, pick the matching world folder, review the
    /// settings, and only then copy the world in a background operation.
    /// </summary>
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        ServerProfile? imported = null;
        string? source = null;
        WithDialog(() =>
        {
            var batch = new OpenFileDialog { Title = "Step 1: Choose the server launch .bat file", Filter = "Server batch file|*.bat" };
            if (batch.ShowDialog(this) != true) return;
            var settings = ServerBatchImport.Parse(File.ReadAllText(batch.FileName));
            var profile = settings.Profile;
            // The imported profile always gets manager-owned install and save folders, not the
            // paths from the batch file.
            profile.InstallDirectory = Path.Combine(Model.Store.ProfileDirectory(profile.Id), "installation");
            profile.SaveDirectory = ValheimPaths.ManagedSaveRoot(profile.Id);
            profile.ProtectedPassword = WindowsSecrets.Protect(settings.Password);
            // Validation and argument building run before the folder prompt so a bad batch file
            // fails before the user picks a world.
            ServerRules.Validate(profile, Array.Empty<ServerProfile>());
            ServerRules.Arguments(profile, settings.Password, "server.log");
            var folder = new OpenFolderDialog { Title = $"Step 2: Choose {profile.World}'s complete world folder (source server must be stopped)" };
            if (folder.ShowDialog(this) != true) return;
            // The seed comes from the chosen world folder, so the review dialog shows the real
            // seed.
            profile.Seed = ServerImport.Inspect(profile, folder.FolderName).Seed;
            var editor = new ProfileWindow(profile, Model.Settings.Servers, false, string.Join("\n", settings.Warnings))
            {
                Owner = this, Title = "Review imported server settings"
            };
            if (editor.ShowDialog() != true) return;
            // The copied files belong to the original world and seed, so changing either in the
            // review dialog aborts the import with an IOException that WithDialog reports.
            if (editor.Profile.World != profile.World || editor.Profile.Seed != profile.Seed)
                throw new IOException("Keep the imported world name and seed unchanged. Select a matching world folder to import a different world.");
            Model.Cache.ValidateProfile(editor.Profile);
            // Results are assigned only after every check has passed, so any failure above leaves
            // imported null and nothing is copied.
            imported = editor.Profile;
            source = folder.FolderName;
        });
        if (imported is not null && source is not null)
            await Model.RunAsync("Importing server world", async () =>
            {
                // Stopped state is checked again because the server could have started between the
                // dialog and the operation.
                Model.RequireStopped(imported);
                await Task.Run(() => ServerImport.CopyWorld(imported, source));
                Model.SaveProfile(imported);
                Model.Log("World and batch settings imported. Use Install / update to provision the server binaries from Steam.");
            });
    }

    /// <summary>
    /// A null install creates a managed profile under the store's profile folder; the third
    /// ProfileWindow argument tells the editor which case it has.
    /// </summary>
    private void EditNew(string? install)
    {
        var profile = new ServerProfile();
        var profileDirectory = Model.Store.ProfileDirectory(profile.Id);
        profile.InstallDirectory = install ?? Path.Combine(profileDirectory, "installation");
        profile.SaveDirectory = ValheimPaths.ManagedSaveRoot(profile.Id);
        while (Model.Settings.Servers.Any(x => Math.Abs(x.Port - profile.Port) <= 1)) profile.Port += 2;
        var editor = new ProfileWindow(profile, Model.Settings.Servers, install is null) { Owner = this };
        if (editor.ShowDialog() == true)
        {
            Model.SaveProfile(editor.Profile);
            Model.Message = "Profile saved. Install the server or import its world to continue.";
        }
    }

    /// <summary>
    /// Page index 2 is the configuration page; Navigate_Changed creates its editor.
    /// </summary>
    private void Edit_Click(object sender, RoutedEventArgs e) => Navigate(2);

    /// <summary>
    /// Saves SteamCMD path and shutdown timeout, applies the timeout to the controller immediately,
    /// and optionally refreshes the shared download cache afterwards.
    /// </summary>
    private async void Settings_Click(object sender, RoutedEventArgs e)
    {
        var refresh = false;
        WithDialog(() =>
        {
            var result = Dialogs.SteamSettings(this, Model.Settings.SteamCmdPath,
                $"Cached build: {Model.Cache.Build ?? "Not downloaded / incomplete"}\n{Model.Cache.CacheDirectory}",
                Model.Settings.ShutdownTimeoutSeconds, Model.Store.Root);
            if (result is null) return;
            Model.Settings.SteamCmdPath = result.Value.Path;
            Model.Settings.ShutdownTimeoutSeconds = result.Value.Timeout;
            Model.Store.Save(Model.Settings);
            Model.Controller.ShutdownTimeout = TimeSpan.FromSeconds(result.Value.Timeout);
            Model.Message = "App settings saved.";
            refresh = result.Value.RefreshCache;
        });
        if (refresh)
        {
            await Model.RunAsync("Refreshing shared server download cache", async () =>
            {
                // Every profile is validated against the cache before the refresh, so one invalid
                // profile stops the refresh before anything downloads.
                foreach (var profile in Model.Settings.Servers) Model.Cache.ValidateProfile(profile);
                await Model.Cache.RefreshAsync(Model.Settings.SteamCmdPath, new Progress<string>(Model.Log), true);
            });
        }
    }

    private async void Server_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (Model is null) return;
        // Status is refreshed first so the new selection's running state is current when the
        // buttons are rebuilt.
        await Model.RefreshAsync();
        RefreshWorkspace();
    }

    /// <summary>
    /// The selection is captured when the operation starts, so the action works on that profile
    /// even if the user selects another one while it runs; with no selection it completes
    /// immediately.
    /// </summary>
    private Task Operate(string label, Func<ServerProfile, Task> action)
    {
        var selected = Model.Selected;
        return selected is null ? Task.CompletedTask : Model.RunAsync(label, () => action(selected.Profile));
    }

    /// <summary>
    /// Removal is either "delete" (files and list entry) or a list-only removal; any other answer
    /// from the dialog, or a refused or failed dialog, leaves choice as "cancel".
    /// </summary>
    private async void RemoveServer_Click(object sender, RoutedEventArgs e)
    {
        var selected = Model.Selected;
        if (selected is null || Model.Busy) return;
        var profile = selected.Profile;
        var choice = "cancel";
        var removal = new ServerRemoval(Model.Store, Model.Controller, Model.Cache);
        IReadOnlyList<string>? paths = null;
        WithDialog(() =>
        {
            Model.RequireStopped(profile);
            string? pathError = null;
            // A failure to compute deletion targets is not fatal; the dialog receives the error
            // text with null paths.
            try { paths = removal.DeletionTargets(profile, Model.Settings.Servers); }
            catch (Exception ex) { pathError = ex.Message; }
            choice = Dialogs.RemoveServer(this, profile.Name, paths, pathError);
        });
        if (choice == "cancel") return;
        await Model.RunAsync(choice == "delete" ? "Deleting server files" : "Removing server from list", async () =>
        {
            Model.RequireStopped(profile);
            // Deletion reuses the exact paths shown in the dialog; the draft editor is dropped so
            // a stale editor for the removed id is never reused.
            if (choice == "delete") await Task.Run(() => removal.DeleteFiles(profile, Model.Settings.Servers, paths!));
            Model.RemoveProfile(profile);
            configurationDrafts.Remove(profile.Id);
        });
    }

    private async void GeneratePreview_Click(object sender, RoutedEventArgs e)
    {
        if (Model.Selected is null || Model.Busy) return;
        // The typed seed is saved first; a failed save stops the preview so it never uses an
        // unsaved seed.
        if (!SaveSeed()) return;
        var profile = Model.Selected.Profile;
        SeedPreviewResult? preview = null;
        await Model.RunAsync("Generating world preview", async () =>
        {
            Model.RequireStopped(profile);
            // Previews are only for worlds that do not exist yet.
            if (WorldSeed.Exists(profile)) throw new InvalidOperationException("This world already exists. Open World map, or add a new profile to preview another seed.");
            // A blank seed is replaced by a random one, saved and shown before generation, so the
            // preview and the later server world share it.
            if (profile.Seed.Length == 0)
            {
                var saved = profile.Copy(); saved.Seed = RandomSeed();
                Model.SaveProfile(saved); profile = saved; SeedInput.Text = saved.Seed;
            }
            preview = await Model.GeneratePreviewAsync(profile);
        });
        if (preview is not null) await ShowPreview(profile, preview);
    }

    private void CancelPreview_Click(object sender, RoutedEventArgs e) => Model.CancelPreview();

    /// <summary>
    /// The map is cleared only if the discard actually completed inside RunAsync.
    /// </summary>
    private async void DiscardPreview_Click(object sender, RoutedEventArgs e)
    {
        var discarded = false;
        await Operate("Discarding temporary preview", async profile =>
        {
            await Task.Run(() => Model.Previews.Discard(profile));
            discarded = true;
        });
        if (discarded) ClearMap();
    }

    private async void OpenPreview_Click(object sender, RoutedEventArgs e)
    {
        var selected = Model.Selected;
        if (selected is null || Model.Busy) return;
        SeedPreviewResult? preview = null;
        await Model.RunAsync("Reading world preview", async () =>
        {
            // Loads the stored preview off the UI thread; a null result or a failure leaves
            // preview null and no map is shown.
            preview = await Task.Run(() => Model.Previews.Load(selected.Profile));
        });
        if (preview is not null) await ShowPreview(selected.Profile, preview);
    }

    /// <summary>
    /// Shows a preview map whose reload callback rereads the stored preview, pointing at the
    /// temporary profile's world files; "accept" promotes the preview into the real world and opens
    /// the saved map, and "another" discards it and puts a new, unsaved random seed in the box.
    /// </summary>
    private Task ShowPreview(ServerProfile profile, SeedPreviewResult preview)
    {
        ShowMap(new WorldMapPanel(preview.Map,
            () => Task.Run(() => Model.Previews.Load(profile).Map),
            Path.Combine(preview.TemporaryProfile.SaveDirectory, "worlds_local", profile.World), true));
        mapPanel!.ChoiceSelected += async choice =>
        {
            // A choice made while another operation runs is ignored.
            if (Model.Busy) return;
            if (choice == "accept")
            {
                var accepted = false;
                await Model.RunAsync("Accepting preview world", async () =>
                {
                    await Task.Run(() => Model.Previews.Promote(profile)); accepted = true;
                });
                if (accepted) await OpenWorldAsync();
            }
            else if (choice == "another")
            {
                var discarded = false;
                await Model.RunAsync("Discarding preview", async () => { await Task.Run(() => Model.Previews.Discard(profile)); discarded = true; });
                if (discarded)
                {
                    ClearMap();
                    SeedInput.Text = RandomSeed();
                    WorldHelp.Text = "New seed selected. Generate a preview when ready.";
                }
            }
        };
        // The choices are handled later by the event handler, so there is nothing to await here.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The previous panel is disposed before it is replaced, then the world page (index 1) is shown
    /// and the buttons are updated for the new panel.
    /// </summary>
    private void ShowMap(WorldMapPanel panel)
    {
        mapPanel?.Dispose();
        mapPanel = panel;
        MapHost.Content = panel;
        Navigate(1);
        RefreshWorkspace();
    }

    private void ClearMap()
    {
        mapPanel?.Dispose();
        mapPanel = null;
        // Set directly because RefreshWorkspace recomputes this visibility only on its next run.
        RefreshWorldAction.Visibility = Visibility.Visible;
        MapHost.Content = new TextBlock { Text = "Generate a preview or open your saved world map.", Margin = new Thickness(20) };
    }

    private async void WorldMap_Click(object sender, RoutedEventArgs e) => await OpenWorldAsync();

    private async void BuildTerrain_Click(object sender, RoutedEventArgs e)
    {
        var item = Model.Selected;
        if (item is null || Model.Busy) return;
        // Terrain is built from a copy of the profile, then the saved map is reopened;
        // OpenWorldAsync does nothing if another operation is still busy.
        await Model.RunAsync("Building imported world terrain", () => Model.BuildTerrainAsync(item.Profile.Copy()));
        await OpenWorldAsync();
    }

    /// <summary>
    /// Reads the saved world map from a profile copy; the same copy and source back the panel's
    /// reload callback, so later reloads use the settings captured here.
    /// </summary>
    private async Task OpenWorldAsync()
    {
        var selected = Model.Selected;
        if (selected is null || Model.Busy) return;
        var profile = selected.Profile.Copy();
        WorldMapData? data = null;
        var source = new WorldMapSource();
        await Model.RunAsync("Reading saved world map", async () =>
        {
            data = await Task.Run(() => source.Read(profile));
        });
        if (data is not null)
            ShowMap(new WorldMapPanel(data,
                () => Task.Run(() => source.Read(profile)),
                Path.Combine(profile.SaveDirectory, "worlds_local", profile.World), false));
    }

    private async void Start_Click(object sender, RoutedEventArgs e) => await Operate("Starting server", Model.StartAsync);
    private async void Stop_Click(object sender, RoutedEventArgs e) => await Operate("Stopping server gracefully", Model.StopAsync);
    /// <summary>
    /// If stopping throws, RunAsync ends before StartAsync, so a failed stop never triggers a
    /// start.
    /// </summary>
    private async void Restart_Click(object sender, RoutedEventArgs e) => await Operate("Restarting server", async p => { await Model.StopAsync(p); await Model.StartAsync(p); });
    private async void Check_Click(object sender, RoutedEventArgs e) => await Operate("Checking Steam for updates", Model.CheckAsync);

    /// <summary>
    /// Confirmation is asked only when the server is running; the running flag is passed to
    /// UpdateAsync.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        var selected = Model.Selected;
        if (selected is null || Model.Busy) return;
        var proceed = false;
        var running = false;
        WithDialog(() =>
        {
            running = Model.Controller.IsRunning(selected.Profile);
            proceed = !running || MessageBox.Show(this,
                "Stop this server, back up its saves, install the Steam update, and restart it? Connected players will be disconnected.",
                "Update running server", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        });
        if (proceed)
            await Operate("Installing / updating server", p => Model.UpdateAsync(p, running));
    }

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        await Operate("Backing up save folder", async p =>
        {
            // Backups require a stopped server; the log shows the value Backup returns.
            Model.RequireStopped(p);
            Model.Log($"Backup: {await Task.Run(() => Model.Worlds.Backup(p))}");
        });
    }

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        string? path = null;
        WithDialog(() =>
        {
            var selected = Model.Selected;
            if (selected is null) return;
            // Stopped state is checked before the file prompt and again inside the operation,
            // since the server could start in between.
            Model.RequireStopped(selected.Profile);
            var dialog = new OpenFileDialog { Filter = "Manager backup (*.zip)|*.zip", InitialDirectory = Model.Store.BackupDirectory(selected.Profile.Id) };
            if (dialog.ShowDialog(this) == true && MessageBox.Show(this, "Restore this backup as the server's save folder? The current folder will be retained beside it as a before-restore copy.", "Restore backup", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                path = dialog.FileName;
        });
        if (path is not null)
            await Operate("Restoring backup", async p =>
            {
                Model.RequireStopped(p);
                await Task.Run(() => Model.Worlds.Restore(p, path));
            });
    }

    /// <summary>
    /// Imports a copied .fwl (with its .db) into the selected profile after the same two-stage
    /// stopped check used for restore.
    /// </summary>
    private async void ImportWorld_Click(object sender, RoutedEventArgs e)
    {
        string? path = null;
        WithDialog(() =>
        {
            var selected = Model.Selected;
            if (selected is null) return;
            Model.RequireStopped(selected.Profile);
            var dialog = new OpenFileDialog { Filter = "Valheim world metadata (*.fwl)|*.fwl", Title = "Select a copied .fwl with its matching .db (source server must be stopped)" };
            if (dialog.ShowDialog(this) == true) path = dialog.FileName;
        });
        if (path is not null)
            await Operate("Importing world", async p =>
            {
                Model.RequireStopped(p);
                var metadata = await Task.Run(() => WorldFiles.Import(p, path));
                // Settings are saved after the import, so changes the import makes to the stored
                // profile object are persisted.
                Model.Store.Save(Model.Settings);
                Model.Log($"Imported {p.World}. Seed: {metadata.Seed}. Metadata version: {metadata.Version}. Generator: {metadata.GeneratorVersion}.");
            });
    }

    /// <summary>
    /// "client" copies the world into the game client's default save folder; "package" builds a
    /// standalone server ZIP at a chosen path.
    /// </summary>
    private async void ExportWorld_Click(object sender, RoutedEventArgs e)
    {
        var choice = "cancel";
        string? archive = null;
        WithDialog(() =>
        {
            var selected = Model.Selected;
            if (selected is null) return;
            Model.RequireStopped(selected.Profile);
            choice = Dialogs.ExportChoice(this);
            // The client check runs at choice time and again inside the operation, because the
            // game could be launched in between.
            if (choice == "client") RequireClientClosed();
            if (choice == "package")
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save standalone dedicated-server package",
                    Filter = "Dedicated server ZIP (*.zip)|*.zip",
                    FileName = selected.Profile.World + "-server.zip",
                    DefaultExt = ".zip", AddExtension = true, OverwritePrompt = false
                };
                if (dialog.ShowDialog(this) == true) archive = dialog.FileName;
            }
        });
        if (choice == "client")
            await Operate("Exporting world to client", async p =>
            {
                Model.RequireStopped(p); RequireClientClosed();
                var target = await Task.Run(() => WorldFiles.Export(p, ValheimPaths.DefaultSaveRoot));
                Model.Log("World exported to " + target);
            });
        if (archive is not null)
            await Operate("Exporting dedicated-server package", async p =>
            {
                Model.RequireStopped(p);
                // The stored password is unprotected only at export time, to be written into the
                // package.
                var password = WindowsSecrets.Unprotect(p.ProtectedPassword);
                await Task.Run(() => DedicatedServerExport.Create(p, password, archive));
                Model.Log("Dedicated-server package exported to " + archive);
            });
    }

    /// <summary>
    /// Throws if any process named "valheim" is running; the process handles are disposed in the
    /// finally block even when it throws.
    /// </summary>
    private static void RequireClientClosed()
    {
        var processes = Process.GetProcessesByName("valheim");
        try { if (processes.Length != 0) throw new InvalidOperationException("Close the Valheim game client before exporting a world."); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// Shows the metadata fields of any chosen .fwl file without changing a profile.
    /// </summary>
    private void Inspect_Click(object sender, RoutedEventArgs e)
    {
        WithDialog(() =>
        {
            var dialog = new OpenFileDialog { Filter = "Valheim world metadata (*.fwl)|*.fwl" };
            if (dialog.ShowDialog(this) != true) return;
            var metadata = WorldMetadata.Read(dialog.FileName);
            MessageBox.Show(this, $"World: {metadata.Name}\nSeed: {metadata.Seed}\nMetadata version: {metadata.Version}\nGenerator version: {metadata.GeneratorVersion}\nUID: {metadata.Uid}", "World metadata");
        });
    }

    /// <summary>
    /// A null seed (nothing entered or the dialog refused) means no metadata is created.
    /// </summary>
    private async void Seed_Click(object sender, RoutedEventArgs e)
    {
        string? seed = null;
        WithDialog(() =>
        {
            var selected = Model.Selected; if (selected is null) return;
            Model.RequireStopped(selected.Profile);
            seed = Dialogs.AskText(this, "Experimental legacy seed",
                "This creates version 26 metadata with generator version 1 for a NEW world only. It is not verified against the current Valheim release and may generate a different map than today's client. Enter a 1–10 character alphanumeric seed to opt in.",
                selected.Profile.Seed);
        });
        if (seed is not null) await Operate("Creating legacy world metadata", p =>
        {
            // Runs synchronously inside RunAsync, with a final stopped check just before the files
            // are written.
            Model.RequireStopped(p); WorldFiles.CreateLegacy(p, seed); return Task.CompletedTask;
        });
    }

    private void OpenSaves_Click(object sender, RoutedEventArgs e)
    {
        WithDialog(() => { var selected = Model.Selected; if (selected is not null) OpenFolder(selected.Profile.SaveDirectory); });
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        WithDialog(() => { var selected = Model.Selected; if (selected is not null) OpenFolder(Model.Store.BackupDirectory(selected.Profile.Id)); });
    }

    /// <summary>
    /// The folder is created first so the shell open never fails on a missing directory.
    /// </summary>
    private static void OpenFolder(string path) { Directory.CreateDirectory(path); Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }

    /// <summary>
    /// Sets both selectors because the navigation list and the page host are separate controls;
    /// pages used here are 1 (world), 2 (configuration) and 5 (logs).
    /// </summary>
    private void Navigate(int page)
    {
        Navigation.SelectedIndex = page;
        Pages.SelectedIndex = page;
    }

    private async void Navigate_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Pages can still be null when SelectionChanged fires during InitializeComponent.
        if (Pages is null || Navigation.SelectedIndex < 0) return;
        Pages.SelectedIndex = Navigation.SelectedIndex;
        PageHeading.Text = ((ListBoxItem)Navigation.SelectedItem).Content.ToString();
        if (Navigation.SelectedIndex == 2) EnsureEditor();
        // On the world page with no map loaded, a saved world is preferred over a pending preview.
        if (Navigation.SelectedIndex == 1 && mapPanel is null && !Model.Busy && Model.Selected is { } selected)
        {
            if (WorldSeed.Exists(selected.Profile)) await OpenWorldAsync();
            else if (Model.Previews.HasPreview(selected.Profile)) OpenPreview_Click(sender, e);
        }
    }

    /// <summary>
    /// Reuses the profile's draft editor if one exists, otherwise creates and registers one; with
    /// no selection, or an editor already shown, it does nothing.
    /// </summary>
    private void EnsureEditor()
    {
        if (Model.Selected is not { } item || profileEditor is not null) return;
        if (configurationDrafts.TryGetValue(item.Profile.Id, out var draft))
        {
            profileEditor = draft; ConfigurationHost.Content = draft; return;
        }
        profileEditor = new ProfileEditor(item.Profile, Model.Settings.Servers);
        configurationDrafts[item.Profile.Id] = profileEditor;
        var editor = profileEditor;
        editor.Saved += () =>
        {
            // A copy is saved so later edits in the editor do not change the stored profile; the
            // map is cleared and the seed box synced because the seed may have changed.
            try { Model.RequireStopped(editor.Profile); Model.SaveProfile(editor.Profile.Copy()); ClearMap(); Model.Message = "Configuration saved."; SeedInput.Text = editor.Profile.Seed; }
            catch (Exception ex) { Model.Message = ex.Message; }
        };
        ConfigurationHost.Content = editor;
    }

    /// <summary>
    /// Runs on every model change and timer tick, so it must stay cheap and must not assume a
    /// selection exists.
    /// </summary>
    private void RefreshWorkspace()
    {
        if (Pages is null) return;
        var selected = Model.Selected;
        // On a selection switch the old map, editor and seed text belong to another profile, so
        // they are reset; the editor is rebuilt at once if the configuration page is open.
        if (displayedProfile != selected?.Profile.Id)
        {
            displayedProfile = selected?.Profile.Id;
            ClearMap();
            profileEditor = null;
            ConfigurationHost.Content = null;
            SeedInput.Text = selected?.Profile.Seed ?? "";
            if (Navigation.SelectedIndex == 2) EnsureEditor();
        }
        var running = selected is not null && Model.Controller.IsRunning(selected.Profile);
        // A profile counts as installed only when valheim_server.exe exists in its install
        // directory.
        var installed = selected is not null && File.Exists(Path.Combine(selected.Profile.InstallDirectory, "valheim_server.exe"));
        var seeded = selected is not null && WorldSeed.Exists(selected.Profile);
        var previewed = selected is not null && Model.Previews.HasPreview(selected.Profile);
        PrimaryAction.Content = installed ? running ? "Stop server" : "Start server" : "Install server";
        // While a preview is pending the primary action is disabled, unless the server is running,
        // so it can still be stopped.
        PrimaryAction.IsEnabled = Model.CanOperate && (!previewed || running);
        RestartAction.IsEnabled = Model.CanOperate && running;
        DiscoveryHelp.Text = selected is null ? "" : selected.Profile.Public
            ? "Public Steam listing is enabled. Listing visibility and direct-IP connectivity are separate checks."
            : "Unlisted / direct IP: Steam and Valheim's browser may show no name or an unavailable icon even when joining works. The server is intentionally hidden from public listings.";
        ServerState.Text = selected is null ? "Select or create a server to begin." : $"{(running ? "Process running" : "Stopped")} · {selected.ConnectionMode}";
        SeedInput.IsReadOnly = seeded || running;
        GenerateAction.IsEnabled = Model.CanOperate && installed && !seeded && !running;
        OpenPreviewAction.IsEnabled = Model.CanOperate && previewed;
        RefreshWorldAction.IsEnabled = Model.CanOperate && seeded;
        // Seed and preview controls disappear once the world exists, because its seed can no
        // longer change.
        foreach (var button in new[] { GenerateAction, OpenPreviewAction, SaveSeedAction, RandomSeedAction, DiscardPreviewAction })
            button.Visibility = seeded ? Visibility.Collapsed : Visibility.Visible;
        DiscardPreviewAction.IsEnabled = Model.CanOperate && previewed && !running;
        RefreshWorldAction.Visibility = mapPanel is null ? Visibility.Visible : Visibility.Collapsed;
        // Build terrain is offered only while a shown map reports no terrain.
        BuildTerrainAction.Visibility = mapPanel is { HasTerrain: false } ? Visibility.Visible : Visibility.Collapsed;
        SaveSeedAction.IsEnabled = RandomSeedAction.IsEnabled = Model.CanOperate && !seeded && !running;
        ConfigurationHint.Text = running ? "Stop the server to edit its configuration." : "Changes apply the next time the server starts. Save changes before leaving the app.";
        WorldHelp.Text = seeded ? "This world's seed is fixed. Open the saved map to explore it." : "Choose a seed, generate a preview, then select Use this world. Blank seeds are randomized.";
        // The first matching state wins: no selection, not installed, preview pending, unseeded,
        // running, then ready; an installed, stopped server with a pending preview therefore shows
        // "Your preview is ready to review".
        NextStep.Text = selected is null ? "Create your first server" : !installed ? "Install the dedicated server" : previewed ? "Your preview is ready to review" : !seeded ? "Choose and preview your world" : running ? "Your server process is running" : "Ready to start";
        NextHelp.Text = selected is null ? "Choose a name, connection mode and world. Folders and ports get sensible defaults." :
            !installed ? "Install from the shared Steam download cache. Configure SteamCMD in App settings if needed." :
            previewed ? "Explore the map and accept this world before starting." :
            !seeded ? "Explore a seed before your first start, or Start server to generate it directly." :
            running ? "Copy a connection address below to join in Valheim. Reachability depends on your network." : "Start the server when you are ready to play.";
        NextAction.Content = selected is null ? "Add server" : !installed ? "Install server" : previewed ? "Review preview" : !seeded ? "Choose world" : running ? "View logs" : "Start server";
        NextAction.IsEnabled = Model.IsIdle;
        ConfigurationHost.IsEnabled = Model.CanOperate && !running;
        OperationProgress.Visibility = Model.Busy ? Visibility.Visible : Visibility.Collapsed;
        CancelGeneration.Visibility = Model.PreviewGenerating ? Visibility.Visible : Visibility.Collapsed;
        if (mapPanel is not null) mapPanel.IsEnabled = !Model.Busy;
        // Crossplay servers show no local addresses, so the panel is hidden and the list is empty.
        LocalAddressPanel.Visibility = selected?.Profile.Crossplay == true ? Visibility.Collapsed : Visibility.Visible;
        var addresses = selected is null || selected.Profile.Crossplay ? Array.Empty<string>() : LocalConnections.Addresses(selected.Profile.Port).ToArray();
        // The list is replaced only when the addresses change, which keeps the user's choice
        // across ticks; the previous item is reselected, and if it is gone the first address is
        // chosen.
        if (!addresses.SequenceEqual(ConnectionChoices.Items.Cast<string>()))
        {
            var item = ConnectionChoices.SelectedItem;
            ConnectionChoices.ItemsSource = addresses;
            ConnectionChoices.SelectedItem = item;
            if (ConnectionChoices.SelectedIndex < 0) ConnectionChoices.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Uses the same install and running tests as the button label, so the click matches the label
    /// shown.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        var selected = Model.Selected;
        if (selected is null) return;
        if (!File.Exists(Path.Combine(selected.Profile.InstallDirectory, "valheim_server.exe"))) Update_Click(sender, e);
        else if (Model.Controller.IsRunning(selected.Profile)) await Operate("Stopping server gracefully", Model.StopAsync);
        else await Operate("Starting server", Model.StartAsync);
    }

    /// <summary>
    /// Follows the same order as NextStep, so the button performs the step the card describes.
    /// </summary>
    private void NextAction_Click(object sender, RoutedEventArgs e)
    {
        var selected = Model.Selected;
        if (selected is null) { Add_Click(sender, e); return; }
        if (!File.Exists(Path.Combine(selected.Profile.InstallDirectory, "valheim_server.exe"))) { Update_Click(sender, e); return; }
        if (Model.Previews.HasPreview(selected.Profile)) { OpenPreview_Click(sender, e); return; }
        if (!WorldSeed.Exists(selected.Profile)) { Navigate(1); return; }
        if (Model.Controller.IsRunning(selected.Profile)) { Navigate(5); return; }
        Start_Click(sender, e);
    }

    private void CopyAddress_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard, so failures are
            // reported instead of crashing.
            if (ConnectionChoices.SelectedItem is string address) { Clipboard.SetText(address); Model.Message = "Connection address copied."; }
        }
        catch (Exception ex) { Model.Message = "Could not copy address: " + ex.Message; }
    }

    private void WorldPage_Click(object sender, RoutedEventArgs e) => Navigate(1);
    /// <summary>
    /// Navigating to page 2 creates the editor through Navigate_Changed, so section 2 is selected
    /// in the current editor.
    /// </summary>
    private void Schedule_Click(object sender, RoutedEventArgs e) { Navigate(2); profileEditor?.SelectSection(2); }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancel must be decided synchronously, so ConfirmClosingAsync sets e.Cancel before its
        // first await and closes the window itself later.
        _ = ConfirmClosingAsync(e);
    }

    private async Task ConfirmClosingAsync(System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose) return;
        // Closing is refused during an operation or dialog so it cannot interrupt them.
        if (Model.Busy || modal)
        {
            e.Cancel = true;
            Model.Message = "Wait for the current operation before closing.";
            return;
        }
        // Closing is cancelled now and reissued through Close once allowClose is true.
        e.Cancel = true;
        modal = true;
        try
        {
            var running = Model.Settings.Servers.Where(Model.Controller.IsRunning).ToArray();
            if (running.Length == 0) allowClose = true;
            else
            {
                // "keep" closes and leaves the servers running, "stop" stops them first, and any
                // other answer keeps the window open.
                var choice = Dialogs.CloseChoice(this, running.Length);
                if (choice == "keep") allowClose = true;
                if (choice == "stop")
                {
                    await Model.RunAsync("Shutting down servers before closing", async () =>
                    {
                        foreach (var profile in running) await Model.StopAsync(profile);
                    });
                    // The window closes only if every server that was running has actually
                    // stopped.
                    allowClose = running.All(p => !Model.Controller.IsRunning(p));
                }
            }
        }
        catch (Exception ex)
        {
            Model.Message = ex.Message;
        }
        finally
        {
            modal = false;
        }
        // Deferred so Close runs outside the current Closing event; the repeated Closing then
        // passes because allowClose is true.
        if (allowClose) Dispatcher.BeginInvoke(new Action(Close));
    }

    /// <summary>
    /// Five random bytes become ten uppercase hex characters, such as "3FA09C1B7E", which is always
    /// alphanumeric.
    /// </summary>
    private static string RandomSeed() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(5));
    private void RandomSeed_Click(object sender, RoutedEventArgs e)
    {
        // The box is read-only once the world exists or the server runs, so no random seed is
        // offered then.
        if (!SeedInput.IsReadOnly) SeedInput.Text = RandomSeed();
    }

    private void SaveSeed_Click(object sender, RoutedEventArgs e) => SaveSeed();

    /// <summary>
    /// Returns true when the seed may be used: either it was saved, or the box is read-only because
    /// the seed is already fixed; Busy, no selection or a running server return false with the
    /// reason shown.
    /// </summary>
    private bool SaveSeed()
    {
        try
        {
            var selected = Model.Selected;
            if (selected is null || Model.Busy) return false;
            Model.RequireStopped(selected.Profile);
            if (SeedInput.IsReadOnly) return true;
            // The trimmed text is saved on a copy; an empty seed is kept blank so generation can
            // randomize it.
            var profile = selected.Profile.Copy(); profile.Seed = SeedInput.Text.Trim();
            Model.SaveProfile(profile);
            ClearMap();
            // The cached draft still holds the old seed, so it is dropped and rebuilt on the next
            // visit to the configuration page.
            configurationDrafts.Remove(profile.Id);
            profileEditor = null; ConfigurationHost.Content = null;
            Model.Message = "Seed saved. Generate a preview to explore this world.";
            return true;
        }
        catch (Exception ex)
        {
            Model.Message = ex.Message;
            return false;
        }
    }
}
