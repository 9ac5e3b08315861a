using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>One shared server download that new installations are copied from.</summary>
public sealed class ServerCache(ProfileStore store, SteamService steam)
{
    public string CacheDirectory => Path.Combine(store.Root, "cache");

    /// <summary>The cached build, or null when the cache is not downloaded or incomplete.</summary>
    public string? Build => File.Exists(Path.Combine(CacheDirectory, "valheim_server.exe")) ? SteamService.InstalledBuild(CacheDirectory) : null;

    /// <summary>Downloads or updates the cache; without force only when it holds no complete build.</summary>
    public async Task RefreshAsync(string steamCmd, IProgress<string> progress, bool force)
    {
        if (force || Build is null) await steam.UpdateAsync(steamCmd, CacheDirectory, progress);
    }

    /// <summary>Copies the cache into the profile's installation folder and returns the installed build.</summary>
    public async Task<string> InstallNewAsync(ServerProfile p, string steamCmd, IProgress<string> progress)
    {
        ValidateProfile(p);
        await RefreshAsync(steamCmd, progress, false);
        var build = Build ?? throw new IOException("The shared download cache is incomplete. Refresh it in App settings.");
        progress.Report($"Copying build {build} to {p.InstallDirectory}");
        await Task.Run(() =>
        {
            foreach (var source in Directory.EnumerateFiles(CacheDirectory, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(p.InstallDirectory, Path.GetRelativePath(CacheDirectory, source));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
            }
        });
        return build;
    }

    public void ValidateProfile(ServerProfile p)
    {
        if (ServerRules.Overlaps(p.InstallDirectory, CacheDirectory) || ServerRules.Overlaps(p.SaveDirectory, CacheDirectory))
            throw new InvalidOperationException("Keep the server's folders apart from the shared download cache at " + CacheDirectory + ".");
    }
}
