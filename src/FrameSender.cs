using System.Threading.Channels;

namespace SynergyClone;

/// <summary>
/// High-throughput frame sender. Control frames (priority) go out ahead of clipboard data; a
/// clipboard payload is pre-chunked OUTSIDE the queue so a large image can never stall cursor
/// packets. All frames flow on one background task, in order per category.
///
/// File transfer frames use a SEPARATE bounded category so a transfer paces itself against the
/// wire instead of growing memory, and doesn't head-of-line-block clipboard pushes. Within the
/// file category the priority channel drains between chunks.
/// </summary>
internal sealed class FrameSender : IDisposable
{
    private readonly Conn _conn;
    private readonly Channel<byte[]> _priority = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Channel<byte[]> _bulk = Channel.CreateUnbounded<byte[]>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly Channel<byte[]> _files = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(FileQueueDepth) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// 16 frames at FileSender's 128 KB chunk size come to about 2 MB.
    /// </summary>
    private const int FileQueueDepth = 16;   // ~2 MB RAM ceiling for the category
    private static int _xferId;

    private volatile bool _faulted;
    public event Action? Faulted;

    public FrameSender(Conn conn)
    {
        _conn = conn;
        _ = Task.Run(Loop);   // intentionally unawaited; exits when all channels complete or a send fails
    }

    public void SendPriority(byte[] frame) { if (!_faulted) _priority.Writer.TryWrite(frame); }

    /// <summary>Pre-chunk a clipboard payload into frames and queue them on the bulk channel with a
    /// fresh transfer id, so a large image can never interleave with / stall cursor control frames
    /// (which sit on the separate priority channel).</summary>
    public void SendClipboard(byte[] clipboardDataPayload)
    {
        if (_faulted) return;
        var xferId = Interlocked.Increment(ref _xferId);
        foreach (var f in Msgs.ChunkFrames(clipboardDataPayload, xferId))
            _bulk.Writer.TryWrite(f);
    }

    /// <summary>Queue one file-transfer frame (manifest/chunk/end). Blocks the caller when the file
    /// lane is full (a huge transfer paces itself against the wire instead of ballooning memory) and
    /// THROWS if the sender already faulted — callers treat that as link-dead and stop, rather than
    /// enumerating gigabytes into the void.</summary>
    public void SendFileFrame(byte[] frame)
    {
        if (_faulted) throw new IOException("connection closed");
        // Blocks the calling thread while the lane is full. Once the writer is completed, the
        // write throws instead of waiting.
        _files.Writer.WriteAsync(frame).AsTask().GetAwaiter().GetResult();
    }

    public int NextTransferId() => Interlocked.Increment(ref _xferId);

    private async Task Loop()
    {
        try
        {
            while (true)
            {
                // Priority frames drain first.
                bool sentAny = false;
                // Every queued priority frame goes out before any bulk or file frame.
                while (_priority.Reader.TryRead(out var pf))
                {
                    // Coalesce back-to-back mouse moves: while the next queued frame is also a
                    // move, only the newer one is sent.
                    while (pf[0] == (byte)MsgType.MouseMove && _priority.Reader.TryPeek(out var nxt) &&
                           nxt[0] == (byte)MsgType.MouseMove && _priority.Reader.TryRead(out var nf))
                        pf = nf;
                    _conn.Send(pf);
                    sentAny = true;
                }
                // Only one bulk frame is sent per pass, so priority frames queued meanwhile go
                // ahead of the next clipboard chunk.
                if (_bulk.Reader.TryRead(out var bf)) { _conn.Send(bf); sentAny = true; }
                // One file frame per pass, then back to the top: the priority channel drains
                // between chunks and clipboard pushes interleave with file frames on the wire.
                if (_files.Reader.TryRead(out var ff)) { _conn.Send(ff); sentAny = true; }
                if (sentAny) continue;

                // Nothing ready: wait for the next item on any channel.
                using var idle = new CancellationTokenSource();
                var pwait = _priority.Reader.WaitToReadAsync(idle.Token).AsTask();
                var bwait = _bulk.Reader.WaitToReadAsync(idle.Token).AsTask();
                var fwait = _files.Reader.WaitToReadAsync(idle.Token).AsTask();
                // The wait tasks that did not fire are cancelled, so no waiter stays queued on a
                // channel, and the next pass creates fresh ones.
                await Task.WhenAny(pwait, bwait, fwait).ConfigureAwait(false);
                idle.Cancel();
                // Go round again unless all three channels have completed (every wait returned false);
                // a cancelled wait counts as not completed.
                if (!pwait.IsCompletedSuccessfully || pwait.Result ||
                    !bwait.IsCompletedSuccessfully || bwait.Result ||
                    !fwait.IsCompletedSuccessfully || fwait.Result)
                    continue;
                break;   // all sources done → stop TX
            }
        }
        catch (Exception ex)
        {
            // A send failure means the link is dead: stop accepting frames and raise Faulted once.
            if (!_faulted)
            {
                _faulted = true;
                _priority.Writer.TryComplete();   // wake/abort any producer waiting on this dead sender
                _bulk.Writer.TryComplete();
                _files.Writer.TryComplete();
                Log.Debug($"send loop stopped: {ex.Message}");
                // Runs at most once because of the _faulted guard. A handler exception is
                // swallowed so it cannot escape the loop task.
                try { Faulted?.Invoke(); } catch { }
            }
        }
    }

    public void Dispose()
    {
        // Completing the writers lets Loop send what is already queued and exit once every
        // WaitToReadAsync returns false.
        _faulted = true;   // stop accepting new sends; pending ones drain or are dropped
        _priority.Writer.TryComplete();
        _bulk.Writer.TryComplete();
        _files.Writer.TryComplete();
    }
}
