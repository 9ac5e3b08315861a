/*
 * Covers the file-level features around worlds: persisted settings, zip backup and restore,
 * importing and exporting world files, dedicated-server packages whose start script parses back
 * into a profile, legacy seeds, importing from a server folder, link rejection and connection
 * addresses. Profile and WriteWorld are shared with the other test classes; a profile keeps its
 * install and save folders under a folder named after the server, and WriteWorld writes a matching
 * .fwl and .db pair.
 */
using System.IO.Compression;
using System.Net;
using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Tests;

public class WorldFileTests
{
    /// <summary>
    /// Profiles with different names get separate folders but the same world and otherwise default
    /// settings, including ports.
    /// </summary>
    internal static ServerProfile Profile(TempFolder folder, string name = "North")
        => new() { Name = name, World = "Midgard", InstallDirectory = folder.Combine(name, "installation"), SaveDirectory = folder.Combine(name, "saves") };

    /// <summary>
    /// The .fwl carries the world name and seed that imports read back; the .db holds one location
    /// at the origin.
    /// </summary>
    internal static void WriteWorld(string directory, string world = "Midgard", string seed = "Seed42")
    {
        Directory.CreateDirectory(directory);
        WorldMetadata.CreateCurrent(Path.Combine(directory, world + ".fwl"), world, seed);
        File.WriteAllBytes(Path.Combine(directory, world + ".db"), TestFiles.Database([(11, 0, 0)]));
    }

    [Fact]
    public void SettingsAreSavedAndLoadedAgain()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Combine("root"));
        Assert.Empty(store.Load().Servers);
        var profile = Profile(folder);
        // A modifier, a timestamp and a non-default frequency make the strict equivalence check
        // cover dictionary, date and enum values after the round trip.
        profile.Modifiers["Combat"] = "hard"; profile.LastUpdateCheck = DateTimeOffset.UtcNow; profile.UpdateFrequency = CheckFrequency.Weekly;
        store.Save(new ManagerSettings { ShutdownTimeoutSeconds = 30, SteamCmdPath = "/opt/steamcmd", Servers = [profile] });
        var loaded = store.Load();
        Assert.Equal((30, "/opt/steamcmd"), (loaded.ShutdownTimeoutSeconds, loaded.SteamCmdPath));
        Assert.Equivalent(profile, Assert.Single(loaded.Servers), strict: true);
        // Saving leaves settings.json alone in the root, with no other file beside it.
        Assert.Equal(["settings.json"], Directory.GetFiles(store.Root).Select(Path.GetFileName));
    }

    [Fact]
    public void BackupThenRestoreKeepsTheCurrentFolder()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Combine("root"));
        var profile = Profile(folder);
        var db = Path.Combine(profile.SaveDirectory, "worlds_local", "Midgard.db");
        WriteWorld(Path.GetDirectoryName(db)!);
        var original = File.ReadAllBytes(db);
        var backup = new WorldFiles(store).Backup(profile);
        Assert.Equal(store.BackupDirectory(profile.Id), Path.GetDirectoryName(backup));
        File.WriteAllText(db, "changed");
        new WorldFiles(store).Restore(profile, backup);
        Assert.Equal(original, File.ReadAllBytes(db));
        // Restore moves the current saves folder aside as a sibling named saves.before-restore-
        // plus a suffix, so the changed .db survives there.
        var kept = Assert.Single(Directory.GetDirectories(folder.Combine("North"), "saves.before-restore-*"));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(kept, "worlds_local", "Midgard.db")));
    }

    [Fact]
    public void ImportWorldTakesItsNameAndSeedAndNeverOverwrites()
    {
        using var folder = new TempFolder();
        WriteWorld(folder.Combine("copied"), "Valhalla", "Frost1");
        var profile = Profile(folder);
        // Import takes the world name and seed from the .fwl into the profile and copies the world
        // into the profile's worlds_local.
        var metadata = WorldFiles.Import(profile, folder.Combine("copied", "Valhalla.fwl"));
        Assert.Equal(("Valhalla", "Frost1", "Frost1"), (profile.World, profile.Seed, metadata.Seed));
        Assert.True(File.Exists(Path.Combine(profile.SaveDirectory, "worlds_local", "Valhalla.db")));
        Assert.True(WorldSeed.Exists(profile));
        // A second import of the same world finds existing files and throws IOException instead of
        // overwriting.
        Assert.Throws<IOException>(() => WorldFiles.Import(profile, folder.Combine("copied", "Valhalla.fwl")));
    }

    [Fact]
    public void ExportCopiesTheWorldIntoASaveRoot()
    {
        using var folder = new TempFolder();
        var profile = Profile(folder);
        WriteWorld(Path.Combine(profile.SaveDirectory, "worlds_local"));
        // Export returns the worlds_local folder it created inside the chosen root.
        Assert.Equal(folder.Combine("client", "worlds_local"), WorldFiles.Export(profile, folder.Combine("client")));
        Assert.True(File.Exists(folder.Combine("client", "worlds_local", "Midgard.fwl")) && File.Exists(folder.Combine("client", "worlds_local", "Midgard.db")));
        Assert.Throws<IOException>(() => WorldFiles.Export(profile, folder.Combine("client")));
    }

    [Fact]
    public void PackageLaunchScriptImportsBackWithTheSameSettings()
    {
        using var folder = new TempFolder();
        var profile = Profile(folder, "Shore Hall");
        // A name with a space, a non-default port, flags, a preset, a modifier and a key must all
        // survive the trip through the batch file.
        profile.Port = 2470; profile.Public = profile.ManageModifiers = profile.ApplyPreset = true; profile.Preset = "Hard";
        profile.Modifiers = new() { ["Combat"] = "hard" }; profile.Keys = ["nomap"];
        WriteWorld(Path.Combine(profile.SaveDirectory, "worlds_local"));
        // The password is passed apart from the profile, and Parse returns it apart from the
        // rebuilt profile.
        DedicatedServerExport.Create(profile, "secret1", folder.Combine("package.zip"));
        using var archive = ZipFile.OpenRead(folder.Combine("package.zip"));
        Assert.NotNull(archive.GetEntry("saves/worlds_local/Midgard.db"));
        // The start script is read straight from the archive, so the profile is rebuilt from its
        // text alone.
        var imported = ServerBatchImport.Parse(new StreamReader(archive.GetEntry("start_server.bat")!.Open()).ReadToEnd());
        Assert.Equal(("Shore Hall", "Midgard", 2470, "secret1", "Hard"), (imported.Profile.Name, imported.Profile.World, imported.Profile.Port, imported.Password, imported.Profile.Preset));
        Assert.True(imported.Profile.Public);
        Assert.Equal(profile.Modifiers, imported.Profile.Modifiers);
        Assert.Equal(profile.Keys, imported.Profile.Keys);
        // An existing package file is not overwritten.
        Assert.Throws<IOException>(() => DedicatedServerExport.Create(profile, "secret1", folder.Combine("package.zip")));
    }

    [Fact]
    public void LegacySeedIsWrittenOnlyForANewWorld()
    {
        using var folder = new TempFolder();
        var profile = Profile(folder);
        WorldFiles.CreateLegacy(profile, "Old7");
        Assert.Equal("Old7", WorldSeed.ReadLegacy(profile));
        // Once a legacy seed exists for the profile, a second CreateLegacy throws.
        Assert.Throws<InvalidOperationException>(() => WorldFiles.CreateLegacy(profile, "Again"));
    }

    [Fact]
    public void ServerImportFindsTheWorldInTheFolderOrItsWorldsLocal()
    {
        using var folder = new TempFolder();
        var profile = Profile(folder);
        // The world sits in the worlds_local subfolder of the given folder; Inspect finds it
        // there, and CopyWorld leaves its seed readable as the profile's legacy seed.
        WriteWorld(folder.Combine("server", "worlds_local"), seed: "Seed1");
        Assert.Equal("Seed1", ServerImport.Inspect(profile, folder.Combine("server")).Seed);
        ServerImport.CopyWorld(profile, folder.Combine("server"));
        Assert.Equal("Seed1", WorldSeed.ReadLegacy(profile));
        WriteWorld(folder.Combine("partial"));
        // With only the .fwl left, Inspect fails and names the missing .db.
        File.Delete(folder.Combine("partial", "Midgard.db"));
        Assert.Contains("Midgard.db is missing", Assert.Throws<InvalidOperationException>(() => ServerImport.Inspect(profile, folder.Combine("partial"))).Message);
    }

    [Fact]
    public void RejectLinksRefusesASymbolicLink()
    {
        using var folder = new TempFolder();
        Directory.CreateDirectory(folder.Combine("saves", "worlds_local"));
        WorldFiles.RejectLinks(folder.Combine("saves"));
        // The link is two levels down and its target does not exist, so the check recurses and
        // rejects the entry for being a link.
        File.CreateSymbolicLink(folder.Combine("saves", "worlds_local", "linked.db"), folder.Combine("elsewhere.db"));
        Assert.Contains("is a link", Assert.Throws<InvalidOperationException>(() => WorldFiles.RejectLinks(folder.Combine("saves"))).Message);
    }

    [Fact]
    public void ConnectionAddressesAreIPv4WithThePort()
        => Assert.All(LocalConnections.Addresses(2456), address => Assert.True(IPEndPoint.TryParse(address, out var endpoint) && endpoint.Port == 2456 && !address.Contains('[')));
}
