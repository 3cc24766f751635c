using System.Buffers.Binary;
using System.Net.Sockets;

namespace SynergyClone;

/// <summary>
/// One link to the peer: frames carry a 4-byte little-endian length prefix. Sends are serialized so
/// several threads can share the link; one thread reads.
/// </summary>
internal sealed class Conn : IDisposable
{
    /// <summary>Largest frame accepted: room for a ClipboardChunk or FilesChunk frame, far under
    /// what a lying length could make us allocate.</summary>
    public const int MaxFrame = 4 * 1024 * 1024;

    private readonly TcpClient _tcp;
    private readonly Stream _stream;
    private readonly object _sendGate = new();

    public Conn(TcpClient tcp, Stream stream)
    {
        _tcp = tcp;
        _stream = stream;
    }

    public void Send(byte[] frame)
    {
        // Prefix and frame go out in one write, so the peer never sees a prefix without its frame.
        var buf = new byte[4 + frame.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buf, frame.Length);
        frame.CopyTo(buf, 4);
        lock (_sendGate)
        {
            _stream.Write(buf);
            _stream.Flush();
        }
    }

    /// <summary>Blocks for the next frame; throws when the link closes or a length is out of range.</summary>
    public byte[] ReadFrame()
    {
        var len = new byte[4];
        _stream.ReadExactly(len);
        int n = BinaryPrimitives.ReadInt32LittleEndian(len);
        if (n <= 0 || n > MaxFrame) throw new IOException($"frame length {n} out of range");
        var frame = new byte[n];
        _stream.ReadExactly(frame);
        return frame;
    }

    public void Dispose()
    {
        try { _stream.Dispose(); } catch { /* ignore */ }
        try { _tcp.Close(); } catch { /* ignore */ }
    }
}
