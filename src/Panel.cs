using System.Text.Json;

namespace SynergyClone;

// Data shown by the control panel and the callbacks it can fire.
internal sealed class PanelStatus
{
    public string Version { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>
    /// Side, Target and WakeName have no initializer and stay null until set; the other strings
    /// start empty.
    /// </summary>
    public string Side { get; set; }
    public string SelfName { get; set; } = "";
    public string Target { get; set; }
    public string KeyFp { get; set; } = "";
    public string State { get; set; } = "waiting";
    public string StateText { get; set; } = "";
    public List<PeerDto> Peers { get; set; } = new();
    public string[] Logs { get; set; } = Array.Empty<string>();
    public bool StartupSupported { get; set; }
    public bool StartupEnabled { get; set; }
    public bool CanWake { get; set; }
    public string WakeName { get; set; }
}

internal sealed class PeerDto
{
    public string Name { get; set; } = "?";
    public string Role { get; set; } = "?";
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public bool Compatible { get; set; }
    public bool Connected { get; set; }
}

internal sealed class PanelOptions
{
    /// <summary>
    /// Status defaults to returning a fresh empty PanelStatus; the On* callbacks have no default
    /// and stay null until assigned.
    /// </summary>
    public Func<PanelStatus> Status = () => new PanelStatus();
    public Action<Side> OnSetSide;
    public Action<string, int> OnConnect;
    public Action OnReconnect;
    public Action OnQuit;
    public Action<bool> OnToggleStartup;
    public Action OnWake;
}
