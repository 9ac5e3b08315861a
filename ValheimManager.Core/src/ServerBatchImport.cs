/*
 * Reads a Windows batch launch script as text and turns its single server launch command into a
 * ServerProfile plus password, without executing anything. A first loop walks the lines, skips
 * comments, records `set` assignments that appear before the launch line and expands `%name%`
 * references. It then tokenizes the one line that launches valheim_server and keeps the tokens
 * after the executable as arguments. A second loop maps each argument onto the profile and throws
 * on anything unsupported rather than dropping it. The local helpers Expand and Next share the
 * variables dictionary and argument list with these loops.
 */
using System.Text.RegularExpressions;

namespace ValheimManager.Core;

/// <summary>Imports the supported subset of a dedicated-server launch script without executing it.</summary>
public static class ServerBatchImport
{
    public static ImportedServerSettings Parse(string text)
    {
        if (text.Length > 1_000_000) throw new InvalidDataException("The batch file is too large.");
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<string>? arguments = null;
        // Caret-newline continuations are joined with a space before splitting, so a command
        // spread over several lines becomes one line; stray carriage returns on other lines are
        // removed by Trim.
        foreach (var rawLine in Regex.Replace(text, @"\^\r?\n", " ").Split('\n'))
        {
            // The byte-order mark and the `@` echo-suppression prefix are stripped so that a first
            // line or `@rem` is still recognised.
            var line = rawLine.Trim().TrimStart('\uFEFF').TrimStart('@');
            if (line.StartsWith("rem ", StringComparison.OrdinalIgnoreCase) || line.StartsWith("::")) continue;
            if (line.StartsWith("set ", StringComparison.OrdinalIgnoreCase))
            {
                // Only assignments made before the launch command are kept. Each value is expanded
                // when it is stored, so redefining a variable later does not change values already
                // built from it. `split > 0` rejects an empty name such as `set =x`.
                if (arguments is null)
                {
                    var assignment = line[4..].Trim().Trim('"');
                    var split = assignment.IndexOf('=');
                    if (split > 0) variables[assignment[..split]] = Expand(assignment[(split+1)..]);
                }
                continue;
            }
            // The line is expanded before the search, so a launch command written as `%EXE%` is
            // still found once EXE has been set.
            line = Expand(line);
            if (!line.Contains("valheim_server", StringComparison.OrdinalIgnoreCase)) continue;
            if (arguments is not null) throw new InvalidDataException("Multiple server launch commands found. Use a batch file with one launch command.");
            var tokens = Tokenize(line);
            // Only the last path segment is compared, after removing `%~dp0` and normalising
            // slashes. For example, `C:/games/valheim_server.exe` reduces to `valheim_server.exe`
            // and matches.
            var executableIndex = tokens.FindIndex(x => Regex.IsMatch(x.Replace("%~dp0", "", StringComparison.OrdinalIgnoreCase).Replace('/', '\\').Split('\\').Last(), @"^valheim_server(?:\.exe)?$", RegexOptions.IgnoreCase));
            // The executable must be either the first token or follow a `start` or `call` in first
            // position. `start "" valheim_server.exe` works because the empty quotes become an
            // empty token.
            if (executableIndex < 0 || (executableIndex > 0 && !tokens[0].Equals("start", StringComparison.OrdinalIgnoreCase) && !tokens[0].Equals("call", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Unsupported batch launch syntax. Use a direct valheim_server.exe or start command.");
            arguments = tokens.Skip(executableIndex + 1).ToList();
        }
        if (arguments is null) throw new InvalidDataException("No recognizable Valheim launch command found. Select the batch file that directly launches valheim_server, or provide its contents for compatibility review; wrapper scripts and external variables may need additional support.");
        var profile = new ServerProfile { ManageModifiers = false, ApplyPreset = false };
        var warnings = new List<string>();
        string? password = null;
        var seen = new HashSet<string>();
        for (var index = 0; index < arguments.Count; index++)
        {
            var option = arguments[index].ToLowerInvariant();
            // A stray `- public` pair is merged into one option, and the extra token is consumed.
            if (option == "-" && index + 1 < arguments.Count && arguments[index + 1].Equals("public", StringComparison.OrdinalIgnoreCase))
            {
                index++; option = "-public"; warnings.Add("Corrected '- public' to '-public' when importing server visibility. The original batch file was not changed.");
            }
            switch (option)
            {
                case "-nographics":
                case "-batchmode":
                    break;
                case "-crossplay":
                    profile.Crossplay = true;
                    break;
                // These options take a path argument, which is skipped and not imported.
                case "-savedir":
                case "-logfile":
                    if (++index >= arguments.Count) throw new InvalidDataException("Missing path argument.");
                    break;
                case "-name":
                    // `seen` tracks only name and world; the password is checked through its null
                    // state instead.
                    profile.Name = Next(ref index); seen.Add(option); break;
                case "-world":
                    profile.World = Next(ref index); seen.Add(option); break;
                case "-password":
                    password = Next(ref index); break;
                case "-port":
                    if (!int.TryParse(Next(ref index), out var parsedPort)) throw new InvalidDataException("Invalid server port.");
                    profile.Port = parsedPort; break;
                case "-public":
                    var publicText = Next(ref index);
                    if (publicText is not ("0" or "1")) throw new InvalidDataException("Public must be 0 or 1.");
                    profile.Public = publicText == "1"; break;
                case "-preset":
                    var preset = Next(ref index);
                    // A known preset is stored in the casing given by ServerRules.Presets, and an
                    // unknown one is kept exactly as written.
                    profile.Preset = ServerRules.Presets.FirstOrDefault(x => x.Equals(preset, StringComparison.OrdinalIgnoreCase)) ?? preset;
                    profile.ManageModifiers = profile.ApplyPreset = true;
                    break;
                case "-modifier":
                    var modifier = Next(ref index);
                    // This option consumes two values, a key and then a value. For example,
                    // `-modifier Combat HARD` stores the canonical key with the value `hard`.
                    profile.Modifiers[ServerRules.ModifierValues.Keys.FirstOrDefault(x => x.Equals(modifier, StringComparison.OrdinalIgnoreCase)) ?? modifier] = Next(ref index).ToLowerInvariant();
                    profile.ManageModifiers = true;
                    break;
                case "-setkey":
                    profile.Keys.Add(Next(ref index)); profile.ManageModifiers = true; break;
                default:
                    throw new InvalidDataException($"Unsupported server option {option}. Import stopped so no settings are silently lost.");
            }
        }
        // All three settings are required even when the rest of the command parsed successfully.
        if (!seen.Contains("-name") || !seen.Contains("-world") || password is null) throw new InvalidDataException("The launch command must include -name, -world and -password.");
        return new ImportedServerSettings(profile, password) { Warnings = warnings };

        string Expand(string value)
        {
            // Each pass resolves one more level of nesting. A self-referential value such as
            // `A=%A%x` keeps changing on every pass and throws after 16 passes.
            for (var pass = 0; pass < 16; pass++)
            {
                // Unknown names are left in place as written.
                var expanded = Regex.Replace(value, @"%([A-Za-z_][A-Za-z0-9_]*)%", match => variables.TryGetValue(match.Groups[1].Value, out var known) ? known : match.Value);
                if (expanded == value) return expanded;
                value = expanded;
            }
            throw new InvalidDataException("Recursive batch variables are unsupported.");
        }
        string Next(ref int index)
        {
            // This advances the caller's shared index, so the consumed value is not read again as
            // an option.
            if (++index >= arguments!.Count) throw new InvalidDataException("Missing batch argument value.");
            // The broader pattern also catches forms like `%~dp0`. These fail the lookup, stay
            // unchanged, and are rejected together with any `!` delayed-expansion markers.
            var value = Regex.Replace(arguments[index], @"%([^%]+)%", match => variables.TryGetValue(match.Groups[1].Value, out var known) ? known : match.Value);
            if (value.Contains('%') || value.Contains('!')) throw new InvalidDataException("Unresolved batch expansion in a server setting. Replace it with a literal value before importing.");
            return value;
        }
    }
    /// <summary>
    /// Splits on whitespace outside quotes and drops the quote characters, so `ab"c d"e` becomes
    /// `abc de`. Empty quotes still produce an empty token, and unquoted shell operators throw.
    /// </summary>
    private static List<string> Tokenize(string line)
    {
        var tokens = new List<string>(); var current = new System.Text.StringBuilder(); bool quoted=false, started=false;
        foreach (var character in line)
        {
            if (character == '"') { quoted = !quoted; started = true; continue; }
            if (!quoted && character is '&' or '<' or '>' or '^' or '|') throw new InvalidDataException("Shell operators in the launch command are unsupported.");
            if (!quoted && char.IsWhiteSpace(character)) { if (started) { tokens.Add(current.ToString()); current.Clear(); started=false; } continue; }
            current.Append(character); started=true;
        }
        if (quoted) throw new InvalidDataException("Unclosed quote in server launch command.");
        if (started) tokens.Add(current.ToString());
        return tokens;
    }
}
