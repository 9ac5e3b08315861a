/*
 * Loads a copy of a server profile into WPF form controls, keeps the seed box in step with whether
 * the chosen world already exists on disk, and on save writes the controls back into that copy,
 * validates it against the other profiles and raises Saved. In wizard mode the same control walks
 * through three steps with Back and Next, hiding the third tab and showing a review tab.
 * ProfileWindow hosts the editor, shows an optional import notice and sets a true dialog result
 * when Saved fires. Callers read the edited copy through Profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Security.Cryptography;
using System.Windows.Controls;
using Microsoft.Win32;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

public partial class ProfileEditor : UserControl
{
    private readonly bool wizard;
    private readonly IEnumerable<ServerProfile> others;
    /// <summary>
    /// Maps each modifier key to its combo box so Save_Click can rebuild Profile.Modifiers from the
    /// current selections.
    /// </summary>
    private readonly Dictionary<string, ComboBox> modifierControls = new();
    /// <summary>
    /// Wizard position from 0 to 2; Back and Next clamp it to that range.
    /// </summary>
    private int step;
    public ServerProfile Profile { get; }
    public event Action? Saved;

    public ProfileEditor(ServerProfile profile, IEnumerable<ServerProfile> others, bool wizard = false)
    {
        InitializeComponent();
        this.wizard = wizard;
        Profile = profile.Copy();
        this.others = others;
        ServerName.Text = Profile.Name;
        WorldName.Text = Profile.World;
        ServerPassword.Password = WindowsSecrets.Unprotect(Profile.ProtectedPassword);
        Port.Text = Profile.Port.ToString();
        // The index packs two flags: crossplay adds 2 and not public adds 1, so a crossplay
        // private server is 3. Save_Click decodes it with % 2 and >= 2.
        ConnectionMode.SelectedIndex = (Profile.Crossplay ? 2 : 0) + (Profile.Public ? 0 : 1);
        InstallPath.Text = Profile.InstallDirectory;
        SavePath.Text = Profile.SaveDirectory;
        WorldSeedInput.Text = Profile.Seed;
        // Editing the world name or save folder re-checks whether the world exists, which locks or
        // unlocks the seed box.
        WorldName.TextChanged += (_, _) => RefreshSeed();
        SavePath.TextChanged += (_, _) => RefreshSeed();
        RefreshSeed();
        ManageRules.IsChecked = Profile.ManageModifiers;
        // "Keep saved preset" is a sentinel entry; Save_Click compares against the same string to
        // decide ApplyPreset.
        Preset.ItemsSource = new[] { "Keep saved preset" }.Concat(ServerRules.Presets).ToArray();
        Preset.SelectedItem = Profile.ApplyPreset ? Profile.Preset : "Keep saved preset";
        foreach (var modifier in ServerRules.ModifierValues)
        {
            Modifiers.Children.Add(new TextBlock { Text = modifier.Key == "DeathPenalty" ? "Death penalty" : modifier.Key });
            // A modifier the profile has no entry for is shown as "Default".
            var combo = new ComboBox { ItemsSource = modifier.Value, SelectedItem = Profile.Modifiers.GetValueOrDefault(modifier.Key, "Default") };
            System.Windows.Automation.AutomationProperties.SetName(combo, modifier.Key);
            modifierControls.Add(modifier.Key, combo);
            Modifiers.Children.Add(combo);
        }
        NoBuildCost.IsChecked = Profile.Keys.Contains("nobuildcost");
        PlayerEvents.IsChecked = Profile.Keys.Contains("playerevents");
        PassiveMobs.IsChecked = Profile.Keys.Contains("passivemobs");
        NoMap.IsChecked = Profile.Keys.Contains("nomap");
        if (wizard)
        {
            ((TabItem)Sections.Items[2]).Visibility = Visibility.Collapsed;
            EditorHeading.Text = "Create a server";
            ReviewTab.Visibility = Visibility.Visible;
            UpdateStep();
        }
        Frequency.ItemsSource = Enum.GetValues<CheckFrequency>();
        Frequency.SelectedItem = Profile.UpdateFrequency;
        AutoUpdate.IsChecked = Profile.AutoUpdate;
    }

    private void BrowseInstall_Click(object sender, RoutedEventArgs e) => Browse(InstallPath);

    private void RandomizeSeed_Click(object sender, RoutedEventArgs e)
    {
        // Five random bytes give a 10-character uppercase hex seed. It only applies while the box
        // is editable, that is, while the world does not exist yet.
        if (!WorldSeedInput.IsReadOnly) WorldSeedInput.Text = Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
    }

    private void RefreshSeed()
    {
        try
        {
            var current = Profile.Copy(); current.World = WorldName.Text.Trim(); current.SaveDirectory = SavePath.Text.Trim();
            // Leaves the seed state unchanged until the save folder is an absolute path and the
            // world name is a plain file name, so the existence check only runs on a usable path.
            if (!Path.IsPathFullyQualified(current.SaveDirectory) || current.World.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || current.World is "" or "." or "..") return;
            var exists = WorldSeed.Exists(current);
            // When the world no longer exists but the box was locked, the profile's own seed
            // replaces the one read from the old world.
            if (!exists && WorldSeedInput.IsReadOnly) WorldSeedInput.Text = Profile.Seed;
            WorldSeedInput.IsReadOnly = exists; RandomizeSeed.IsEnabled = !exists;
            if (exists)
            {
                // ReadLegacy can return null; then the profile seed is shown and the help text
                // says the saved seed is unavailable.
                var legacy = WorldSeed.ReadLegacy(current);
                WorldSeedInput.Text = legacy ?? Profile.Seed;
                SeedHelp.Text = $"This world already exists. Its seed cannot be changed here. Saved seed: {legacy ?? "unavailable"}.";
            }
            else SeedHelp.Text = "Save the profile, install the server, then choose Generate preview on the World page to inspect the seed before using it. Leave blank for random generation. Existing worlds are never reseeded.";
        }
        catch (Exception ex)
        {
            // Any failure in the check locks the seed box and shows the exception message as help.
            WorldSeedInput.IsReadOnly = true;
            SeedHelp.Text = ex.Message;
        }
    }

    private void BrowseSave_Click(object sender, RoutedEventArgs e) => Browse(SavePath);

    private void Browse(TextBox box)
    {
        var dialog = new OpenFolderDialog { Title = "Choose folder" };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) box.Text = dialog.FolderName;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Profile.Name = ServerName.Text.Trim();
            Profile.World = WorldName.Text.Trim();
            // A non-numeric port throws, and the catch below shows the message instead of raising
            // Saved.
            if (!int.TryParse(Port.Text, out int port)) throw new InvalidOperationException("Enter a numeric port.");
            Profile.Port = port;
            Profile.Public = ConnectionMode.SelectedIndex % 2 == 0;
            Profile.Crossplay = ConnectionMode.SelectedIndex >= 2;
            Profile.InstallDirectory = InstallPath.Text.Trim();
            Profile.SaveDirectory = SavePath.Text.Trim();
            // A read-only box means the world exists, so the stored seed is kept instead of the
            // text shown from the world.
            var seed = WorldSeedInput.IsReadOnly ? Profile.Seed : WorldSeedInput.Text.Trim();
            // Checks again with the updated paths, since the world may have been created after the
            // seed box was last refreshed.
            if (seed != Profile.Seed && WorldSeed.Exists(Profile)) throw new InvalidOperationException("A seed can only be selected before the world exists.");
            Profile.Seed = seed;
            Profile.ManageModifiers = ManageRules.IsChecked == true;
            Profile.ApplyPreset = (string?)Preset.SelectedItem != "Keep saved preset";
            if (Profile.ApplyPreset) Profile.Preset = (string)Preset.SelectedItem;
            Profile.Modifiers = modifierControls.ToDictionary(x => x.Key, x => (string)x.Value.SelectedItem!);
            // Keys are rebuilt from scratch, so clearing a checkbox removes its key.
            Profile.Keys = [];
            if (NoBuildCost.IsChecked == true) Profile.Keys.Add("nobuildcost");
            if (PlayerEvents.IsChecked == true) Profile.Keys.Add("playerevents");
            if (PassiveMobs.IsChecked == true) Profile.Keys.Add("passivemobs");
            if (NoMap.IsChecked == true) Profile.Keys.Add("nomap");
            Profile.UpdateFrequency = (CheckFrequency)Frequency.SelectedItem;
            Profile.AutoUpdate = AutoUpdate.IsChecked == true;
            ServerRules.Validate(Profile, others);
            // The return value is unused here; only whether it throws affects this method.
            ServerRules.Arguments(Profile, ServerPassword.Password, "server.log");
            WorldFiles.RejectLinks(Profile.SaveDirectory);
            WorldFiles.RejectLinks(Profile.InstallDirectory);
            // The password is protected only after every check has passed, just before Saved is
            // raised.
            Profile.ProtectedPassword = WindowsSecrets.Protect(ServerPassword.Password);
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            // A failed wizard save returns to the first step.
            if (wizard) { step = 0; UpdateStep(); }
        }
    }
    public void SelectSection(int index) => Sections.SelectedIndex = index;

    private void Back_Click(object sender, RoutedEventArgs e) { step = Math.Max(0, step - 1); UpdateStep(); }
    private void Next_Click(object sender, RoutedEventArgs e) { step = Math.Min(2, step + 1); UpdateStep(); }
    private void UpdateStep()
    {
        // Step 0 shows tab 0, step 1 tab 1 and step 2 the review tab at index 3.
        Sections.SelectedIndex = step == 2 ? 3 : step;
        // Only the current tab is enabled, so tab headers cannot be used to skip steps.
        foreach (TabItem item in Sections.Items) item.IsEnabled = Sections.Items.IndexOf(item) == Sections.SelectedIndex;
        BackButton.Visibility = step > 0 ? Visibility.Visible : Visibility.Collapsed;
        NextButton.Visibility = step < 2 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Content = "Create server";
        EditorHeading.Text = $"Create a server · Step {step + 1} of 3";
        // The review is rebuilt from the controls on every step change; an empty seed reads
        // "Random".
        ReviewText.Text = $"Server: {ServerName.Text}\nWorld: {WorldName.Text}\nSeed: {(WorldSeedInput.Text.Length == 0 ? "Random" : WorldSeedInput.Text)}\nConnection: {((ComboBoxItem)ConnectionMode.SelectedItem).Content}\nPort: {Port.Text}\n\nInstallation: {InstallPath.Text}\nSaves: {SavePath.Text}\n\nAfter creating the profile, install the server and preview your world.";
    }
}

public partial class ProfileWindow : Window
{
    private readonly ProfileEditor editor;
    public ServerProfile Profile => editor.Profile;
    public ProfileWindow(ServerProfile profile, IEnumerable<ServerProfile> others, bool wizard = false, string? importNotice = null)
    {
        InitializeComponent();
        editor = new ProfileEditor(profile, others, wizard);
        Content = editor;
        if (!string.IsNullOrEmpty(importNotice))
        {
            // Found by name in the editor's own XAML namescope.
            var notice = (TextBlock)editor.FindName("ImportNotice");
            notice.Text = importNotice;
            notice.Visibility = Visibility.Visible;
        }
        // Setting DialogResult to true closes a window opened with ShowDialog and reports success
        // to its caller.
        editor.Saved += () => DialogResult = true;
    }
}
