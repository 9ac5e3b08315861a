/*
 * Holds the application-wide palette. Defaults lists every colour key, presets are built from it
 * by overriding some keys, and Current is the active theme. Apply validates a theme, stores a copy
 * as Current, and publishes each colour as "<key>Brush" and "<key>Color" application resources
 * plus two gradient brushes. It then asks registered map views to refresh. ThemeStore keeps a
 * ThemeConfiguration in themes.json under a given root and validates it on both load and save.
 */
using System; using System.Collections.Generic; using System.IO; using System.Text.Json;
using System.Text.RegularExpressions; using System.Globalization; using System.Linq; using System.Windows; 
using System.Windows.Media;
namespace ValheimManager.Desktop;
public static class Themes
{
  /// <summary>
  /// Defines the complete key set, which Validate requires exactly. These values are also the
  /// "Default" preset.
  /// </summary>
  public static readonly Dictionary<string,string> Defaults=new(){["Background"]="#100D0B",["PanelTop"]="#211811",["PanelMiddle"]="#18120E",["PanelBottom"]="#130F0C",["Text"]="#E8CF94",["Muted"]="#BAA477",["Heading"]="#F0C477",["Button"]="#2C2116",["Border"]="#594323",["Focus"]="#FFD38A",["Accent"]="#E9AD50",["AccentText"]="#271B0D",["Input"]="#15100C",["DropdownText"]="#201810",["TitleShadow"]="#000000",["TextSelection"]="#986623",["Selection"]="#473319",["Danger"]="#F2B6AE",["Error"]="#FFB1A7",["Warning"]="#FFD363",["TitleTop"]="#FFE8A2",["TitleGold"]="#FFDA72",["TitleHighlight"]="#FFF0B0",["TitleMiddle"]="#EBA63D",["TitleOrange"]="#CF602B",["TitleBottom"]="#B83F2C",["MapBackground"]="#100D0B",["MapGrid"]="#594323",["MapFog"]="#B18745",["MapLabel"]="#15100C",["MapText"]="#E8CF94",["MapOutline"]="#000000",["BiomeUnknown"]="#2D2D2D",["BiomeMeadows"]="#7AB546",["BiomeSwamp"]="#CD864D",["BiomeMountains"]="#E0E1E7",["BiomeBlackForest"]="#339C89",["BiomePlains"]="#DEB341",["BiomeAshlands"]="#B0392A",["BiomeDeepNorth"]="#53BED8",["BiomeOcean"]="#191B19",["BiomeMistlands"]="#7A4A9D",["MarkerSpawn"]="#FFE8A2",["MarkerBosses"]="#FF6F63",["MarkerTraders"]="#FFD363",["MarkerForge"]="#FFAA41",["MarkerDungeons"]="#A699FF",["MarkerCamps"]="#68DDC6",["MarkerOther"]="#C4AE8B"};
  public static IReadOnlyList<ThemeDefinition> Presets { get; } = BuildPresets();
  /// <summary>
  /// Each preset starts from Defaults, so keys it does not list keep their default values. For
  /// example, Dark keeps Danger "#F2B6AE".
  /// </summary>
  static IReadOnlyList<ThemeDefinition> BuildPresets() => [Derive("Default"),Derive("Dark",("Background","#101216"),("PanelTop","#22262E"),("PanelMiddle","#1B1F26"),("PanelBottom","#171A20"),("Text","#E6EAF0"),("Muted","#ABB5C5"),("Heading","#D3DFF5"),("Button","#2B3340"),("Border","#526077"),("Focus","#B8D3FF"),("Accent","#8DB9F1"),("AccentText","#101B2A"),("Input","#141820"),("Selection","#34465E"),("TextSelection","#436488"),("MapBackground","#101216"),("MapGrid","#394354"),("MapFog","#454C59"),("MapLabel","#171A20"),("MapText","#E6EAF0"),("BiomeOcean","#19232E")),Derive("Purple",("Background","#170F20"),("PanelTop","#30203E"),("PanelMiddle","#251A32"),("PanelBottom","#201529"),("Text","#EBDDFA"),("Muted","#C1A9D4"),("Heading","#E4BCFF"),("Button","#3E2B50"),("Border","#72518D"),("Focus","#F2D5FF"),("Accent","#C395EB"),("AccentText","#20102D"),("Input","#1C1326"),("Selection","#573769"),("TextSelection","#775192"),("MapBackground","#170F20"),("MapGrid","#4B355D"),("MapFog","#695477"),("MapLabel","#201529"),("MapText","#EBDDFA"),("BiomeOcean","#211A2D")),Derive("Light",("Background","#F4EFE5"),("PanelTop","#E8DDC9"),("PanelMiddle","#EEE5D5"),("PanelBottom","#E2D7C3"),("Text","#34291B"),("Muted","#65553F"),("Heading","#67420E"),("Button","#E3D7C1"),("Border","#998361"),("Focus","#895914"),("Accent","#80500E"),("AccentText","#FFF4DD"),("Input","#FFFCF5"),("Selection","#D9C29A"),("TextSelection","#C3A272"),("Danger","#962E25"),("Error","#A32520"),("Warning","#795000"),("TitleTop","#8B550E"),("TitleGold","#986311"),("TitleHighlight","#B57A18"),("MapBackground","#E8DDC9"),("MapGrid","#998361"),("MapFog","#CFB887"),("MapLabel","#FFF4DD"),("MapText","#34291B"),("BiomeOcean","#849BA2"),("MarkerSpawn","#745113"),("MarkerBosses","#AC3027"),("MarkerTraders","#805500"),("MarkerForge","#935000"),("MarkerDungeons","#6543A5"),("MarkerCamps","#167765"),("MarkerOther","#65553F"))];
  /// <summary>
  /// Copies Defaults before applying changes so the shared dictionary is never modified. A repeated
  /// key in changes keeps its last value.
  /// </summary>
  internal static ThemeDefinition Derive(string name,params (string key,string value)[] changes)
  { var c=new Dictionary<string,string>(Defaults); foreach(var (key,value) in changes) c[key]=value; return new ThemeDefinition(name,c); }
  /// <summary>
  /// Starts as a copy of the Default preset, so Color and Brush work before any Apply.
  /// </summary>
  public static ThemeDefinition Current { get; private set; } = Presets[0].Copy();
  /// <summary>
  /// Map views are held through weak references so registering does not keep them alive. Brushes
  /// are cached per key for the current theme only.
  /// </summary>
  static readonly List<WeakReference<WorldMapView>> maps=[]; static readonly Dictionary<string,SolidColorBrush> brushes=[];
  public static void Register(WorldMapView map) => maps.Add(new(map));
  /// <summary>
  /// Parses the hex string of the current theme on every call; only Brush caches.
  /// </summary>
  public static Color Color(string key) => (Color)ColorConverter.ConvertFromString(Current.Colors[key])!;
  public static SolidColorBrush Brush(string key)
  { if(brushes.TryGetValue(key,out var b)) return b; b=new SolidColorBrush(Color(key)); b.Freeze(); brushes[key]=b; return b; }
  public static void Validate(ThemeDefinition theme)
  {
    // The name must have 1–80 characters and must not be blank.
    if(theme is null || string.IsNullOrWhiteSpace(theme.Name) || theme.Name.Length>80 || theme.Colors is null)
      throw new InvalidDataException("A theme needs a name of 1–80 characters and a color palette.");
    // Equal counts, combined with the per-key check below, rule out unknown keys. A theme with
    // every default key plus one extra fails here.
    if(theme.Colors.Count!=Defaults.Count) throw new InvalidDataException("The theme must contain every supported color and no unknown keys.");
    foreach(var key in Defaults.Keys)
      if(!theme.Colors.TryGetValue(key,out var color) || color is null || !Regex.IsMatch(color,"^#[0-9a-fA-F]{6}$"))
        throw new InvalidDataException($"{key} must use #RRGGBB format, for example #E9AD50.");
  }
  public static void Apply(ThemeDefinition theme)
  {
    // Stores a copy so the caller's dictionary cannot change Current later. The cache is cleared
    // before brushes are rebuilt from the new colours.
    Validate(theme); Current=theme.Copy(); brushes.Clear();
    foreach(var key in Defaults.Keys)
    { Application.Current.Resources[$"{key}Brush"]=Brush(key); Application.Current.Resources[$"{key}Color"]=Color(key); }
    // Gradient returns a frozen brush, so it is cloned to change EndPoint to (1,1), which makes it
    // diagonal, and then frozen again.
    var panel=Gradient(("PanelTop",0),("PanelMiddle",.6),("PanelBottom",1)).Clone(); panel.EndPoint=new(1,1); panel.Freeze(); Application.Current.Resources["PanelBrush"]=panel;
    Application.Current.Resources["TitleGoldBrush"]=Gradient(("TitleTop",0),("TitleGold",.28),("TitleHighlight",.38),("TitleMiddle",.52),("TitleOrange",.80),("TitleBottom",1));
    // Iterates backwards so RemoveAt does not skip entries. Views that have been collected are
    // pruned and the rest refresh.
    for(var i=maps.Count-1;i>=0;i--) if(maps[i].TryGetTarget(out var map)) map.RefreshTheme(); else maps.RemoveAt(i);
  }
  internal static LinearGradientBrush Gradient(params (string key,double offset)[] stops)
  {
    // The default direction is vertical, from top (0,0) to bottom (0,1).
    var gradient=new LinearGradientBrush{StartPoint=new(0,0),EndPoint=new(0,1)};
    foreach(var (key,offset) in stops) gradient.GradientStops.Add(new(Color(key),offset));
    gradient.Freeze(); return gradient;
  }
}
public sealed class ThemeStore
{
  public string Path { get; }
  /// <summary>
  /// The file is always named themes.json directly under root.
  /// </summary>
  public ThemeStore(string root)=>Path=System.IO.Path.Combine(root,"themes.json");
  public ThemeConfiguration Load()
  {
    // A missing file is a normal first run and yields the default configuration rather than an
    // error.
    if(!File.Exists(Path)) return new(1,"Default",[]);
    if(new FileInfo(Path).Length>1_048_576) throw new InvalidDataException("Theme configuration exceeds 1 MB.");
    var configuration=JsonSerializer.Deserialize<ThemeConfiguration>(File.ReadAllText(Path)) ?? throw new InvalidDataException("Theme configuration is empty.");
    Validate(configuration); return configuration;
  }
  public static void Validate(ThemeConfiguration configuration)
  {
    // Only version 1 is accepted, with at most 100 custom themes.
    if(configuration.Version!=1 || configuration.CustomThemes is null || configuration.CustomThemes.Count>100)
      throw new InvalidDataException("Unsupported theme configuration.");
    foreach(var theme in configuration.CustomThemes) Themes.Validate(theme);
    // Names must be unique across presets and custom themes, ignoring case, so a custom "dark"
    // conflicts with the preset "Dark". Selected must match a name exactly, so "dark" is rejected
    // when only "Dark" exists.
    var names=Themes.Presets.Concat(configuration.CustomThemes).Select(x=>x.Name).ToArray();
    if(names.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=names.Length || !names.Contains(configuration.Selected))
      throw new InvalidDataException("Theme names must be unique and the selected theme must exist.");
  }
  /// <summary>
  /// Validates before writing, so an invalid configuration never replaces the file.
  /// </summary>
  public void Save(ThemeConfiguration configuration){ Validate(configuration); ValheimManager.Infrastructure.ProfileStore.AtomicWrite(Path,configuration); }
  public static ThemeDefinition Selected(ThemeConfiguration configuration)
    => Themes.Presets.Concat(configuration.CustomThemes).Single(x=>x.Name==configuration.Selected).Copy();
}
