using System.Net;

namespace SynergyClone;

/// <summary>Settings from the command line; a bad option throws <see cref="ConfigException"/>.</summary>
internal sealed class Config
{
    /// <summary>The server's TCP port when --server names none.</summary>
    public const int DefaultPort = 24900;
    /// <summary>The control panel's port on 127.0.0.1 when --panel-port names none.</summary>
    public const int DefaultPanelPort = 24910;

    public const string Usage =
        "usage: client [--server HOST[:PORT]] [--key KEY] [--name NAME] [--dry-run] [--eager-files-mb N] " +
        "[--max-files-mb N] [--broadcast ADDR] [--panel-port N] [--selftest]";

    /// <summary>Fixed server, or null to find one by discovery.</summary>
    public string? ServerAddress { get; private set; }
    public string SharedKey { get; private set; } = "";
    public string Name { get; private set; } = Environment.MachineName;
    public bool DryRun { get; private set; }
    /// <summary>Copied files up to this size are pushed at once; bigger ones are offered.</summary>
    public int EagerFileThresholdMb { get; private set; } = 5;
    public int MaxFilesMb { get; private set; } = 1024;
    /// <summary>The one address discovery and wake-on-LAN send to, in place of every broadcast.</summary>
    public IPAddress? Broadcast { get; private set; }
    public int PanelPort { get; private set; } = DefaultPanelPort;
    public bool SelfTest { get; private set; }
    /// <summary>The command line this was parsed from (start at login repeats it).</summary>
    public string[] Args { get; private set; } = Array.Empty<string>();

    public static Config Parse(string[] args)
    {
        var c = new Config { Args = args };
        for (int i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ConfigException($"{args[i]} needs a value");
            int Number()
            {
                string opt = args[i], v = Value();
                return int.TryParse(v, out int n) ? n : throw new ConfigException($"{opt} takes a whole number, not '{v}'");
            }
            switch (args[i])
            {
                case "--server": c.ServerAddress = Value(); c.ServerEndpoint(); break;
                case "--key": c.SharedKey = Value(); break;
                case "--name": c.Name = Value(); break;
                case "--dry-run": c.DryRun = true; break;
                case "--eager-files-mb": c.EagerFileThresholdMb = Number(); break;
                case "--max-files-mb": c.MaxFilesMb = Number(); break;
                case "--broadcast":
                    string b = Value();
                    c.Broadcast = IPAddress.TryParse(b, out var ip) ? ip : throw new ConfigException($"--broadcast takes an IP address, not '{b}'");
                    break;
                case "--panel-port": c.PanelPort = Number(); break;
                case "--selftest": c.SelfTest = true; break;
                default: throw new ConfigException($"unknown option '{args[i]}'");
            }
        }
        return c;
    }

    /// <summary>HOST or HOST:PORT from --server; the port defaults to <see cref="DefaultPort"/>.</summary>
    public (string host, int port) ServerEndpoint()
    {
        string s = (ServerAddress ?? "").Trim();
        int colon = s.LastIndexOf(':');
        if (colon < 0) return (s, DefaultPort);
        string p = s[(colon + 1)..];
        if (!int.TryParse(p, out int port) || port < 1 || port > 65535)
            throw new ConfigException($"bad port '{p}' in --server {s}");
        return (s[..colon], port);
    }
}

/// <summary>Start-up warnings about settings that leave this machine open.</summary>
internal static class SecurityBanner
{
    public static void Warn(Config cfg)
    {
        if (cfg.SharedKey.Length == 0)
            Log.Warn("No --key set: any machine that reaches this one can drive it. Set the same --key on both ends.");
    }
}
