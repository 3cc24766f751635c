using System.Text.RegularExpressions;

namespace SynergyClone;

/// <summary>Start at login: an XDG autostart entry ($XDG_CONFIG_HOME/autostart, else
/// ~/.config/autostart) that starts this program with the options it was started with.</summary>
internal static class Startup
{
    public static bool Supported => OperatingSystem.IsLinux();

    private static string EntryPath
    {
        get
        {
            string? dir = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return Path.Combine(dir, "autostart", "shared-input-client.desktop");
        }
    }

    public static bool Enabled => Supported && File.Exists(EntryPath);

    /// <summary>Writes the entry, or deletes it when <paramref name="on"/> is false.</summary>
    public static void Set(bool on, string[] args)
    {
        if (!Supported) return;
        if (!on)
        {
            File.Delete(EntryPath);
            Log.Info("Start at login: off.");
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(EntryPath)!);
        string exec = string.Join(' ', args.Prepend(Environment.ProcessPath ?? "").Select(Quote));
        File.WriteAllText(EntryPath, $"[Desktop Entry]\nType=Application\nName=Shared input client\nExec={exec}\n");
        Log.Info("Start at login: on (" + EntryPath + ").");
    }

    /// <summary>An Exec argument: double-quoted with " ` $ \ escaped, then the value's own escapes
    /// (a backslash doubled, % as %%).</summary>
    private static string Quote(string arg) =>
        ("\"" + Regex.Replace(arg, "([\"`$\\\\])", "\\$1") + "\"").Replace("\\", "\\\\").Replace("%", "%%");
}
