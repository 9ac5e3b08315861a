/*
 * Checks a server profile against fixed value lists and against other profiles' ports and folders,
 * then turns a valid profile plus password into the server's command-line arguments. Validate
 * throws InvalidOperationException with a user-facing message at the first rule broken, and
 * Arguments applies its own password rule. CheckDue decides from the profile's frequency and last
 * check time whether an update check should run.
 */
using System.Text.RegularExpressions;

namespace ValheimManager.Core;

public static class ServerRules
{
    public static readonly string[] Presets = ["Normal", "Casual", "Easy", "Hard", "Hardcore", "Immersive", "Hammer"];
    /// <summary>
    /// Maps each modifier name to its accepted values; Validate rejects unknown names or values,
    /// and Arguments drops entries set to Default.
    /// </summary>
    public static readonly Dictionary<string, string[]> ModifierValues = new()
    {
        ["Combat"] = ["Default", "veryeasy", "easy", "hard", "veryhard"],
        ["DeathPenalty"] = ["Default", "casual", "veryeasy", "easy", "hard", "hardcore"],
        ["Resources"] = ["Default", "muchless", "less", "more", "muchmore", "most"],
        ["Raids"] = ["Default", "none", "muchless", "less", "more", "muchmore"],
        ["Portals"] = ["Default", "casual", "hard", "veryhard"]
    };
    public static readonly string[] AllowedKeys = ["nobuildcost", "playerevents", "passivemobs", "nomap"];

    public static void Validate(ServerProfile p, IEnumerable<ServerProfile> others)
    {
        // A blank seed passes; otherwise it must be 1 to 10 ASCII letters or digits.
        if (p.Seed.Length > 0 && !Regex.IsMatch(p.Seed, "^[A-Za-z0-9]{1,10}$")) throw new InvalidOperationException("Enter a seed of 1–10 letters or numbers, or leave it blank for random generation.");
        if (string.IsNullOrWhiteSpace(p.Name) || p.Name.Any(char.IsControl)) throw new InvalidOperationException("Enter a server name without control characters.");
        if (!Regex.IsMatch(p.World, "^[A-Za-z0-9_-]{1,40}$") || IsReservedName(p.World)) throw new InvalidOperationException("World filenames must use 1–40 letters, numbers, underscores or hyphens, and cannot be a reserved Windows name.");
        // Capped at 65534 so the next port, which the server also takes, stays within 65535.
        if (p.Port is < 1024 or > 65534) throw new InvalidOperationException("Choose a base port from 1024 to 65534. Valheim also uses the next port.");
        if (!Path.IsPathFullyQualified(p.InstallDirectory) || !Path.IsPathFullyQualified(p.SaveDirectory)) throw new InvalidOperationException("Choose absolute installation and save-folder paths.");
        // Rejects drive roots: C:\ trims to C: and equals its trimmed root C:, whereas C:\Games
        // does not.
        if (new[] { p.InstallDirectory, p.SaveDirectory }.Any(x => string.Equals(Path.GetFullPath(x).TrimEnd(Path.DirectorySeparatorChar), Path.GetPathRoot(Path.GetFullPath(x))?.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Choose dedicated subfolders, not the root of a drive.");
        if (Overlaps(p.InstallDirectory, p.SaveDirectory)) throw new InvalidOperationException("Keep the save folder separate from the server installation folder.");
        // Skips the profile's own stored copy by Id, so re-saving it does not clash with itself.
        foreach (ServerProfile other in others.Where(x => x.Id != p.Id))
        {
            // Each server needs its port and the next: 2456 against 2457 fails, against 2458
            // passes.
            if (Math.Abs(other.Port - p.Port) <= 1) throw new InvalidOperationException("Ports overlap with " + other.Name + ". Leave two ports per server.");
            if (Overlaps(other.InstallDirectory, p.InstallDirectory) || Overlaps(other.SaveDirectory, p.SaveDirectory) || Overlaps(other.InstallDirectory, p.SaveDirectory) || Overlaps(other.SaveDirectory, p.InstallDirectory))
                throw new InvalidOperationException("Folders overlap with " + other.Name + ". Each profile needs separate folders.");
        }
        if (!Presets.Contains(p.Preset) || p.Modifiers.Any(x => !ModifierValues.TryGetValue(x.Key, out var v) || !v.Contains(x.Value)) || p.Keys.Any(x => !AllowedKeys.Contains(x))) throw new InvalidOperationException("The profile contains an unsupported world modifier.");
        if (p.AutoUpdate && p.UpdateFrequency == CheckFrequency.Disabled) throw new InvalidOperationException("Choose Daily or Weekly for automatic updates.");
    }

    private static bool IsReservedName(string name) => Regex.IsMatch(name, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase);

    public static bool Overlaps(string a, string b)
    {
        // Adding one trailing separator makes the prefix test stop at folder boundaries: C:\Srv\
        // is not a prefix of C:\Srv2\, but is of C:\Srv\Saves\, and equal paths overlap.
        string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return x.StartsWith(y, StringComparison.OrdinalIgnoreCase) || y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
    }

    public static List<string> Arguments(ServerProfile p, string password, string log)
    {
        // A server named MyValheim with password valheim fails, since the name comparison ignores
        // case.
        if (password.Length < 5 || password.Any(char.IsControl) || p.Name.Contains(password, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Use a password of at least five characters that is not part of the server name.");
        var a = new List<string>
            { "-nographics", "-batchmode", "-name", p.Name, "-port", p.Port.ToString(), "-world", p.World, "-password", password, "-savedir", p.SaveDirectory, "-public", p.Public ? "1" : "0", "-logFile", log };
        if (p.Crossplay) a.Add("-crossplay");
        // Preset, modifiers and keys are emitted only when the profile manages modifiers; the
        // preset also needs ApplyPreset.
        if (p.ManageModifiers)
        {
            if (p.ApplyPreset) a.AddRange(["-preset", p.Preset]);
            foreach (var m in p.Modifiers.Where(x => x.Value != "Default")) a.AddRange(["-modifier", m.Key, m.Value]);
            foreach (string key in p.Keys) a.AddRange(["-setkey", key]);
        }
        return a;
    }

    /// <summary>
    /// Disabled is never due and a missing last check is always due; Daily waits one day, every
    /// other setting seven, so a check six days ago on Weekly is not due yet.
    /// </summary>
    public static bool CheckDue(ServerProfile p, DateTimeOffset now) => p.UpdateFrequency switch { CheckFrequency.Disabled => false, _ => p.LastUpdateCheck is null || (now - p.LastUpdateCheck) >= TimeSpan.FromDays(p.UpdateFrequency == CheckFrequency.Daily ? 1 : 7) };
}
