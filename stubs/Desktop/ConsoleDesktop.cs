// STAND-IN: this machine has no desktop, so this class stands in for its mouse, keyboard and
// clipboard. It prints every event it would inject, keeps a 1920x1080 cursor and the keys and
// buttons held, and takes the local user's clipboard actions as lines typed on standard input:
//   copy TEXT | copy-image FILE.png | copy-files PATH... | paste
namespace SynergyClone;

internal sealed class ConsoleDesktop : IInputInjector, IClipboardBackend
{
    public const int Width = 1920, Height = 1080;

    private readonly long _capBytes;
    private readonly TextReader _input;
    private readonly object _gate = new();
    private readonly HashSet<byte> _buttons = new();
    private readonly HashSet<ushort> _keys = new();
    private (int Id, List<(string Rel, long Size)> Entries)? _offer;
    private int? _pulling;
    private int _pullChunks;

    public (int X, int Y) Cursor { get; private set; }
    public ClipContent? Clipboard { get; private set; }
    public List<string>? Files { get; private set; }
    public string? LastTyped { get; private set; }
    public int HeldCount { get { lock (_gate) return _buttons.Count + _keys.Count; } }

    public event Action<ClipContent>? LocalChanged;
    public event Action<IReadOnlyList<FileEntry>>? LocalFilesCopied;
    public event Action<int>? FilesPullRequested;

    public ConsoleDesktop(long capBytes, TextReader input)
    {
        _capBytes = capBytes;
        _input = input;
    }

    public (int x, int y, int w, int h) Bounds() => (0, 0, Width, Height);

    private static void Say(string msg) => Log.Info("[desktop] " + msg);

    // ---- mouse and keyboard ----
    public bool SupportsText => true;

    public void MoveTo(int x, int y)
    {
        Cursor = (Math.Clamp(x, 0, Width - 1), Math.Clamp(y, 0, Height - 1));
        Say($"mouse at {Cursor.X},{Cursor.Y}");
    }

    public void Button(byte button, bool down)
    {
        lock (_gate) { if (down) _buttons.Add(button); else _buttons.Remove(button); }
        Say($"button {button} {(down ? "down" : "up")}");
    }

    public void Wheel(short dx, short dy) => Say($"wheel {dx},{dy}");

    public void Key(ushort vk, ushort scan, bool extended, bool up)
    {
        lock (_gate) { if (up) _keys.Remove(vk); else _keys.Add(vk); }
        Say($"key vk={vk} scan={scan}{(extended ? " extended" : "")} {(up ? "up" : "down")}");
    }

    public void TypeText(string text)
    {
        LastTyped = text;
        Say($"typed \"{text}\"");
    }

    public void ReleaseAll()
    {
        lock (_gate)
        {
            foreach (var b in _buttons) Say($"button {b} released");
            foreach (var k in _keys) Say($"key vk={k} released");
            _buttons.Clear();
            _keys.Clear();
        }
    }

    // ---- clipboard ----
    public bool WantsDelayedFiles => true;

    public void Start() => new Thread(() =>
    {
        string? line;
        while ((line = _input.ReadLine()) != null) Handle(line);
    }) { IsBackground = true, Name = "desktop-input" }.Start();

    /// <summary>One line of the local user's actions.</summary>
    public void Handle(string line)
    {
        string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        string arg = w.Length > 1 ? w[1] : "";
        try
        {
            switch (w[0])
            {
                case "copy":
                    Copy(new ClipContent(arg, null));
                    break;
                case "copy-image":
                    Copy(new ClipContent(null, File.ReadAllBytes(arg)));
                    break;
                case "copy-files":
                    var entries = FileStaging.Enumerate(arg.Split(' ', StringSplitOptions.RemoveEmptyEntries), _capBytes, out string? why);
                    if (entries == null) { Say("nothing copied" + (why != null ? ": " + why : "")); break; }
                    Say($"copied {entries.Count} file(s)");
                    LocalFilesCopied?.Invoke(entries);
                    break;
                case "paste":
                    Paste();
                    break;
                default:
                    Say("commands: copy TEXT | copy-image FILE.png | copy-files PATH... | paste");
                    break;
            }
        }
        catch (Exception ex) { Say($"{w[0]} failed: {ex.Message}"); }
    }

    private void Copy(ClipContent c)
    {
        Clipboard = c;
        Files = null;
        Say("copied " + c.Describe());
        LocalChanged?.Invoke(c);
    }

    private void Paste()
    {
        int id;
        lock (_gate)
        {
            if (_offer == null)
            {
                if (Files != null) Say("paste: files " + string.Join(", ", Files));
                else Say("paste: " + (Clipboard == null ? "clipboard empty" : Clipboard.Text ?? Clipboard.Describe()));
                return;
            }
            id = _offer.Value.Id;
            _pulling = id;
            _pullChunks = 0;
        }
        Say($"paste: fetching offered files (offer {id})…");
        FilesPullRequested?.Invoke(id);
    }

    public void Set(ClipContent content)
    {
        lock (_gate) { Clipboard = content; Files = null; _offer = null; }
        Say("clipboard set: " + (content.Text != null ? $"\"{content.Text}\"" : "") + (content.Png != null ? $" image {content.Png.Length} bytes" : ""));
    }

    public void SetFiles(List<string> paths)
    {
        lock (_gate) { Files = paths; _offer = null; }
        Say("clipboard set: files " + string.Join(", ", paths));
    }

    public void OfferDelayedFiles(int id, List<(string Rel, long Size)> entries)
    {
        lock (_gate) { _offer = (id, entries); Files = null; }
        Say($"clipboard holds offered files (offer {id}): " + string.Join(", ", entries.Select(e => $"{e.Rel} ({e.Size} bytes)")) + " — type paste to fetch");
    }

    public bool DeliverPull(int id, List<string>? paths, bool complete)
    {
        lock (_gate)
        {
            if (_pulling != id) return false;
            _pulling = null;
            if (!complete || paths == null)
            {
                Say($"paste of offer {id} incomplete: nothing pasted");
                return true;
            }
            _offer = null;
            Files = paths;
        }
        Say($"pasted offer {id} ({_pullChunks} chunk(s)): " + string.Join(", ", paths));
        return true;
    }

    public void NotePullProgress(int id) { lock (_gate) if (_pulling == id) _pullChunks++; }

    public void FailActivePull()
    {
        lock (_gate)
        {
            if (_pulling == null) return;
            Say($"paste of offer {_pulling} failed");
            _pulling = null;
        }
    }

    public void Dispose() { }
}
