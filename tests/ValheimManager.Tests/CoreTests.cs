using ValheimManager.Core;

namespace ValheimManager.Tests;

public class CoreTests
{
    private static ServerProfile Profile(string root, string name = "North")
        => new() { Name = name, InstallDirectory = Path.Combine(root, name, "installation"), SaveDirectory = Path.Combine(root, name, "saves") };

    [Fact]
    public void BatchImportReadsSettingsAndWarnings()
    {
        // The rem line is ignored, and the caret continues the start command. The stray "- public"
        // becomes the only warning, while the rest is still imported.
        var settings = ServerBatchImport.Parse("""
            @echo off
            set NAME=Shore Hall
            rem valheim_server -name ignored
            start "" "%~dp0valheim_server.exe" -nographics -batchmode -name "%NAME%" -port 2460 -world Midgard ^
              -password "secret1" - public 1 -crossplay -preset hard -modifier raids none -setkey nomap
            """);
        var profile = settings.Profile;
        Assert.Equal("secret1", settings.Password);
        Assert.Equal(("Shore Hall", "Midgard", 2460), (profile.Name, profile.World, profile.Port));
        Assert.True(profile.Public && profile.Crossplay && profile.ManageModifiers && profile.ApplyPreset);
        Assert.Equal("Hard", profile.Preset);
        Assert.Equal("none", profile.Modifiers["Raids"]);
        Assert.Equal(["nomap"], profile.Keys);
        Assert.Contains("- public", Assert.Single(settings.Warnings));
    }

    /// <summary>
    /// Each input is refused for one reason: an unknown option, two launch lines, a missing
    /// required option, redirection, or a wrapping command.
    /// </summary>
    [Theory]
    [InlineData("valheim_server -name a -world b -password secret -foo", "Unsupported server option -foo")]
    [InlineData("valheim_server -name a -world b -password secret\nvalheim_server -name c -world d -password secret", "Multiple server launch commands")]
    [InlineData("valheim_server -name a -world b", "must include -name, -world and -password")]
    [InlineData("valheim_server -name a -world b -password secret > log.txt", "Shell operators")]
    [InlineData("cmd /c valheim_server -name a -world b -password secret", "Unsupported batch launch syntax")]
    public void BatchImportRefusesWhatItCannotImport(string text, string message)
        => Assert.Contains(message, Assert.Throws<InvalidDataException>(() => ServerBatchImport.Parse(text)).Message);

    [Fact]
    public void ValidProfileGetsItsLaunchArguments()
    {
        var profile = Profile("/srv");
        profile.Crossplay = profile.ManageModifiers = profile.ApplyPreset = true;
        profile.Modifiers = new() { ["Combat"] = "hard", ["Raids"] = "Default" };
        profile.Keys = ["nomap"];
        var neighbour = Profile("/other", "South"); neighbour.Port = 2458;
        ServerRules.Validate(profile, [neighbour]);
        // A modifier set to Default is left out of the arguments. Applying the preset with no
        // change emits Normal, and a non-public profile passes -public 0.
        Assert.Equal(["-nographics", "-batchmode", "-name", "North", "-port", "2456", "-world", "Dedicated", "-password", "secret1",
            "-savedir", "/srv/North/saves", "-public", "0", "-logFile", "server.log", "-crossplay", "-preset", "Normal", "-modifier", "Combat", "hard", "-setkey", "nomap"],
            ServerRules.Arguments(profile, "secret1", "server.log"));
    }

    [Fact]
    public void ValidationRefusesClashesAndReservedNames()
    {
        var profile = Profile("/srv");
        // The tests treat 2457 as overlapping the default port 2456, while 2458 is clear.
        var neighbour = Profile("/other", "South"); neighbour.Port = 2457;
        Assert.StartsWith("Ports overlap with South", Assert.Throws<InvalidOperationException>(() => ServerRules.Validate(profile, [neighbour])).Message);
        // A save folder nested inside this profile's save folder also counts as overlapping.
        neighbour.Port = 2458; neighbour.SaveDirectory = "/srv/North/saves/worlds";
        Assert.StartsWith("Folders overlap with South", Assert.Throws<InvalidOperationException>(() => ServerRules.Validate(profile, [neighbour])).Message);
        profile.World = "com1";
        Assert.Contains("reserved Windows name", Assert.Throws<InvalidOperationException>(() => ServerRules.Validate(profile, [])).Message);
        profile.World = "Dedicated"; profile.AutoUpdate = true;
        Assert.StartsWith("Choose Daily or Weekly", Assert.Throws<InvalidOperationException>(() => ServerRules.Validate(profile, [])).Message);
    }

    [Theory]
    [InlineData("abcd")]
    [InlineData("north")]
    public void LaunchArgumentsRefuseAWeakPassword(string password)
        => Assert.StartsWith("Use a password of at least five characters", Assert.Throws<InvalidOperationException>(() => ServerRules.Arguments(Profile("/srv", "Northern"), password, "server.log")).Message);

    [Fact]
    public void UpdateChecksFollowTheirFrequency()
    {
        // Weekly with a check two days ago is not due and Daily is. Disabled is never due, even
        // with no previous check.
        var profile = new ServerProfile { UpdateFrequency = CheckFrequency.Weekly, LastUpdateCheck = DateTimeOffset.UtcNow.AddDays(-2) };
        Assert.False(ServerRules.CheckDue(profile, DateTimeOffset.UtcNow));
        profile.UpdateFrequency = CheckFrequency.Daily;
        Assert.True(ServerRules.CheckDue(profile, DateTimeOffset.UtcNow));
        profile.UpdateFrequency = CheckFrequency.Disabled; profile.LastUpdateCheck = null;
        Assert.False(ServerRules.CheckDue(profile, DateTimeOffset.UtcNow));
    }

    [Fact]
    public void WorldMetadataIsWrittenAndReadBack()
    {
        using var folder = new TempFolder();
        var created = WorldMetadata.CreateCurrent(folder.Combine("Midgard.fwl"), "Midgard", "Seed42");
        Assert.Equal(created, WorldMetadata.Read(folder.Combine("Midgard.fwl")));
        // Current files carry version 41 and generator 2, and legacy files carry 26 and 1.
        Assert.Equal((41, 2, WorldMetadata.StableHash("Seed42")), (created.Version, created.GeneratorVersion, created.SeedHash));
        WorldMetadata.CreateLegacy(folder.Combine("Old.fwl"), "Old", "Seed7");
        var legacy = WorldMetadata.Read(folder.Combine("Old.fwl"));
        Assert.Equal((26, "Old", "Seed7", 1), (legacy.Version, legacy.Name, legacy.Seed, legacy.GeneratorVersion));
        // CreateCurrent refuses to overwrite an existing world file.
        Assert.Throws<IOException>(() => WorldMetadata.CreateCurrent(folder.Combine("Midgard.fwl"), "Midgard", "Other"));
    }

    [Fact]
    public void MapReaderReadsLocationsAndBiomes()
    {
        var names = new Dictionary<int, string> { [11] = "StartTemple", [12] = "Eikthyrnir", [13] = "Crypt2" };
        var (global, locations, zones) = WorldMapReader.ReadLocations(new MemoryStream(TestFiles.Database([(11, 0, 0), (12, 100, -200), (13, 5, 5), (14, 1, 1)])), names);
        Assert.True(global);
        Assert.Equal([new MapZone(0, 0)], zones);
        Assert.Equal(["Spawn", "Bosses", "Dungeons", "Other"], locations.Select(x => x.Category));
        Assert.Equal(new MapLocation(12, "Eikthyrnir", "Bosses", 100, 30, -200, true), locations[1]);
        // A prefab hash without a name becomes "Unknown prefab" plus the hash and falls into
        // Other.
        Assert.Equal("Unknown prefab 14", locations[3].Name);
        var biomes = WorldMapReader.ReadBiomes(new MemoryStream(TestFiles.Biomes()));
        Assert.Equal((2048, 2, 1, 50f), (biomes.Size, biomes.Biomes[0], biomes.Biomes[1], biomes.Heights[1]));
    }

    [Fact]
    public void MapReaderRefusesTruncatedOrUnknownData()
    {
        var complete = TestFiles.Database([(11, 0, 0)]);
        // Dropping four bytes counts as incomplete data, while extra bytes after the records are
        // reported as trailing.
        Assert.Contains("incomplete", Assert.Throws<InvalidDataException>(() => WorldMapReader.ReadLocations(new MemoryStream(complete[..^4]), new Dictionary<int, string>())).Message);
        var trailing = TestFiles.Database([(11, 0, 0)], trailing: [1, 2, 3]);
        Assert.Contains("trailing", Assert.Throws<InvalidDataException>(() => WorldMapReader.ReadLocations(new MemoryStream(trailing), new Dictionary<int, string>())).Message);
        Assert.Equal("Incomplete biome cache.", Assert.Throws<InvalidDataException>(() => WorldMapReader.ReadBiomes(new MemoryStream(TestFiles.Biomes()[..^5]))).Message);
    }

    [Fact]
    public void KeyValuesFindTheNestedBuildId()
    {
        const string text = """
            "896660"
            {
                "common" { "buildid" "1" }
                "depots" { "branches" { "beta" { "buildid" "99" } "public" { "BuildID" "20512345" "timeupdated" "1700000000" } } }
            }
            """;
        Assert.Equal("20512345", ValveKeyValues.Find(text, "branches", "public", "buildid"));
        // Returns null when a key on the path is missing.
        Assert.Null(ValveKeyValues.Find(text, "branches", "private", "buildid"));
    }

    [Fact]
    public async Task OverlappingRefreshesShareOneFollowUpPass()
    {
        var coordinator = new RefreshCoordinator();
        var release = new TaskCompletionSource();
        var calls = 0;
        async Task Refresh() { if (Interlocked.Increment(ref calls) == 1) await release.Task; }
        var first = coordinator.RequestAsync(Refresh);
        while (Volatile.Read(ref calls) == 0) await Task.Delay(5);
        // Requests made while a refresh is running return the same task as the first one.
        Assert.Same(first, coordinator.RequestAsync(Refresh));
        Assert.Same(first, coordinator.RequestAsync(Refresh));
        release.SetResult();
        await first;
        // The two overlapping requests share a single follow-up pass, so Refresh runs twice, not
        // three times.
        Assert.Equal(2, calls);
    }
}
