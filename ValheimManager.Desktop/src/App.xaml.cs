using System.Text.Json;
using System.Windows;

namespace ValheimManager.Desktop;

/// <summary>The program's start: the main window with the saved theme applied.</summary>
public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        MainWindow window;
        try { window = new MainWindow(); }
        catch (Exception ex)
        {
            MessageBox.Show("The manager could not load its settings: " + ex.Message, "Valheim Server Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        try { Themes.Apply(ThemeStore.Selected(new ThemeStore(window.Model.Store.Root).Load())); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            Themes.Apply(Themes.Presets[0]);
            window.Model.Message = "Could not apply the saved theme, so the default theme is used. " + ex.Message;
        }
        MainWindow = window;
        window.Show();
    }
}
