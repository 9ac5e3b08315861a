using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>Works out and deletes the folders of a removed server, never touching another's.</summary>
public sealed class ServerRemoval(ProfileStore store, ServerController controller, ServerCache cache)
{
    /// <summary>The profile's installation, save and profile folders that exist.</summary>
    public IReadOnlyList<string> DeletionTargets(ServerProfile p, IEnumerable<ServerProfile> servers)
    {
        var targets = new[] { p.InstallDirectory, p.SaveDirectory, store.ProfileDirectory(p.Id) }.Where(Directory.Exists).Select(Path.GetFullPath).Distinct().ToList();
        foreach (var target in targets)
        {
            foreach (var other in servers.Where(x => x.Id != p.Id))
                if (new[] { other.InstallDirectory, other.SaveDirectory, store.ProfileDirectory(other.Id) }.Any(x => ServerRules.Overlaps(x, target)))
                    throw new InvalidOperationException($"{target} overlaps the folders of {other.Name}, so it is not deleted.");
            if (ServerRules.Overlaps(target, cache.CacheDirectory) || ServerRules.Overlaps(target, ValheimPaths.DefaultSaveRoot))
                throw new InvalidOperationException($"{target} overlaps the shared download cache or the game client's saves, so it is not deleted.");
        }
        return targets;
    }

    /// <summary>Deletes exactly the listed folders, once they are checked to still be the targets of a stopped server.</summary>
    public void DeleteFiles(ServerProfile p, IEnumerable<ServerProfile> servers, IReadOnlyList<string> paths)
    {
        if (controller.IsRunning(p)) throw new InvalidOperationException("Stop the server before deleting its files.");
        ServerController.RequireNoExternalProcess(p);
        if (!DeletionTargets(p, servers).SequenceEqual(paths)) throw new InvalidOperationException("The server's folders changed after they were listed. Nothing was deleted.");
        foreach (var path in paths)
            if (Directory.Exists(path)) Directory.Delete(path, true);
    }
}
