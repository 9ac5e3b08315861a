/*
 * Draws a zoomable, pannable world map: a biome terrain bitmap, a coordinate grid, an optional fog
 * overlay built from the snapshot's generated zones, then location markers and non-overlapping
 * labels. SetData stores a snapshot and rebuilds the terrain and fog bitmaps. RefreshTheme
 * rebuilds both after a theme change, because their colors are baked into pixels. Drawing, hit
 * testing and focusing all go through Project, which turns world X/Z into screen points using the
 * shared zoom and pan, and through IsLocationVisible, which applies the fog and layer filters.
 * Mouse handlers change pan, zoom, hovered and selected, and raise LocationSelected when a click
 * or a filter change alters the selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Desktop;

/// <summary>Paletted world backdrop plus snapshot-derived markers and labels.</summary>
public sealed class WorldMapView : FrameworkElement
{
    private WorldMapData? data;
    private BitmapSource? terrain;
    private BitmapSource? fog;
    /// <summary>
    /// Alpha bytes for the fog overlay, which RenderFog lays out as a 385-pixel-square bitmap;
    /// while it is empty, RenderFog builds nothing.
    /// </summary>
    private byte[] fogAlpha = Array.Empty<byte>();
    private bool showFog = false; private double zoom = 1;
    private bool showLabels = true;
    /// <summary>
    /// Categories drawn by default; Dungeons, Camps and Other are filtered by the per-type sets
    /// below, which start empty, so those categories stay hidden until entries are added.
    /// </summary>
    public HashSet<string> Layers { get; } = new(["Spawn", "Bosses", "Traders / NPCs", "Forge of Potential"]);
    public HashSet<string> OtherTypes { get; } = [];
    public HashSet<string> DungeonTypes { get; } = [];
    public HashSet<string> CampTypes { get; } = [];


    public WorldMapView()
    {
        // Nearest-neighbor scaling keeps each raster cell a hard-edged block when the small
        // terrain and fog bitmaps are stretched across the view.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        Themes.Register(this);
    }
    /// <summary>Controls memory visibility computed from the server’s actual generated-zone list.</summary>
    public bool ShowFog { get => showFog; set { showFog = value; if (hovered is { } h && !IsLocationVisible(h)) hovered = null; if (selected is { } s && !IsLocationVisible(s)) { selected = null; LocationSelected?.Invoke(null); } InvalidateVisual(); } }
    public bool ShowLabels { get => showLabels; set { showLabels = value; InvalidateVisual(); } }
    /// <summary>
    /// Other is matched by group name, Dungeons and Camps by display name, and any other category
    /// must be in Layers; the generated-zone test applies only while ShowFog is on.
    /// </summary>
    public bool IsLocationVisible(MapLocation location) => (!ShowFog || GeneratedZoneCoverage.IsGenerated(fogAlpha, location.X, location.Z)) && (location.Category switch { "Other" => OtherTypes.Contains(MapLocationGroups.Other(location.Name)), "Dungeons" => DungeonTypes.Contains(MapLocationNames.Display(location.Name)), "Camps" => CampTypes.Contains(MapLocationNames.Display(location.Name)), _ => Layers.Contains(location.Category) });
    public event Action<MapLocation?>? LocationSelected;
    private MapLocation? hovered, selected; private Vector pan; private Point? dragging; private Point dragOrigin; private bool moved;

    // Valheim map is 384 zones at 64 m, centered on the world origin.
    private double Scale => Math.Min(ActualWidth, ActualHeight) / (384d * 64d) * zoom;
    /// <summary>
    /// Z is subtracted because screen Y grows downward while world Z points north; pan is an offset
    /// in screen pixels from the view center.
    /// </summary>
    private Point Project(float x, float z) => new(ActualWidth / 2 + pan.X + x * Scale, ActualHeight / 2 + pan.Y - z * Scale);

    public void SetData(WorldMapData value)
    {
        // Hovered and selected refer to the previous snapshot, so both are cleared and listeners
        // are told nothing is selected.
        data = value; hovered = selected = null;
        terrain = value.Terrain is { } t ? RenderTerrain(t) : null;
        LocationSelected?.Invoke(null);
        fogAlpha = GeneratedZoneCoverage.CreateFogAlpha(value.Snapshot.GeneratedZones);
        RenderFog(); InvalidateVisual();
    }
    public void RefreshTheme() { terrain = data?.Terrain is { } t ? RenderTerrain(t) : null; RenderFog(); InvalidateVisual(); }
    private void RenderFog()
    {
        var alpha = fogAlpha; if (alpha.Length == 0) return;
        var tone = Themes.Color("MapFog"); var pixels = new byte[alpha.Length * 4];
        for (var i = 0; i < alpha.Length; i++) { pixels[i * 4] = tone.B; pixels[i * 4 + 1] = tone.G; pixels[i * 4 + 2] = tone.R; pixels[i * 4 + 3] = alpha[i]; }
        // Frozen so the bitmap is immutable and cheap for WPF to draw on every render.
        fog = BitmapSource.Create(385, 385, 96, 96, PixelFormats.Bgra32, null, pixels, 385 * 4); fog.Freeze(); InvalidateVisual();
    }
    /// <summary>Restores the default whole-world framing and clears drag offsets.</summary>
    public void Reset() { zoom = 1; pan = default; InvalidateVisual(); }
    public void FocusLocation(MapLocation location)
    {
        if (!IsLocationVisible(location)) return;
        // Zoom is raised before pan is computed because pan depends on Scale.
        zoom = Math.Max(zoom, 4);
        // Negating the scaled position projects the location onto the view center; for example, X
        // = 1000 at Scale 0.1 gives pan.X = -100, cancelling the +100 offset in Project.
        pan = new(-location.X * Scale, location.Z * Scale);
        selected = location; hovered = null;
        LocationSelected?.Invoke(location); InvalidateVisual();
    }

    /// <summary>Theme-owned marker colors; geometry remains icon-free for clarity and performance.</summary>
    public static readonly Dictionary<string, string> MarkerKeys = new()
    {
        ["Spawn"] = "MarkerSpawn", ["Bosses"] = "MarkerBosses", ["Traders / NPCs"] = "MarkerTraders", ["Forge of Potential"] = "MarkerForge",
        ["Dungeons"] = "MarkerDungeons", ["Camps"] = "MarkerCamps", ["Other"] = "MarkerOther"
    };
    /// <summary>
    /// Rebuilt from the current theme on each access, so callers see theme changes.
    /// </summary>
    public static Dictionary<string, Color> MarkerColors => MarkerKeys.ToDictionary(x => x.Key, x => Themes.Color(x.Value));

    public static readonly (string Name, string Key)[] BiomeKeys =
    {
        ("Unknown", "BiomeUnknown"), ("Meadows", "BiomeMeadows"), ("Swamp", "BiomeSwamp"), ("Mountains", "BiomeMountains"), ("Black Forest", "BiomeBlackForest"),
        ("Plains", "BiomePlains"), ("Ashlands", "BiomeAshlands"), ("Deep North", "BiomeDeepNorth"), ("Ocean", "BiomeOcean"), ("Mistlands", "BiomeMistlands")
    };
    /// <summary>
    /// Order matters: RenderTerrain uses each raster biome byte as an index here, and index 8
    /// (Ocean) for water.
    /// </summary>
    public static (string Name, Color Color)[] BiomeColors => BiomeKeys.Select(x => (x.Name, Themes.Color(x.Key))).ToArray();
    private static BitmapSource RenderTerrain(BiomeRaster raster)
    {
        var biomes = BiomeColors;
        var size = raster.Size; const int pixelScale = 1; var output = size * pixelScale;
        var pixels = new byte[output * output * 4];
        for (var py = 0; py < output; py++)
        for (var px = 0; px < output; px++)
        {
            // Output rows are read bottom-up from the raster so north ends up at the top of the
            // image.
            var src = (size - 1 - py / pixelScale) * size + px / pixelScale;
            // Heights below 30 are drawn as ocean whatever the stored biome.
            var height = raster.Heights[src]; var c = height < 30f ? biomes[8].Color : biomes[raster.Biomes[src]].Color;
            // Water darkens with depth, for example height 0 gives 0.82 and -30 gives 0.644,
            // clamped to 0.65; land brightens slightly, for example height 160 gives 1.04, capped
            // at 1.08.
            var shade = height < 30f ? Math.Clamp(.82 + height / 170, .65, 1) : Math.Clamp(.94 + height / 1600, .94, 1.08);
            var i = (py * output + px) * 4;
            pixels[i] = (byte)Math.Min(255, c.B * shade); pixels[i + 1] = (byte)Math.Min(255, c.G * shade); pixels[i + 2] = (byte)Math.Min(255, c.R * shade); pixels[i + 3] = 255;
        }
        var image = BitmapSource.Create(output, output, 96, 96, PixelFormats.Bgra32, null, pixels, output * 4); image.Freeze(); return image;
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Themes.Brush("MapBackground"), null, new Rect(RenderSize));
        dc.PushClip(new RectangleGeometry(new(RenderSize)));
        // The terrain spans ±12288 m, half of the 384 × 64 m world width used by Scale.
        if (terrain is not null) dc.DrawImage(terrain, new(Project(-12288, 12288), Project(12288, -12288)));
        var grid = new Pen(Themes.Brush("MapGrid"), 1);
        // Grid lines every 2000 m, from -10000 to 10000 on both axes.
        for (var n = -10000; n <= 10000; n += 2000) { dc.DrawLine(grid, Project(n, -12000), Project(n, 12000)); dc.DrawLine(grid, Project(-12000, n), Project(12000, n)); }
        // The fog image reaches 32 m past the terrain on each side.
        if (ShowFog && fog is not null) dc.DrawImage(fog, new(Project(-12320, 12320), Project(12320, -12320)));
        if (data is not null)
            foreach (var loc in data.Snapshot.Locations.Where(x => IsLocationVisible(x)))
            {
                // Markers whose centers fall outside the view are skipped.
                var p = Project(loc.X, loc.Z); if (p.X < 0 || p.X > ActualWidth || p.Y < 0 || p.Y > ActualHeight) continue;
                // Spawn, bosses and traders get larger dots than the other categories.
                var color = Themes.Brush(MarkerKeys[loc.Category]); var r = loc.Category is "Spawn" or "Bosses" or "Traders / NPCs" ? 4.5 : 2.5;
                dc.DrawEllipse(Themes.Brush("MapOutline"), new Pen(Themes.Brush("MapOutline"), 2), p, r + 1, r + 1);
                // Locations that are not generated are drawn hollow, filled with the label
                // background, and outlined in their category color.
                dc.DrawEllipse(loc.Generated ? color : Themes.Brush("MapLabel"), new Pen(color, 1.3), p, r, r);
            }
        // Labels are drawn above all markers and reservation-tested in display order:
        // hovered or selected first, then the remaining visible locations.
        if (data is not null)
        {
            // Holds the boxes of labels already drawn; the focused label is placed first, so it
            // always appears and other labels that overlap it are dropped.
            var occupied = new List<Rect>();
            var focused = hovered ?? selected;
            if (focused is not null && IsLocationVisible(focused))
                DrawLabel(dc, focused, occupied, true);
            if (ShowLabels)
                foreach (var loc in data.Snapshot.Locations.Where(x => IsLocationVisible(x)))
                    if (loc != focused)
                        DrawLabel(dc, loc, occupied, false);
        }
        dc.DrawText(new("N ↑   ·   Scroll to zoom · Drag to pan · Hover or click a point", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, Themes.Brush("Muted"), VisualTreeHelper.GetDpi(this).PixelsPerDip), new(12, 12));
        dc.Pop();
    }
    private void DrawLabel(DrawingContext dc, MapLocation location, List<Rect> occupied, bool focused)
    {
        var p = Project(location.X, location.Z);
        // Unfocused labels are skipped in the top 32-pixel band, where the help text is drawn.
        if (p.X < 0 || p.Y < 0 || (!focused && p.Y < 32) || p.X > ActualWidth || p.Y > ActualHeight)
            return;
        var text = new FormattedText(MapLocationNames.Display(location.Name), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11, Themes.Brush("MapText"), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // The box sits to the right of and slightly above the point, then is clamped inside the
        // view and below the 32-pixel band.
        var box = new Rect(Math.Clamp(p.X + 8, 0, Math.Max(0, ActualWidth - text.Width - 10)), Math.Clamp(p.Y - 10, 32, Math.Max(32, ActualHeight - text.Height - 6)), text.Width + 10, text.Height + 6);
        if (!focused && occupied.Any(x => x.IntersectsWith(box)))
            return;
        occupied.Add(box);
        dc.DrawRoundedRectangle(Themes.Brush("MapLabel"), focused ? new Pen(Themes.Brush("Focus"), 1) : new Pen(Themes.Brush("Border"), 1), box, 3, 3);
        dc.DrawText(text, box.TopLeft + new Vector(5, 3));
    }

    private MapLocation? HitLocation(Point point)
    {
        // Only points within 12 px of the cursor count, compared as squared distances; the nearest
        // one wins.
        MapLocation? best = null; double bestDistance = 12 * 12;
        if (data is null) return null;
        foreach (var loc in data.Snapshot.Locations)
        {
            if (!IsLocationVisible(loc)) continue;
            var distance = (Project(loc.X, loc.Z) - point).LengthSquared;
            if (distance < bestDistance) { bestDistance = distance; best = loc; }
        }
        return best;
    }
    /// <summary>
    /// Each wheel step scales zoom by 1.25 in or 0.8 out, within 1 to 40, and adjusts pan so the
    /// world point under the cursor stays put; for example, center 400, cursor 500, pan 0, zoom 1
    /// to 1.25 gives pan -25.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e) { var anchor = e.GetPosition(this); var oldZoom = zoom; zoom = Math.Clamp(zoom * (e.Delta > 0 ? 1.25 : .8), 1, 40); var center = new Vector(ActualWidth / 2, ActualHeight / 2); pan = (Vector)anchor - center - ((Vector)anchor - center - pan) * (zoom / oldZoom); InvalidateVisual(); e.Handled = true; }
    /// <summary>
    /// Capturing the mouse keeps move and up events arriving if the drag leaves the control.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { dragging = dragOrigin = e.GetPosition(this); moved = false; CaptureMouse(); }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (dragging is { } start && e.LeftButton == MouseButtonState.Pressed)
        {
            // Pan follows each incremental move, and moved latches once the pointer is more than 4
            // px from the press point, so the release is not treated as a click.
            var now = e.GetPosition(this); moved |= (now - dragOrigin).Length > 4; pan += now - start; dragging = now; hovered = null; InvalidateVisual(); return;
        }
        var candidate = HitLocation(e.GetPosition(this));
        if (candidate != hovered) { hovered = candidate; InvalidateVisual(); }
    }
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        hovered = null;
        InvalidateVisual();
        base.OnMouseLeave(e);
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        dragging = null; ReleaseMouseCapture();
        // A release without a drag is a click: it selects the nearest visible location, or clears
        // the selection when nothing is within reach.
        var point = e.GetPosition(this); if (moved) return;
        selected = HitLocation(point); LocationSelected?.Invoke(selected); InvalidateVisual();
    }
}
