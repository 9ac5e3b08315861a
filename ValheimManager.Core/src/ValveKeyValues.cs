using System.Text.RegularExpressions;
namespace ValheimManager.Core;

/// <summary>Reads the small subset of Valve KeyValues used by mod manifests without preserving comments or formatting.</summary>
public static class ValveKeyValues
{
    /// <summary>Returns the final string value for a case-insensitive nested KeyValues path.</summary>
    public static string? Find(string text, params string[] path)
    {
        // Tokens are only quoted strings (with backslash escapes) or braces; unquoted values and
        // comments are never matched.
        var tokens = Regex.Matches(text, "\"(?:\\\\.|[^\"\\\\])*\"|[{}]").Select(x => x.Value).ToArray();
        var stack = new List<string>();
        for (var index=0; index < tokens.Length; index++)
        {
            // An unmatched closing brace is ignored, so the stack cannot go below zero.
            if (tokens[index] == "}") { if (stack.Count > 0) stack.RemoveAt(stack.Count-1); continue; }
            if (tokens[index] == "{") continue;
            if (index + 1 >= tokens.Length) continue;
            var key = tokens[index].Trim('"');
            var next = tokens[++index];
            if (next == "{") { stack.Add(key); continue; }
            if (next == "}") continue;
            var full = stack.Append(key).ToArray();
            // The path is matched as a suffix of the full key path, so a shorter path finds the
            // first key that ends with it at any depth.
            if (full.Length >= path.Length && full.TakeLast(path.Length).SequenceEqual(path, StringComparer.OrdinalIgnoreCase)) return next.Trim('"');
        }
        return null;
    }
}
