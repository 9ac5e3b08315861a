using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValheimManager.Desktop;

/// <summary>A named user-level theme. Values are #RRGGBB and cannot reference code or external files.</summary>
public sealed record ThemeDefinition(string Name, Dictionary<string,string> Colors)
{
    /// <summary>Creates an independent copy before user-editable colours are changed.</summary>
    public ThemeDefinition Copy()=>new(Name,new(Colors));
}

/// <summary>Persisted user theme selection and editable custom palettes.</summary>
public sealed record ThemeConfiguration(int Version,string Selected,List<ThemeDefinition> CustomThemes);
