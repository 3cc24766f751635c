using System.Net.Sockets;
using System.Text;

namespace SynergyClone;

/// <summary>Synergy client: connects to the server, executes received input events locally, and exchanges clipboard.</summary>
internal sealed class ClientApp
{
    private readonly Config _cfg;
    private readonly IStatusSink _status;
    private readonly IClipboardBackend _clip;
    private readonly IInputInjector _inj;
    private readonly ScreenBounds _screen;
    private readonly Discovery? _discovery;
    private volatile FrameSender? _sender;
    private volatile Conn? _conn;

    public ClientApp(Config cfg, IClipboardBackend clip, IInputInjector inj, ScreenBounds screen, IStatusSink? status = null, Discovery? discovery = null)
    {
        _cfg = cfg;
        _clip = clip;
        _inj = inj;
        _screen = screen;
        _status = status ?? NullStatusSink.Instance;
        _discovery = discovery;
        // A negative setting counts as 0, so every non-empty selection then goes out as an offer;
        // for example, 5 MB gives 5,242,880 bytes.
        _thresholdBytes = Math.Max(0, cfg.EagerFileThresholdMb) * 1024L * 1024L;
        if (!string.IsNullOrWhiteSpace(cfg.ServerAddress))
        {
            (_targetHost, _targetPort) = cfg.ServerEndpoint();
        }
    }

    /// <summary>Drops the current connection (if any); the loop then reconnects using the latest resolved target.</summary>
    public void ForceReconnect()
    {
        Conn? c = _conn;
        if (c != null)
        {
            Log.Info("Reconnecting on request…");
            try { c.Dispose(); } catch { /* ignore */ }
        }
    }

    /// <summary>Picks a specific server to connect to (from the tray menu) and reconnects.</summary>
    public void SetTarget(string host, int port)
    {
        _targetHost = host;
        _targetPort = port;
        Log.Info($"Connecting to {host}:{port} (chosen)…");
        ForceReconnect();
    }

    /// <summary>Name of the server this client is currently connected to, or null.</summary>
    public string? ConnectedServerName => _connectedServer;

    /// <summary>The current target — "host:port" or a hint that it's auto-discovered.</summary>
    public string CurrentTarget => _targetHost.Length > 0 ? $"{_targetHost}:{_targetPort}" : "(auto-discover)";

    private (string host, int port)? ResolveTarget()
    {
        // A fixed or tray-chosen target always takes precedence over discovery; discovery is
        // consulted only while the host is empty.
        if (_targetHost.Length > 0) return (_targetHost, _targetPort);
        Discovery.Peer? best = _discovery?.BestServer();
        return best == null ? null : (best.Ip, best.Port);
    }

    public void Run(CancellationToken ct)
    {
        _clip.LocalChanged += content =>
        {
            if (_cfg.DryRun) return;
            FrameSender? s = _sender;
            if (s == null) return;
            s.SendClipboard(Msgs.ClipboardData(content));
            Log.Info("Clipboard → server (" + content.Describe() + ")");
        };
        _clip.LocalFilesCopied += entries =>
        {
            if (_cfg.DryRun) return;
            FrameSender? s = _sender;
            if (s == null) return;
            long total = entries.Sum(e => e.Size);
            // Big selections go out as files.offer (advertise now, wire only on paste — delayed
            // rendering) when the server supports it; small ones keep the original eager push.
            // The offer must NOT block the clipboard watcher's owner thread, so it's a priority
            // frame drained by the send thread.
            if ((_peerCaps & 1u) != 0 && total > _thresholdBytes) // server supports delayed files
            {
                // The offer is recorded before it goes out, so a pull the server sends right back
                // finds it. Only the latest offer is kept, and a new copy replaces it.
                int fid = s.NextTransferId();
                _offer = new OfferState(fid, entries);
                s.SendPriority(Msgs.FilesOffer(fid, entries));
                Log.Info($"Files offered to server ({entries.Count} file(s), {Math.Max(1L, total / 1024 / 1024)} MB — sent on paste)");
            }
            else
                StartFileSend(s, entries, "server", s.NextTransferId());
        };
        _clip.FilesPullRequested += id =>
        {
            // A paste wants the server's files. Record the id so the file.* frames (which would
            // otherwise be unsolicited) get committed to the pending pull; if there's no live
            // connection there is nothing to wait for, so fail the pull right away.
            FrameSender? s = _sender;
            if (s == null)
            {
                _clip.FailActivePull();
                return;
            }
            // The id is marked before the pull is sent; otherwise file frames that arrive quickly
            // would be treated as unsolicited and only staged.
            MarkPulling(id);
            s.SendPriority(Msgs.FilesPull(id));
        };
        _clip.Start();

        SecurityBanner.Warn(_cfg);
        if (_cfg.DryRun)
            Log.Warn("--dry-run: input is logged, not injected; clipboard is not modified");

        using CancellationTokenRegistration reg = ct.Register(() => { try { _conn?.Dispose(); } catch { /* ignore */ } });
        while (!ct.IsCancellationRequested)
        {
            (string host, int port)? target = ResolveTarget();
            if (target == null)
            {
                _status.Status(TrayState.Waiting, "Searching for a server on the network…");
                // Returns early on cancellation, so shutdown does not wait out the 2 s poll.
                ct.WaitHandle.WaitOne(2000);
                continue;
            }
            (string host, int port) = target.Value;
            TcpClient? tcp = null;
            try
            {
                Log.Info($"Connecting to {host}:{port} ...");
                _status.Status(TrayState.Waiting, $"Connecting to {host}…");
                tcp = new TcpClient();
                // A cancelled wait throws OperationCanceledException, which ends the loop instead
                // of reconnecting.
                if (!tcp.ConnectAsync(host, port).Wait(5000, ct))
                    throw new IOException("connect timed out");
                // If no frame arrives for 12 s, a read fails, which drops the connection and
                // starts a reconnect.
                tcp.ReceiveTimeout = 12000;
                // The server certificate feeds into both key proofs, so a proof made for one TLS
                // session does not match another.
                System.Net.Security.SslStream stream = Tls.AuthenticateClient(tcp.GetStream(), out byte[] cert);
                Conn conn = new(tcp, stream);
                var (bx, by, bw, bh) = _screen();

                byte[] cnonce = Tls.Nonce();
                byte[] proof = Tls.ClientProof(_cfg.SharedKey, cert, cnonce);
                // Capabilities we offer: delayed files when the clipboard backend wants them,
                // text injection when the local injector supports it.
                uint caps = (_clip.WantsDelayedFiles ? 1u : 0u)
                          | (_inj.SupportsText ? 2u : 0u);
                conn.Send(Msgs.Hello(_cfg.Name, cnonce, proof, bx, by, bw, bh, caps));

                byte[] ack;
                try { ack = conn.ReadFrame(); }
                catch { throw new IOException("server closed the connection during login (wrong --key, or version mismatch?)"); }
                if (ack[0] != (byte)MsgType.HelloAck) throw new IOException("server rejected the connection (mismatched --key?)");
                MsgReader ar = new(ack);
                string serverName = ar.Str();
                byte[] sigma = ar.BytesU16();
                // The server's proof is checked before its capabilities are read or any input is
                // executed.
                if (!Tls.Verify(Tls.ServerProof(_cfg.SharedKey, cert, cnonce), sigma))
                    throw new IOException("server failed key check (wrong --key, or a machine impersonating the server)");
                _peerCaps = ar.U32OrZero(); // 0 from a server that announces no capabilities
                // A connection is a fresh transfer context (especially across switching servers):
                // nothing may still be offered or in flight from the last one.
                _offer = null;
                ClearPulling();
                Log.Info($"Connected to server '{serverName}'. Sharing this screen ({bw}x{bh}).");
                _status.Status(TrayState.Connected, "Connected to " + serverName);

                _connectedServer = serverName;
                FrameSender sender = new(conn);
                // An SSL stream killed by a timed-out write is unusable — and the receive loop
                // still blocks on that same stream. Tear the connection down instead, so both
                // this receive loop and any task blocked in a clipboard Send abort now.
                sender.Faulted += () => { try { conn.Dispose(); } catch { /* ignore */ } };
                ChunkReassembler reassembler = new();
                // The connection and sender are published only after login. Until then, clipboard
                // handlers see no sender and drop changes, and ForceReconnect finds nothing to
                // drop.
                _conn = conn;
                _sender = sender;
                using FileReceiver fileRx = new(_cfg.MaxFilesMb * 1024L * 1024L);
                // This loop never ends normally; only a read or dispatch exception leaves it.
                for (;;)
                {
                    Dispatch(reassembler, fileRx, conn.ReadFrame());
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // A cancelled run is a deliberate stop, so it is not logged as a disconnect.
                if (!ct.IsCancellationRequested) Log.Warn("Disconnected: " + ex.Message);
            }
            finally
            {
                // A pull mid-flight must not be left hanging; a connection never serves one
                // across the reconnect, so fail it now.
                _clip.FailActivePull();
                // The sender is disposed before it is cleared, so a handler that still holds it
                // cannot keep sending on the dead link.
                _sender?.Dispose();
                _sender = null;
                _conn = null;
                _connectedServer = null;
                _peerCaps = 0;
                _offer = null;
                ClearPulling();
                // Keys or buttons still held down on this machine would otherwise stay stuck after
                // the link drops.
                _inj.ReleaseAll();
                try { tcp?.Close(); } catch { /* ignore */ }
            }
            if (ct.IsCancellationRequested) break;
            _status.Status(TrayState.Waiting, "Reconnecting…");
            // The 3 s pause keeps a refusing server from being hammered; cancellation cuts the
            // pause short.
            ct.WaitHandle.WaitOne(3000);
        }
        // The clipboard backend lives across reconnects and is shut down only once the loop exits.
        _clip.Dispose();
        Log.Info("Client stopped.");
    }

    private void Dispatch(ChunkReassembler reassembler, FileReceiver fileRx, byte[] f)
    {
        var r = new MsgReader(f);
        switch ((MsgType)f[0])
        {
            case MsgType.Ping: _sender?.SendPriority(Msgs.Pong); break;     // the server is waiting on this
            case MsgType.MouseMove: _inj.MoveTo(r.I32(), r.I32()); break;
            case MsgType.MouseButton: _inj.Button(r.U8(), r.Bool()); break;
            case MsgType.MouseWheel: _inj.Wheel(r.I16(), r.I16()); break;
            case MsgType.Key:
                {
                    // The fields are read in wire order: vk, then scan, then flags.
                    ushort vk = r.U16(), scan = r.U16();
                    byte flags = r.U8();
                    // Flag bit 0 becomes the third argument and bit 1 the fourth; the other bits
                    // are ignored.
                    _inj.Key(vk, scan, (flags & 1) != 0, (flags & 2) != 0);
                    break;
                }
            case MsgType.KeyChar:
                // Only a text payload of 1 to 63 bytes is typed; empty or longer frames are
                // dropped.
                if (f.Length > 1 && f.Length <= 64)
                    _inj.TypeText(Encoding.UTF8.GetString(f, 1, f.Length - 1));
                break;
            case MsgType.SetActive:
                if (r.Bool())
                {
                    Log.Info("-> This machine is now being controlled");
                    _status.Status(TrayState.Controlling, "Being controlled");
                }
                else
                {
                    Log.Info("<- Control returned to the server");
                    _status.Status(TrayState.Connected, "Connected (idle)");
                    // When control returns, anything still held down here is released.
                    _inj.ReleaseAll();
                }
                break;
            case MsgType.ReleaseAll: _inj.ReleaseAll(); break;
            case MsgType.ClipboardText:
                {
                    string t = Encoding.UTF8.GetString(f, 1, f.Length - 1);
                    Log.Info($"Clipboard ← server (text {t.Length} chars)");
                    if (_cfg.DryRun) Log.Info("(dry-run: clipboard not modified)"); else _clip.Set(new ClipContent(t, null));
                    break;
                }
            case MsgType.ClipboardData:
                ApplyClipboard(Msgs.ParseClipboardData(f));
                break;
            case MsgType.ClipboardChunk:
                {
                    // Feed returns null until every chunk of a clipboard payload has arrived.
                    byte[]? whole = reassembler.Feed(f);
                    if (whole != null) ApplyClipboard(Msgs.ParseClipboardData(whole));
                    break;
                }
            case MsgType.FilesBegin:
                (int fid, List<(string Rel, long Size)> fentries) = Msgs.ParseFilesBegin(f);
                // Begin throws when the manifest cannot be staged, for example when it exceeds the
                // file cap.
                try { fileRx.Begin(fid, fentries); }
                catch (Exception ex)
                {
                    Log.Warn("Rejecting incoming files: " + ex.Message);
                    // A pull whose manifest we can't stage: the pending pull must fail now.
                    if (EndPulling(fid))
                        _clip.FailActivePull();
                }
                break;
            case MsgType.FilesChunk:
                {
                    int cfid = r.I32();
                    int cidx = r.I32();
                    // The file data starts after 1 type byte and two 4-byte ids: 1 + 4 + 4 = 9.
                    fileRx.Chunk(cfid, cidx, f, 9, f.Length - 9);
                    // Only pull responses report progress to the waiting paste.
                    if (IsPulling(cfid))
                        _clip.NotePullProgress(cfid);
                    break;
                }
            case MsgType.FilesEnd:
                int eid = r.I32();
                List<string>? paths = fileRx.End(eid);
                // This is read right after End so it reflects this transfer.
                bool complete = fileRx.LastPullComplete;
                // EndPulling removes the id, so any later frames carrying it count as unsolicited.
                if (EndPulling(eid))
                {
                    // The transfer fulfilled a pull a paste is waiting on.
                    if (!_clip.DeliverPull(eid, complete ? paths : null, complete))
                        fileRx.DiscardStaging(); // nobody will ever consume these concrete files
                }
                else if (paths != null && paths.Count > 0)
                {
                    Log.Info($"Files ← server ({paths.Count} item(s) staged)");
                    if (_cfg.DryRun) Log.Info("(dry-run: clipboard not modified)"); else _clip.SetFiles(paths);
                }
                break;
            case MsgType.FilesOffer:
                (int oid, List<(string Rel, long Size)> oentries) = Msgs.ParseFilesBegin(f);
                // In dry-run an offer is neither shown nor pulled.
                if (!_cfg.DryRun)
                {
                    if (_clip.WantsDelayedFiles)
                    {
                        // Advertise the files without wiring a byte; only a paste requests the transfer.
                        _clip.OfferDelayedFiles(oid, oentries);
                    }
                    else
                    {
                        // Without delayed files the client pulls right away.
                        _sender?.SendPriority(Msgs.FilesPull(oid));
                    }
                }
                break;
            case MsgType.FilesPull:
                ServePull(r.I32());
                break;
            default: Log.Debug($"unexpected message 0x{f[0]:X2} from server"); break;
        }
    }

    /// <summary>The server asks for our files — started ONLY for an id our user copied;
    /// a stale request finds no matching offer and is answered with an empty transfer.</summary>
    private void ServePull(int id)
    {
        FrameSender? s = _sender;
        if (s == null) return;
        OfferState? o = _offer;
        // A pull for an id that is not the current offer still gets an answer, an empty transfer,
        // so the server does not wait on it.
        StartFileSend(s, o != null && o.Id == id ? o.Entries : Array.Empty<FileEntry>(), "server", id);
    }

    /// <summary>An offer our user copied and not yet redeemed — pulled only when the server
    /// asks (a paste need).</summary>
    private sealed record OfferState(int Id, IReadOnlyList<FileEntry> Entries);

    /// <summary>Pull ids with a paste waiting on them. file.* frames carrying one of those ids
    /// are committed to the pending request via DeliverPull; any other id is unsolicited and
    /// only staged.</summary>
    private readonly object _pullGate = new();
    private readonly HashSet<int> _pulledIds = new();

    /// <summary>
    /// Pull ids are touched from the clipboard backend's threads and from the receive loop, so
    /// every access is locked.
    /// </summary>
    private void MarkPulling(int id) { lock (_pullGate) _pulledIds.Add(id); }
    private bool IsPulling(int id) { lock (_pullGate) return _pulledIds.Contains(id); }

    /// <summary>Consumes the pull's membership; false if nobody asked for this id.</summary>
    private bool EndPulling(int id) { lock (_pullGate) return _pulledIds.Remove(id); }
    private void ClearPulling() { lock (_pullGate) _pulledIds.Clear(); }

    private void ApplyClipboard(ClipContent content)
    {
        if (content.IsEmpty) return;
        Log.Info("Clipboard ← server (" + content.Describe() + ")");
        // Still receive and decode, so the dry-run exercises the whole wire path.
        if (_cfg.DryRun) Log.Info("(dry-run: clipboard not modified)"); else _clip.Set(content);
    }

    private readonly long _thresholdBytes;

    /// <summary>Capabilities the server announced when accepting the connection; 0 while
    /// disconnected.</summary>
    private volatile uint _peerCaps;

    /// <summary>Files THIS client owns and offered (big selection): wired only when the server
    /// pulls them on a paste. Cleared on every (re)connect.</summary>
    private volatile OfferState? _offer;

    /// <summary>Serializes file sends: pulls and eager pushes share one connection, and their
    /// frames must not interleave.</summary>
    private readonly object _fileSendGate = new();

    private void StartFileSend(FrameSender s, IReadOnlyList<FileEntry> entries, string dest, int id)
    {
        long total = entries.Sum(e => e.Size);
        Task.Run(() =>
        {
            lock (_fileSendGate)
            {
                // A send queued before a reconnect finds a different sender and sends nothing, so
                // old files never reach the new server.
                if (!ReferenceEquals(_sender, s)) return; // a new connection: nothing of ours flows
                try
                {
                    // The size is shown as at least 1 MB; for example, 300 KB gives 0 in whole MB,
                    // which is displayed as 1.
                    Log.Info($"Files → {dest} ({entries.Count} file(s), {Math.Max(1L, total / 1024 / 1024)} MB)…");
                    FileSender.Send(id, entries, s.SendFileFrame);
                    Log.Info($"Files → {dest}: done.");
                }
                catch (Exception ex) { Log.Warn("File send aborted: " + ex.Message); }
            }
        });
    }

    // Connection endpoint: a fixed server address when given, otherwise the roster's best candidate.
    // Can be switched at runtime via the "Connect to…" tray menu; ForceReconnect drops the current link so it
    // reconnects to the new target right away.
    private volatile string _targetHost = ""; // "" = auto-discover
    private volatile int _targetPort;
    private volatile string? _connectedServer;
}
