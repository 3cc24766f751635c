namespace SynergyClone;

/// <summary>What the tray (or any status display) shows.</summary>
internal enum TrayState { Waiting, Connected, Controlling }

internal interface IStatusSink
{
    void Status(TrayState state, string text);
}

internal sealed class NullStatusSink : IStatusSink
{
    public static readonly NullStatusSink Instance = new();
    public void Status(TrayState state, string text) { }
}

/// <summary>This machine's screen: origin and size.</summary>
internal delegate (int x, int y, int w, int h) ScreenBounds();

/// <summary>Where a client's screen sits next to the server's (a server-role setting).</summary>
internal enum Side { Left, Right, Top, Bottom }

/// <summary>Executes received input on this machine.</summary>
internal interface IInputInjector
{
    void MoveTo(int x, int y);
    void Button(byte button, bool down);
    void Wheel(short dx, short dy);
    /// <summary>Bit 0 of the wire's flag byte marks an extended key, bit 1 a release.</summary>
    void Key(ushort vk, ushort scan, bool extended, bool up);
    void TypeText(string text);
    /// <summary>Lets go of every key and button still held down.</summary>
    void ReleaseAll();
    bool SupportsText { get; }
}

/// <summary>This machine's clipboard, including copied files and delayed (pasted-on-demand) offers.</summary>
internal interface IClipboardBackend : IDisposable
{
    /// <summary>The local user copied text or an image.</summary>
    event Action<ClipContent> LocalChanged;
    /// <summary>The local user copied files.</summary>
    event Action<IReadOnlyList<FileEntry>> LocalFilesCopied;
    /// <summary>A paste needs the files of the peer's offer with this id.</summary>
    event Action<int> FilesPullRequested;

    void Start();
    void Set(ClipContent content);
    void SetFiles(List<string> paths);
    bool WantsDelayedFiles { get; }
    /// <summary>Puts the peer's files on the clipboard without their bytes; a paste asks for them.</summary>
    void OfferDelayedFiles(int id, List<(string Rel, long Size)> entries);
    /// <summary>Hands the pulled files (null when incomplete) to the waiting paste; false when no
    /// paste waits for this id.</summary>
    bool DeliverPull(int id, List<string>? paths, bool complete);
    void NotePullProgress(int id);
    /// <summary>The waiting paste, if any, gets nothing.</summary>
    void FailActivePull();
}
