using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

/// <summary>
/// A world map with its controls: filters, fog and labels, a legend, the list of visible places and
/// the selected place's details. It refreshes when asked and whenever the world's files change.
/// </summary>
public sealed class WorldMapPanel : UserControl, IDisposable
{
    private readonly WorldMapView map = new();
    /// <summary>
    /// The data loader is called for every refresh, whether manual or from the watcher.
    /// </summary>
    private readonly Func<Task<WorldMapData>> refresh;
    private readonly RefreshCoordinator coordinator = new();
    private readonly FileSystemWatcher? watcher;
    private readonly WrapPanel filters = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly StackPanel legend = new();
    private readonly ListBox places = new() { Height = 260, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock details = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private WorldMapData data;
    /// <summary>
    /// Checked before Show, so a refresh that finishes after Dispose never touches the controls.
    /// </summary>
    private bool disposed;

    /// <summary>"accept" (Use this world) or "another" (Try another seed), offered for a preview.</summary>
    public event Action<string>? ChoiceSelected;
    public bool HasTerrain => data.Terrain is not null;

    /// <summary>
    /// worldDirectory is the world path without an extension. For ".../worlds/Home" the watcher
    /// watches ".../worlds" for files matching "Home.*".
    /// </summary>
    public WorldMapPanel(WorldMapData initial, Func<Task<WorldMapData>> refresh, string worldDirectory, bool preview)
    {
        this.refresh = refresh;
        data = initial;
        var actions = new WrapPanel();
        if (preview)
        {
            actions.Children.Add(Action("Use this world", () => ChoiceSelected?.Invoke("accept")));
            actions.Children.Add(Action("Try another seed", () => ChoiceSelected?.Invoke("another")));
        }
        actions.Children.Add(Action("Refresh", RequestRefresh));
        actions.Children.Add(Action("Reset view", map.Reset));
        actions.Children.Add(Toggle("Unexplored fog", map.ShowFog, value => map.ShowFog = value));
        actions.Children.Add(Toggle("Labels", map.ShowLabels, value => map.ShowLabels = value));
        places.SelectionChanged += (_, _) => { if (places.SelectedItem is ListBoxItem { Tag: MapLocation location }) map.FocusLocation(location); };
        map.LocationSelected += location => details.Text = location is null ? "Hover or click a place for details."
            : $"{MapLocationNames.Display(location.Name)} · {location.Category} · x {location.X:0}, z {location.Z:0} · {(location.Generated ? "generated" : "not generated yet")}";
        var side = new StackPanel { Width = 230, Margin = new Thickness(8, 0, 0, 0) };
        side.Children.Add(legend);
        side.Children.Add(places);
        var sidebar = new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var top = new StackPanel { Children = { actions, filters } };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(details, Dock.Bottom); DockPanel.SetDock(sidebar, Dock.Right);
        Content = new DockPanel { Children = { top, details, sidebar, map } };
        Show(initial);
        // The server rewrites the world's files when it saves, so the map follows each save.
        if (Directory.Exists(System.IO.Path.GetDirectoryName(worldDirectory)))
        {
            watcher = new FileSystemWatcher(System.IO.Path.GetDirectoryName(worldDirectory)!, System.IO.Path.GetFileName(worldDirectory) + ".*") { NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName };
            // Watcher events arrive off the UI thread. BeginInvoke moves each request onto the
            // Dispatcher.
            watcher.Changed += (_, _) => Dispatcher.BeginInvoke(RequestRefresh);
            watcher.Created += (_, _) => Dispatcher.BeginInvoke(RequestRefresh);
            watcher.Renamed += (_, _) => Dispatcher.BeginInvoke(RequestRefresh);
            // Raising is enabled only after all three handlers are attached.
            watcher.EnableRaisingEvents = true;
        }
    }

    /// <summary>
    /// A refresh already running still completes, but its result is dropped.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        watcher?.Dispose();
    }

    /// <summary>Overlapping requests share one refresh; a failed read leaves the current map and says why.</summary>
    private async void RequestRefresh()
    {
        // Show goes through the Dispatcher because the code after refresh may resume off the UI
        // thread.
        try { await coordinator.RequestAsync(async () => { var next = await refresh(); await Dispatcher.InvokeAsync(() => { if (!disposed) Show(next); }); }); }
        catch (Exception ex) { details.Text = "Could not refresh the map: " + ex.Message; }
    }

    private void Show(WorldMapData next)
    {
        data = next;
        map.SetData(next);
        // Filters are rebuilt on every Show because the per-type boxes depend on the locations in
        // the new snapshot.
        filters.Children.Clear();
        // These three categories get one box per type from AddTypes instead of a single layer box.
        foreach (var layer in WorldMapView.MarkerKeys.Keys.Where(x => x is not ("Dungeons" or "Camps" or "Other")))
            filters.Children.Add(Toggle(layer, map.Layers.Contains(layer), value => Set(map.Layers, layer, value)));
        AddTypes("Dungeons", map.DungeonTypes, MapLocationNames.Display);
        AddTypes("Camps", map.CampTypes, MapLocationNames.Display);
        AddTypes("Other", map.OtherTypes, MapLocationGroups.Other);
        legend.Children.Clear();
        legend.Children.Add(new TextBlock { Text = $"Seed {next.Snapshot.Metadata.Seed} · build {next.Snapshot.Build}", FontWeight = FontWeights.SemiBold });
        // Biome swatches are listed only when the data has terrain.
        foreach (var (name, color) in WorldMapView.MarkerColors.Select(x => (x.Key, x.Value)).Concat(HasTerrain ? WorldMapView.BiomeColors : []))
            legend.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { new Rectangle { Width = 12, Height = 12, Fill = new SolidColorBrush(color), Margin = new Thickness(0, 2, 6, 2) }, new TextBlock { Text = name } } });
        UpdatePlaces();
    }

    /// <summary>A check box per type of the category that the snapshot holds, filtering through the view's set.</summary>
    private void AddTypes(string category, HashSet<string> set, Func<string, string> type)
    {
        var types = data.Snapshot.Locations.Where(x => x.Category == category).Select(x => type(x.Name)).Distinct().Order().ToArray();
        // A category with no locations gets neither a heading nor boxes.
        if (types.Length == 0) return;
        filters.Children.Add(new TextBlock { Text = category + ":", Margin = new Thickness(12, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
        foreach (var name in types) filters.Children.Add(Toggle(name, set.Contains(name), value => Set(set, name, value)));
    }

    private void Set(HashSet<string> set, string name, bool value)
    {
        if (value) set.Add(name); else set.Remove(name);
        // This only redraws the map. Toggle refreshes the places list after it.
        map.InvalidateVisual();
    }

    /// <summary>The visible places, by name; choosing one centres the map on it.</summary>
    private void UpdatePlaces() => places.ItemsSource = data.Snapshot.Locations.Where(map.IsLocationVisible)
        .OrderBy(x => MapLocationNames.Display(x.Name)).Select(x => new ListBoxItem { Content = MapLocationNames.Display(x.Name), Tag = x }).ToArray();

    private CheckBox Toggle(string label, bool value, Action<bool> changed)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // Click fires only on user input, so setting IsChecked at creation runs no handler.
        box.Click += (_, _) => { changed(box.IsChecked == true); UpdatePlaces(); };
        return box;
    }

    private static Button Action(string label, Action click)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 6, 0) };
        button.Click += (_, _) => click();
        return button;
    }
}
