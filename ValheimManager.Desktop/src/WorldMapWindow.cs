/*
 * Hosts a WorldMapPanel in a dialog window; a choice from the panel is stored in Choice (otherwise
 * "close") and closes the dialog with a true result, and the panel is disposed when the window
 * closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

public partial class WorldMapWindow : Window
{
    public string Choice { get; private set; } = "close";

    public WorldMapWindow(WorldMapData initial, Func<Task<WorldMapData>> refresh, string worldDirectory, bool preview)
    {
        InitializeComponent();
        var panel = new WorldMapPanel(initial, refresh, worldDirectory, preview);
        Content = panel; panel.ChoiceSelected += choice => { Choice = choice; DialogResult = true; };
        Closed += (_, _) => panel.Dispose();
    }
}
