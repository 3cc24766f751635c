/*
 * Parses the command line, then either runs the core self-test or runs the client, exiting 0 when
 * it returns. A bad option prints the message and usage and exits 2. RunClient joins discovery, an
 * injector, a status log, the client app, a wake store and the local control panel, whose
 * callbacks read the app's state and drive it. A background thread watches the connected server
 * every two seconds and records its MAC so the panel can send a wake-on-LAN packet to it.
 */
namespace SynergyClone;

internal static class Program
{
    private static int Main(string[] args)
    {
        Config cfg;
        try { cfg = Config.Parse(args); }
        catch (ConfigException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Config.Usage);
            // Exit code 2 marks a usage error, apart from a failed self-test, which returns 1.
            return 2;
        }
        if (cfg.SelfTest)
        {
            // The self-test replaces the client run, so no discovery, panel or desktop is created.
            var (pass, fail) = CoreSelfTest.Run();
            Console.WriteLine($"{pass} passed, {fail} failed");
            return fail == 0 ? 0 : 1;
        }
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process from ending on Ctrl+C, so cancellation reaches
        // app.Run and the using declarations dispose normally.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        // The 1024L makes the megabyte-to-byte product long: 4096 MB gives 4,294,967,296, which is
        // past the int range.
        RunClient(cfg, new ConsoleDesktop(cfg.MaxFilesMb * 1024L * 1024L, Console.In), cts);
        return 0;
    }

    /// <summary>Joins the client's parts and runs until <paramref name="cts"/> is cancelled.</summary>
    internal static void RunClient(Config cfg, ConsoleDesktop desktop, CancellationTokenSource cts, string neighbourTable = "/proc/net/arp")
    {
        Discovery.BroadcastOverride = cfg.Broadcast;
        using var discovery = new Discovery("client", cfg.Name, 0, cfg.SharedKey);
        discovery.Start();
        // Under --dry-run only input goes to the logger; the desktop still serves as the clipboard
        // backend and supplies the screen bounds.
        IInputInjector inj = cfg.DryRun ? new LoggingInjector() : desktop;
        var status = new StatusLog();
        var app = new ClientApp(cfg, desktop, inj, desktop.Bounds, status, discovery);
        var wake = new WakeStore();
        using var panel = new PanelServer(cfg.PanelPort, new PanelOptions
        {
            Status = () => new PanelStatus
            {
                Version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "",
                Role = "client",
                SelfName = cfg.Name,
                Target = app.CurrentTarget,
                KeyFp = discovery.KeyFp,
                State = status.State.ToString().ToLowerInvariant(),
                StateText = status.Text,
                Peers = discovery.Peers().Select(p => new PeerDto
                {
                    Name = p.Name, Role = p.Role, Ip = p.Ip, Port = p.Port,
                    Compatible = p.KeyFp == discovery.KeyFp,
                    Connected = p.IsServer && p.Name == app.ConnectedServerName,
                }).ToList(),
                Logs = Log.Recent(),
                StartupSupported = Startup.Supported,
                StartupEnabled = Startup.Enabled,
                CanWake = wake.Current != null,
                WakeName = wake.Current?.Name!,
            },
            OnConnect = app.SetTarget,
            OnReconnect = app.ForceReconnect,
            // A moment later, so the panel's answer goes out before the program stops.
            OnQuit = () => cts.CancelAfter(200),
            OnToggleStartup = on => Startup.Set(on, cfg.Args),
            OnWake = () =>
            {
                WakeTarget t = wake.Current;
                // Current stays null until RememberServer has stored a server, and the panel's
                // CanWake is false until then.
                if (t == null) return;
                Log.Info(WakeOnLan.Send(WakeOnLan.TryParseMac(t.Mac))
                    ? $"Wake-on-LAN packet sent to {t.Name} ({t.Mac})."
                    : $"Could not send a wake-on-LAN packet to {t.Name} ({t.Mac}).");
            },
        });
        // If the panel fails to start, the error is only logged and the client runs without it.
        try
        {
            panel.Start();
            Log.Info($"Control panel: http://127.0.0.1:{cfg.PanelPort}/");
        }
        catch (Exception ex) { Log.Warn($"Control panel unavailable on port {cfg.PanelPort}: {ex.Message}"); }
        // While connected, the server's MAC is learnt from the neighbour table so the panel can wake it.
        new Thread(() =>
        {
            while (!cts.Token.WaitHandle.WaitOne(2000)) RememberServer(app, discovery, wake, neighbourTable);
        }) { IsBackground = true, Name = "wake-learn" }.Start();
        // Blocks the calling thread; the wake-learn thread is a background thread and does not
        // keep the process alive.
        app.Run(cts.Token);
    }

    /// <summary>
    /// Called every two seconds until cancellation; it does nothing while no server is connected.
    /// </summary>
    private static void RememberServer(ClientApp app, Discovery discovery, WakeStore wake, string neighbourTable)
    {
        string? name = app.ConnectedServerName;
        if (name == null) return;
        // A discovered server's address, else the host of the chosen target.
        string target = app.CurrentTarget;
        string ip = discovery.Peers().FirstOrDefault(p => p.IsServer && p.Name == name)?.Ip
                    ?? target[..Math.Max(0, target.LastIndexOf(':'))];
        byte[] mac = WakeOnLan.NeighbourMac(ip, neighbourTable);
        // A null MAC, when the neighbour table has no entry, leaves the stored wake target as it
        // was.
        if (mac != null) wake.Remember(name, ip, mac);
    }
}

/// <summary>The injector under --dry-run: every event is logged and nothing is injected.</summary>
internal sealed class LoggingInjector : IInputInjector
{
    /// <summary>
    /// Reporting text support means typed text reaches TypeText and is logged as one string.
    /// </summary>
    public bool SupportsText => true;
    public void MoveTo(int x, int y) => Log.Info($"(dry-run) move {x},{y}");
    public void Button(byte button, bool down) => Log.Info($"(dry-run) button {button} {(down ? "down" : "up")}");
    public void Wheel(short dx, short dy) => Log.Info($"(dry-run) wheel {dx},{dy}");
    public void Key(ushort vk, ushort scan, bool extended, bool up) => Log.Info($"(dry-run) key vk={vk} scan={scan} {(up ? "up" : "down")}");
    public void TypeText(string text) => Log.Info($"(dry-run) type \"{text}\"");
    public void ReleaseAll() => Log.Info("(dry-run) release all");
}

/// <summary>Logs each status change and keeps the latest for the control panel.</summary>
internal sealed class StatusLog : IStatusSink
{
    /// <summary>
    /// Starts as Waiting with empty text; the panel status reads both.
    /// </summary>
    public TrayState State { get; private set; } = TrayState.Waiting;
    public string Text { get; private set; } = "";

    public void Status(TrayState state, string text)
    {
        // An identical repeat is dropped, so the log gets one line per real change.
        if (state == State && text == Text) return;
        State = state;
        Text = text;
        Log.Info($"Status: {state} — {text}");
    }
}
