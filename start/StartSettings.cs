using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The start's settings, read in one place: the data root (--data DIR) and the addresses of the
/// stub servers (--log-server URL, --web-server URL, any other --name VALUE). The code's settings
/// read them from here.
/// </summary>
public static class StartSettings
{
    public static string DataRoot = Path.Combine(Directory.GetCurrentDirectory(), "data");
    static readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The play-log upload endpoint (--log-server URL), or null.</summary>
    public static string LogServer => Get("log-server");
    /// <summary>The web-collection server (--web-server URL), or null.</summary>
    public static string WebServer => Get("web-server");
    /// <summary>The clip-search server that finds a video clip for a track's title (--clip-server URL), or null.</summary>
    public static string ClipServer => Get("clip-server");
    /// <summary>The lyrics service that makes LRC for an mp3 (--lyrics-server URL), or null.</summary>
    public static string LyricsServer => Get("lyrics-server");

    /// <summary>The value of --name, or null when it was not given.</summary>
    public static string Get(string name) => values.TryGetValue(name, out var v) ? v : null;

    /// <summary>Reads "--name value" pairs; --data sets DataRoot; "-name" arguments are left to CommandLine. Settings
    /// not given keep what they had.</summary>
    public static void Parse(string[] args)
    {
        if (args == null) return;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("-") && !args[i].StartsWith("--"))
            {
                // -name [VALUE] is the player's own (CommandLine reads it, e.g. -mode VALUE).
                if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) i++;
                continue;
            }
            if (!args[i].StartsWith("--")) throw new ArgumentException("unexpected argument: " + args[i]);
            string name = args[i].Substring(2);
            if (i + 1 >= args.Length) throw new ArgumentException("--" + name + " needs a value");
            string value = args[++i];
            if (name.Equals("data", StringComparison.OrdinalIgnoreCase)) DataRoot = Path.GetFullPath(value);
            else values[name] = value;
        }
    }

    /// <summary>Forgets every setting but the data root (tests start each session afresh).</summary>
    public static void Clear() => values.Clear();
}
