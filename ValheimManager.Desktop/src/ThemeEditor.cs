/*
 * Builds a settings panel where the user picks a preset or custom theme, edits every palette
 * colour as #RRGGBB text, previews it, saves it to themes.json through ThemeStore, and imports or
 * exports one theme as JSON. The constructor loads the stored configuration, lists presets
 * followed by custom themes, and creates one text field per key of Themes.Defaults, grouped into
 * expanders by key prefix. Choosing a theme copies its name and colours into the fields, and Read
 * turns the fields back into a validated ThemeDefinition that Preview, Save and Export share. The
 * theme active at construction, or the one last saved, is kept so EndPreview can restore it.
 */
using Microsoft.Win32;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

/// <summary>Editable, validated theme controls with live preview and local import/export.</summary>
public sealed class ThemeEditor : StackPanel
{
    private readonly ThemeStore store;
    private ThemeConfiguration configuration;
    /// <summary>
    /// Restore point for EndPreview. It starts as the theme active when the editor was built and is
    /// replaced after each successful save, so only unsaved previews are undone.
    /// </summary>
    private ThemeDefinition saved;
    private readonly ComboBox choices = new() { DisplayMemberPath = nameof(ThemeDefinition.Name) };
    private readonly TextBox name = new();
    private readonly TextBlock message = new() { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,8,0,12) };
    /// <summary>
    /// One text box per key of Themes.Defaults. Fill and Read iterate it, so its keys decide which
    /// colours an edited theme carries.
    /// </summary>
    private readonly Dictionary<string,TextBox> fields = [];

    public ThemeEditor(string root)
    {
        // Taken before any preview runs, and copied so that later Apply calls cannot change the
        // restore point.
        saved = Themes.Current.Copy();
        store = new(root);
        AutomationProperties.SetName(name,"Theme name");
        AutomationProperties.SetName(choices,"Theme preset");
        // If reading fails, an in-memory default configuration is used instead. The file on disk
        // is only replaced when a save writes a new configuration.
        try { configuration = store.Load(); }
        catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            configuration=new(1,"Default",[]);
            message.Text="Could not read themes.json. The file is kept until you explicitly save a theme. "+ex.Message;
        }
        Children.Add(new TextBlock { Text="Theme", FontWeight=FontWeights.SemiBold });
        // Assigned as an array because the selection code later casts ItemsSource back to
        // ThemeDefinition[].
        Children.Add(choices); choices.ItemsSource=Themes.Presets.Concat(configuration.CustomThemes).ToArray();
        Children.Add(new TextBlock { Text="Theme name · use a new name to save a custom palette" });
        Children.Add(name);
        WrapPanel actions=new(); Children.Add(actions);
        // Applies the edited colours without saving. Invalid input makes Read throw, and AddAction
        // shows that error in the message text.
        AddAction("Preview",()=>Themes.Apply(Read()),actions);
        AddAction("Save & apply theme",SaveTheme,actions);
        AddAction("Import JSON…",Import,actions);
        AddAction("Export JSON…",Export,actions);
        Children.Add(message);
        Children.Add(new TextBlock { Text="Enter colors as #RRGGBB. Presets stay unchanged; give edited colors a custom name. Preview is undone when settings closes unless you save the theme.", Margin=new Thickness(0,0,0,12) });
        // Each key's prefix picks its expander. For example TitleTop goes to "Title gradient",
        // BiomeSwamp to "Biomes", MarkerForge to "Map points", MapFog to "Map and fog", and Accent
        // to "Application". Groups appear in the order their first key appears in Defaults.
        foreach(var group in Themes.Defaults.Keys.GroupBy(key=>key.StartsWith("Title",StringComparison.Ordinal)?"Title gradient":key.StartsWith("Biome",StringComparison.Ordinal)?"Biomes":key.StartsWith("Marker",StringComparison.Ordinal)?"Map points":key.StartsWith("Map",StringComparison.Ordinal)?"Map and fog":"Application"))
        {
            StackPanel panel=new(); Children.Add(new Expander
            {
                Header=group.Key,
                Content=panel,
                IsExpanded=group.Key=="Application",
                Margin=new(0,0,0,12)
            });
            foreach(string key in group)
            {
                DockPanel row=new(); panel.Children.Add(row);
                // MaxLength 7 is exactly the length of "#RRGGBB".
                TextBox field=new(){Width=110,Margin=new Thickness(8,3,0,3),MaxLength=7};
                fields[key]=field;
                // Splits camel case for screen readers, so "PanelTop" is announced as "Panel Top
                // color".
                AutomationProperties.SetName(field,System.Text.RegularExpressions.Regex.Replace(key,"([a-z])([A-Z])","$1 $2")+" color");
                DockPanel.SetDock(field,Dock.Right); row.Children.Add(field);
                Border swatch=new(){Width=26,Height=26,Margin=new(8,0,0,0),BorderThickness=new(1)}; swatch.SetResourceReference(Border.BorderBrushProperty,"BorderBrush");
                DockPanel.SetDock(swatch,Dock.Right);row.Children.Add(swatch);
                row.Children.Add(new TextBlock{Text=System.Text.RegularExpressions.Regex.Replace(key,"([a-z])([A-Z])","$1 $2"),VerticalAlignment=VerticalAlignment.Center});
                // The swatch shows a colour only when the text fully matches #RRGGBB. Partly typed
                // values leave it transparent and never reach ColorConverter.
                field.TextChanged+=(_,_)=>swatch.Background=System.Text.RegularExpressions.Regex.IsMatch(field.Text,"^#[0-9a-fA-F]{6}$")?new SolidColorBrush((Color)ColorConverter.ConvertFromString(field.Text)):Brushes.Transparent;
            }
        }
        Children.Add(new TextBlock { Text="Saved in "+store.Path,TextWrapping=TextWrapping.Wrap });
        // Subscribed before the initial selection is set, so that selection already fills the
        // fields.
        choices.SelectionChanged+=(_,_)=>{ if(choices.SelectedItem is ThemeDefinition theme) Fill(theme); };
        // The stored name is compared case-sensitively. If no entry matches, the first preset is
        // selected.
        choices.SelectedItem=((ThemeDefinition[])choices.ItemsSource).FirstOrDefault(x=>x.Name==configuration.Selected)??Themes.Presets[0];
    }
    private void AddAction(string label,Action action,Panel parent)
    {
        Button button=new() { Content=label }; parent.Children.Add(button);
        // Only the listed exception types are turned into a message under the buttons. Any other
        // exception propagates out of the click handler.
        button.Click+=(_,_)=>{ try { action(); } catch(Exception ex) when(ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or ArgumentException) { message.Text=ex.Message; }};
    }
    private void Fill(ThemeDefinition theme)
    {
        // Indexes theme.Colors for every field key, so the theme must contain every key. Presets,
        // validated custom themes and imported themes all do.
        name.Text=theme.Name; foreach(var (key,box) in fields) box.Text=theme.Colors[key];
    }
    private ThemeDefinition Read()
    {
        // Trims and upper-cases each value, so " #e9ad50" becomes "#E9AD50" before validation.
        var theme=new ThemeDefinition(name.Text.Trim(),fields.ToDictionary(x=>x.Key,x=>x.Value.Text.Trim().ToUpperInvariant()));
        Themes.Validate(theme); return theme;
    }
    private void SaveTheme()
    {
        var theme=Read();
        var preset=Themes.Presets.FirstOrDefault(x=>x.Name.Equals(theme.Name,StringComparison.OrdinalIgnoreCase));
        // A name matching a preset in any letter case is accepted only if every colour equals that
        // preset's colour.
        if(preset!=null && preset.Colors.Any(x=>!theme.Colors[x.Key].Equals(x.Value,StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Give your edited palette a custom name before saving. Built-in presets cannot be overwritten.");
        // Saving an unchanged preset selects the preset itself, with its exact name. For example,
        // typing "dark" with the Dark colours stores "Dark" as the selection and adds no custom
        // entry.
        if(preset!=null) theme=preset.Copy();
        // Removes any custom theme with the same name, ignoring case, so a save replaces it
        // instead of adding a duplicate.
        var customs=configuration.CustomThemes.Where(x=>!x.Name.Equals(theme.Name,StringComparison.OrdinalIgnoreCase)).ToList();
        if(preset==null) customs.Add(theme.Copy());
        // store.Save validates and writes before the field is reassigned, so a failed write leaves
        // the in-memory configuration unchanged.
        var next=new ThemeConfiguration(1,theme.Name,customs); store.Save(next); configuration=next;
        Themes.Apply(theme); saved=theme.Copy();
        // Rebuilding the list and reselecting fires SelectionChanged, which refills the fields
        // with the saved values.
        choices.ItemsSource=Themes.Presets.Concat(customs).ToArray(); choices.SelectedItem=((ThemeDefinition[])choices.ItemsSource).Single(x=>x.Name==theme.Name);
        message.Text="Theme saved and applied.";
    }
    private void Import()
    {
        OpenFileDialog dialog=new() { Filter="Theme JSON|*.json",Title="Import a theme" };
        if(dialog.ShowDialog(Window.GetWindow(this))!=true) return;
        // The 1 MB limit is checked before the file is read.
        if(new FileInfo(dialog.FileName).Length>1048576) throw new InvalidDataException("Theme file exceeds 1 MB.");
        var imported=JsonSerializer.Deserialize<ThemeDefinition>(File.ReadAllText(dialog.FileName))??throw new InvalidDataException("Theme file is empty.");
        // Clearing the selection detaches the imported values from any list entry; the handler
        // ignores the null selection. The imported theme fills the fields but is not applied or
        // saved.
        Themes.Validate(imported); choices.SelectedItem=null; Fill(imported); message.Text="Imported for editing. Preview or save to apply.";
    }
    private void Export()
    {
        // Read runs first, so invalid fields abort the export before the save dialog opens.
        var theme=Read(); SaveFileDialog dialog=new() { Filter="Theme JSON|*.json",FileName="theme.json",Title="Export theme",AddExtension=true };
        if(dialog.ShowDialog(Window.GetWindow(this))==true){ ProfileStore.AtomicWrite(dialog.FileName,theme); message.Text="Theme exported."; }
    }
    /// <summary>Restores the theme that was active when the settings dialog opened.</summary>
    public void EndPreview() => Themes.Apply(saved);
}
