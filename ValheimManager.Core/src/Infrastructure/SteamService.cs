using System.Diagnostics;
using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>Checks and installs the Valheim dedicated server (Steam app 896660) through SteamCMD.</summary>
public sealed class SteamService
{
    private const string AppId = "896660";

    public static void ValidateExecutable(string path)
    {
        if (!File.Exists(path)) throw new InvalidOperationException("SteamCMD was not found. Set the path to steamcmd.exe in App settings.");
    }

    /// <summary>The public branch's current build id.</summary>
    public async Task<string> CheckAsync(string steamCmd, IProgress<string> progress)
    {
        var (output, last) = await RunAsync(steamCmd, ["+login", "anonymous", "+app_info_update", "1", "+app_info_print", AppId, "+quit"], progress);
        return ValveKeyValues.Find(output, "branches", "public", "buildid") ?? throw new IOException("SteamCMD reported no public build. " + last);
    }

    /// <summary>Installs or updates the server in the folder and returns the build now installed there.</summary>
    public async Task<string> UpdateAsync(string steamCmd, string installDir, IProgress<string> progress)
    {
        var (_, last) = await RunAsync(steamCmd, ["+force_install_dir", installDir, "+login", "anonymous", "+app_update", AppId, "validate", "+quit"], progress);
        return InstalledBuild(installDir) ?? throw new IOException("SteamCMD left no installed build. " + last);
    }

    /// <summary>The build id in the folder's app manifest, or null when there is none.</summary>
    public static string? InstalledBuild(string installDir)
    {
        var manifest = Path.Combine(installDir, "steamapps", $"appmanifest_{AppId}.acf");
        return File.Exists(manifest) ? ValveKeyValues.Find(File.ReadAllText(manifest), "buildid") : null;
    }

    /// <summary>Runs SteamCMD, reporting each output line; returns the output and its last non-blank line.</summary>
    private static async Task<(string Output, string Last)> RunAsync(string steamCmd, string[] arguments, IProgress<string> progress)
    {
        ValidateExecutable(steamCmd);
        var start = new ProcessStartInfo(steamCmd) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start SteamCMD.");
        var output = new System.Text.StringBuilder();
        var last = "";
        void Read(string? line)
        {
            if (line is null) return;
            lock (output) { output.AppendLine(line); if (line.Trim().Length > 0) last = line.Trim(); }
            progress.Report(line);
        }
        process.OutputDataReceived += (_, e) => Read(e.Data);
        process.ErrorDataReceived += (_, e) => Read(e.Data);
        process.BeginOutputReadLine(); process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException($"SteamCMD failed with exit code {process.ExitCode}. {last}");
        return (output.ToString(), last);
    }
}
