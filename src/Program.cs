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
            return 2;
        }
        if (cfg.SelfTest)
        {
            var (pass, fail) = CoreSelfTest.Run();
            Console.WriteLine($"{pass} passed, {fail} failed");
            return fail == 0 ? 0 : 1;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        RunClient(cfg, new ConsoleDesktop(cfg.MaxFilesMb * 1024L * 1024L, Console.In), cts);
        return 0;
    }

    /// <summary>Joins the client's parts and runs until <paramref name="cts"/> is cancelled.</summary>
    internal static void RunClient(Config cfg, ConsoleDesktop desktop, CancellationTokenSource cts)
    {
        Discovery.BroadcastOverride = cfg.Broadcast;
        using var discovery = new Discovery("client", cfg.Name, 0, cfg.SharedKey);
        discovery.Start();
        IInputInjector inj = cfg.DryRun ? new LoggingInjector() : desktop;
        new ClientApp(cfg, desktop, inj, desktop.Bounds, new StatusLog(), discovery).Run(cts.Token);
    }
}

/// <summary>The injector under --dry-run: every event is logged and nothing is injected.</summary>
internal sealed class LoggingInjector : IInputInjector
{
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
    public TrayState State { get; private set; } = TrayState.Waiting;
    public string Text { get; private set; } = "";

    public void Status(TrayState state, string text)
    {
        if (state == State && text == Text) return;
        State = state;
        Text = text;
        Log.Info($"Status: {state} — {text}");
    }
}
