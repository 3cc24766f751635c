// STAND-IN: this machine has no server that drives a client, so this console program stands in for
// one. It is built on the program's own Tls, Conn, Msgs, FrameSender, FileSender, FileReceiver and
// Discovery: it announces itself as a "server", accepts a client over TLS on 127.0.0.1, checks its
// key proof, pings it, prints every frame the client sends and sends what is typed on its input.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SynergyClone;

internal static class StandInServer
{
    private const string Usage = "usage: server [--port N] [--key KEY] [--name NAME] [--broadcast ADDR]";
    private const string Commands =
        "commands: move X Y | button B down|up | wheel DX DY | key VK SCAN FLAGS | type TEXT | active on|off | release | " +
        "text TEXT | clip TEXT | image FILE.png | files PATH... | offer PATH... | pull ID";
    private const long FileCap = 4L * 1024 * 1024 * 1024;

    private static string _key = "", _name = "server";
    private static readonly X509Certificate2 Cert = Tls.NewServerCert();
    private static readonly object _gate = new();
    private static readonly object _fileSendGate = new();
    private static Conn? _conn;
    private static volatile FrameSender? _sender;
    private static volatile Tuple<int, IReadOnlyList<FileEntry>>? _offer;

    private static int Main(string[] args)
    {
        int port = Config.DefaultPort;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
                switch (args[i])
                {
                    case "--port": port = int.Parse(Value()); break;
                    case "--key": _key = Value(); break;
                    case "--name": _name = Value(); break;
                    case "--broadcast": Discovery.BroadcastOverride = IPAddress.Parse(Value()); break;
                    default: throw new ArgumentException($"unknown option '{args[i]}'");
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
        using var discovery = new Discovery("server", _name, port, _key);
        discovery.Start();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Log.Info($"Stand-in server '{_name}' listening on 127.0.0.1:{port} (key fingerprint {discovery.KeyFp}).");
        Log.Info(Commands);
        new Thread(() => { for (;;) { var tcp = listener.AcceptTcpClient(); new Thread(() => Serve(tcp)) { IsBackground = true }.Start(); } })
            { IsBackground = true }.Start();
        // A client drops a link that is silent for 12 s, so a ping goes out every 4 s.
        new Thread(() => { for (;;) { Thread.Sleep(4000); _sender?.SendPriority(new[] { (byte)MsgType.Ping }); } })
            { IsBackground = true }.Start();
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            try { Command(line.Trim()); }
            catch (Exception ex) { Log.Warn("command failed: " + ex.Message); }
        }
        // No more input: keep serving until the process is stopped.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static void Serve(TcpClient tcp)
    {
        Conn? conn = null;
        try
        {
            conn = new Conn(tcp, Tls.AuthenticateServer(tcp.GetStream(), Cert));
            byte[] hello = conn.ReadFrame();
            if (hello[0] != (byte)MsgType.Hello) throw new IOException("the client sent no Hello");
            var r = new MsgReader(hello);
            ushort version = r.U16();
            string name = r.Str();
            byte[] nonce = r.BytesU16(), proof = r.BytesU16();
            int x = r.I32(), y = r.I32(), w = r.I32(), h = r.I32();
            uint caps = r.U32OrZero();
            byte[] certHash = Tls.CertHash(Cert);
            if (version != Msgs.ProtocolVersion || !Tls.Verify(Tls.ClientProof(_key, certHash, nonce), proof))
            {
                Log.Warn($"Client '{name}' failed the key check (wrong --key, or version {version}); closing.");
                conn.Dispose();
                return;
            }
            conn.Send(Msgs.HelloAck(_name, Tls.ServerProof(_key, certHash, nonce), 1u));
            Log.Info($"Client '{name}' connected: screen {w}x{h} at {x},{y}, caps {caps}.");
            var sender = new FrameSender(conn);
            lock (_gate)
            {
                // A newer client replaces the one before it.
                _sender?.Dispose();
                _conn?.Dispose();
                _conn = conn;
                _sender = sender;
            }
            var reassembler = new ChunkReassembler();
            using var rx = new FileReceiver(FileCap);
            for (;;) Receive(conn.ReadFrame(), reassembler, rx, sender);
        }
        catch (Exception ex) { Log.Warn("Client link closed: " + ex.Message); }
        finally
        {
            lock (_gate)
            {
                if (_conn == conn)
                {
                    _sender?.Dispose();
                    _sender = null;
                    _conn = null;
                }
            }
            conn?.Dispose();
        }
    }

    private static void Receive(byte[] f, ChunkReassembler reassembler, FileReceiver rx, FrameSender sender)
    {
        var r = new MsgReader(f);
        switch ((MsgType)f[0])
        {
            case MsgType.Pong: break;
            case MsgType.ClipboardText:
                Log.Info($"Clipboard from client: \"{Encoding.UTF8.GetString(f, 1, f.Length - 1)}\"");
                break;
            case MsgType.ClipboardData: ShowClipboard(Msgs.ParseClipboardData(f)); break;
            case MsgType.ClipboardChunk:
                byte[]? whole = reassembler.Feed(f);
                if (whole != null) ShowClipboard(Msgs.ParseClipboardData(whole));
                break;
            case MsgType.FilesBegin:
                var (bid, bentries) = Msgs.ParseFilesBegin(f);
                rx.Begin(bid, bentries);
                break;
            case MsgType.FilesChunk:
                int cid = r.I32(), cidx = r.I32();
                rx.Chunk(cid, cidx, f, 9, f.Length - 9);
                break;
            case MsgType.FilesEnd:
                List<string>? paths = rx.End(r.I32());
                if (paths != null)
                    Log.Info($"Files from client staged ({(rx.LastPullComplete ? "complete" : "incomplete")}): " + string.Join(", ", paths));
                break;
            case MsgType.FilesOffer:
                var (oid, oentries) = Msgs.ParseFilesBegin(f);
                Log.Info($"Client offers files (offer {oid}): " + string.Join(", ", oentries.Select(e => $"{e.Rel} ({e.Size} bytes)")) + $" — type: pull {oid}");
                break;
            case MsgType.FilesPull:
                int pid = r.I32();
                var offer = _offer;
                var entries = offer != null && offer.Item1 == pid ? offer.Item2 : Array.Empty<FileEntry>();
                Log.Info($"Client pulls offer {pid}: serving {entries.Count} file(s).");
                SendFiles(sender, pid, entries);
                break;
            default: Log.Info($"Frame 0x{f[0]:X2} ({f.Length} bytes) from client"); break;
        }
    }

    private static void ShowClipboard(ClipContent c) =>
        Log.Info("Clipboard from client: " + (c.Text != null ? $"\"{c.Text}\"" : "") + (c.Png != null ? $" image {c.Png.Length} bytes" : ""));

    private static void SendFiles(FrameSender s, int id, IReadOnlyList<FileEntry> entries) => Task.Run(() =>
    {
        // One transfer at a time, so the frames of two never interleave.
        lock (_fileSendGate)
        {
            try { FileSender.Send(id, entries, s.SendFileFrame); Log.Info($"Files sent (transfer {id})."); }
            catch (Exception ex) { Log.Warn("File send aborted: " + ex.Message); }
        }
    });

    private static void Command(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        string rest = line[w[0].Length..].Trim();
        FrameSender? s = _sender;
        if (s == null) { Log.Warn("No client connected."); return; }
        switch (w[0])
        {
            case "move": s.SendPriority(new MsgWriter(MsgType.MouseMove).I32(int.Parse(w[1])).I32(int.Parse(w[2])).ToArray()); break;
            case "button": s.SendPriority(new MsgWriter(MsgType.MouseButton).U8(byte.Parse(w[1])).Bool(w[2] == "down").ToArray()); break;
            case "wheel": s.SendPriority(new MsgWriter(MsgType.MouseWheel).I16(short.Parse(w[1])).I16(short.Parse(w[2])).ToArray()); break;
            case "key": s.SendPriority(new MsgWriter(MsgType.Key).U16(ushort.Parse(w[1])).U16(ushort.Parse(w[2])).U8(byte.Parse(w[3])).ToArray()); break;
            case "type": s.SendPriority(Msgs.KeyChar(rest)); break;
            case "active": s.SendPriority(new MsgWriter(MsgType.SetActive).Bool(w[1] == "on").ToArray()); break;
            case "release": s.SendPriority(new[] { (byte)MsgType.ReleaseAll }); break;
            case "text":
                byte[] t = Encoding.UTF8.GetBytes(rest);
                s.SendPriority(new MsgWriter(MsgType.ClipboardText).Raw(t, 0, t.Length).ToArray());
                break;
            case "clip": s.SendPriority(Msgs.ClipboardData(new ClipContent(rest, null))); break;
            case "image": s.SendClipboard(Msgs.ClipboardData(new ClipContent(null, File.ReadAllBytes(rest)))); break;
            case "files":
            case "offer":
                var entries = FileStaging.Enumerate(w.Skip(1), FileCap, out string? why);
                if (entries == null) { Log.Warn("Nothing to send" + (why != null ? ": " + why : "")); break; }
                int id = s.NextTransferId();
                if (w[0] == "files") { SendFiles(s, id, entries); break; }
                _offer = Tuple.Create(id, entries);
                s.SendPriority(Msgs.FilesOffer(id, entries));
                Log.Info($"Offered {entries.Count} file(s) as offer {id}; the client fetches them on paste.");
                break;
            case "pull": s.SendPriority(Msgs.FilesPull(int.Parse(w[1]))); break;
            default: Log.Info(Commands); return;
        }
    }
}
