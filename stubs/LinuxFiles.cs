// Part of the replacements in stubs/ (built off Windows only): what they read of Linux's /proc and /sys.
namespace PCGCAgent.Stubs;

internal static class LinuxFiles
{
    /// <summary>
    /// A file's text, trimmed, or null where the machine lacks the file or can't read it (as some
    /// sensors refuse to).
    /// </summary>
    public static string? ReadText(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim();
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// The processor entries of /proc/cpuinfo, each a map of its "key : value" lines.
    /// </summary>
    public static List<Dictionary<string, string>> CpuInfo()
    {
        var entries = new List<Dictionary<string, string>>();
        foreach (var line in File.ReadLines("/proc/cpuinfo"))
        {
            var parts = line.Split(new[] { ':' }, 2);
            if (parts.Length != 2)
            {
                continue;
            }

            var key = parts[0].Trim();
            if (key == "processor")
            {
                entries.Add(new Dictionary<string, string>());
            }

            if (entries.Count > 0)
            {
                entries[entries.Count - 1][key] = parts[1].Trim();
            }
        }

        return entries;
    }
}
