using System.Buffers.Binary;
using System.Text;

namespace SynergyClone;

/// <summary>
/// The first byte of every frame. KeyChar is 33 and ClipboardData is 'B'; MouseMove is 16, the
/// kind FrameSender coalesces.
/// </summary>
internal enum MsgType : byte
{
    Ping = 1,
    Pong = 2,
    Hello = 3,
    HelloAck = 4,
    MouseMove = 16,
    MouseButton = 17,
    MouseWheel = 18,
    Key = 19,
    KeyChar = 33,
    SetActive = 34,
    ReleaseAll = 35,
    ClipboardText = 48,
    ClipboardData = (byte)'B',
    ClipboardChunk = (byte)'C',
    FilesBegin = 80,
    FilesChunk = 81,
    FilesEnd = 82,
    FilesOffer = 83,
    FilesPull = 84,
}

/// <summary>Reads the little-endian fields that follow a frame's type byte; reading past the end
/// throws.</summary>
internal sealed class MsgReader
{
    private readonly byte[] _f;
    private int _pos = 1;   // the type byte is skipped

    public MsgReader(byte[] frame) { _f = frame; }

    /// <summary>The length is checked before anything is copied, so a lying length never allocates.</summary>
    private ReadOnlySpan<byte> Take(int n)
    {
        if (n < 0 || n > _f.Length - _pos) throw new InvalidDataException($"field of {n} bytes runs past the frame");
        var s = _f.AsSpan(_pos, n);
        _pos += n;
        return s;
    }

    public byte U8() => Take(1)[0];
    public bool Bool() => U8() != 0;
    public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
    public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
    public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public long I64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public byte[] Bytes(int n) => Take(n).ToArray();
    public byte[] BytesU16() => Bytes(U16());
    public string Str() => Encoding.UTF8.GetString(Take(U16()));

    /// <summary>0 when fewer than 4 bytes are left: an older peer sent no such field.</summary>
    public uint U32OrZero() => _f.Length - _pos >= 4 ? U32() : 0u;
}

/// <summary>Builds a frame: the type byte, then little-endian fields in call order.</summary>
internal sealed class MsgWriter
{
    private readonly MemoryStream _ms = new();

    public MsgWriter(MsgType type) { _ms.WriteByte((byte)type); }

    public MsgWriter U8(byte v) { _ms.WriteByte(v); return this; }
    public MsgWriter Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public MsgWriter I16(short v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(b, v); _ms.Write(b); return this; }
    public MsgWriter U16(ushort v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, v); _ms.Write(b); return this; }
    public MsgWriter I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _ms.Write(b); return this; }
    public MsgWriter U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _ms.Write(b); return this; }
    public MsgWriter I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _ms.Write(b); return this; }
    public MsgWriter Raw(byte[] b, int offset, int count) { _ms.Write(b, offset, count); return this; }

    public MsgWriter BytesU16(byte[] b)
    {
        if (b.Length > ushort.MaxValue) throw new ArgumentException("field longer than 65535 bytes");
        return U16((ushort)b.Length).Raw(b, 0, b.Length);
    }

    public MsgWriter Str(string s) => BytesU16(Encoding.UTF8.GetBytes(s));
    public byte[] ToArray() => _ms.ToArray();
}

/// <summary>Frame builders and parsers for the messages both ends exchange.</summary>
internal static class Msgs
{
    public const ushort ProtocolVersion = 5;
    /// <summary>Clipboard payload bytes per ClipboardChunk frame.</summary>
    public const int ClipChunkBytes = 128 * 1024;

    public static byte[] Pong => new[] { (byte)MsgType.Pong };

    public static byte[] Hello(string name, byte[] nonce, byte[] proof, int x, int y, int w, int h, uint caps) =>
        new MsgWriter(MsgType.Hello).U16(ProtocolVersion).Str(name).BytesU16(nonce).BytesU16(proof)
            .I32(x).I32(y).I32(w).I32(h).U32(caps).ToArray();

    public static byte[] HelloAck(string name, byte[] proof, uint caps) =>
        new MsgWriter(MsgType.HelloAck).Str(name).BytesU16(proof).U32(caps).ToArray();

    /// <summary>Type byte, then the UTF-8 text with no length.</summary>
    public static byte[] KeyChar(string text)
    {
        var t = Encoding.UTF8.GetBytes(text);
        return new MsgWriter(MsgType.KeyChar).Raw(t, 0, t.Length).ToArray();
    }

    private const byte ItemText = 1, ItemPng = 2;

    /// <summary>'B', an item count, then per item its kind (1 text, 2 PNG), length and bytes.</summary>
    public static byte[] ClipboardData(ClipContent c)
    {
        var items = new List<(byte Kind, byte[] Data)>();
        if (!string.IsNullOrEmpty(c.Text)) items.Add((ItemText, Encoding.UTF8.GetBytes(c.Text)));
        if (c.Png is { Length: > 0 }) items.Add((ItemPng, c.Png));
        var w = new MsgWriter(MsgType.ClipboardData).U8((byte)items.Count);
        foreach (var (kind, data) in items)
            w.U8(kind).I32(data.Length).Raw(data, 0, data.Length);
        return w.ToArray();
    }

    public static ClipContent ParseClipboardData(byte[] frame)
    {
        var r = new MsgReader(frame);
        string? text = null;
        byte[]? png = null;
        for (int n = r.U8(); n > 0; n--)
        {
            byte kind = r.U8();
            byte[] data = r.Bytes(r.I32());
            // Unknown kinds are skipped.
            if (kind == ItemText) text = Encoding.UTF8.GetString(data);
            else if (kind == ItemPng) png = data;
        }
        return new ClipContent(text, png);
    }

    /// <summary>Splits a clipboard payload into ClipboardChunk frames: transfer id, index, total
    /// length, then up to <see cref="ClipChunkBytes"/> of data.</summary>
    public static List<byte[]> ChunkFrames(byte[] payload, int xferId)
    {
        var frames = new List<byte[]>();
        for (int off = 0, i = 0; off < payload.Length; off += ClipChunkBytes, i++)
        {
            int n = Math.Min(ClipChunkBytes, payload.Length - off);
            frames.Add(new MsgWriter(MsgType.ClipboardChunk).I32(xferId).I32(i).I32(payload.Length).Raw(payload, off, n).ToArray());
        }
        return frames;
    }

    public static byte[] FilesBegin(int id, IReadOnlyList<FileEntry> entries) => Manifest(MsgType.FilesBegin, id, entries);
    public static byte[] FilesOffer(int id, IReadOnlyList<FileEntry> entries) => Manifest(MsgType.FilesOffer, id, entries);

    private static byte[] Manifest(MsgType type, int id, IReadOnlyList<FileEntry> entries)
    {
        var w = new MsgWriter(type).I32(id).I32(entries.Count);
        foreach (var e in entries) w.Str(e.Rel).I64(e.Size);
        return w.ToArray();
    }

    /// <summary>Parses FilesBegin and FilesOffer alike; every relative name goes through
    /// <see cref="SanitizeName"/>.</summary>
    public static (int, List<(string Rel, long Size)>) ParseFilesBegin(byte[] frame)
    {
        var r = new MsgReader(frame);
        int id = r.I32();
        var list = new List<(string Rel, long Size)>();
        for (int n = r.I32(); n > 0; n--)
        {
            string rel = SanitizeName(r.Str());
            list.Add((rel, r.I64()));
        }
        return (id, list);
    }

    /// <summary>File data starts at byte 9, after the transfer id and the file index.</summary>
    public static byte[] FilesChunk(int id, int index, byte[] buf, int n) =>
        new MsgWriter(MsgType.FilesChunk).I32(id).I32(index).Raw(buf, 0, n).ToArray();

    public static byte[] FilesEnd(int id) => new MsgWriter(MsgType.FilesEnd).I32(id).ToArray();
    public static byte[] FilesPull(int id) => new MsgWriter(MsgType.FilesPull).I32(id).ToArray();

    /// <summary>Keeps a peer's relative name inside the staging folder: '\' counts as '/', and
    /// empty, "." and ".." segments (after trimming) are dropped, so "../../x" and "/x" both give
    /// "x".</summary>
    public static string SanitizeName(string rel) =>
        string.Join('/', rel.Replace('\\', '/').Split('/')
            .Select(s => s.Trim())
            .Where(s => s.Length > 0 && s != "." && s != ".."));
}

/// <summary>Joins ClipboardChunk frames back into their payload, one transfer id at a time.</summary>
internal sealed class ChunkReassembler
{
    private sealed class Partial { public int Next; public readonly MemoryStream Data = new(); }
    private readonly Dictionary<int, Partial> _open = new();

    /// <summary>Returns the whole payload once its last chunk is in, else null. A chunk whose index
    /// is not the next one of its transfer throws.</summary>
    public byte[]? Feed(byte[] frame)
    {
        var r = new MsgReader(frame);
        int id = r.I32(), index = r.I32(), total = r.I32();
        // A total of 0 or less announces nothing to assemble; the frame is dropped.
        if (total <= 0) return null;
        if (index == 0) _open[id] = new Partial();
        if (!_open.TryGetValue(id, out var p) || p.Next != index)
        {
            _open.Remove(id);
            throw new InvalidDataException($"clipboard chunk {index} of transfer {id} out of order");
        }
        p.Next++;
        p.Data.Write(frame, 13, frame.Length - 13);
        if (p.Data.Length < total) return null;
        _open.Remove(id);
        if (p.Data.Length > total) throw new InvalidDataException($"clipboard transfer {id} overran its total");
        return p.Data.ToArray();
    }
}

/// <summary>Clipboard content that crosses the wire: text, a PNG image, or both.</summary>
internal sealed record ClipContent(string? Text, byte[]? Png)
{
    public bool IsEmpty => string.IsNullOrEmpty(Text) && (Png == null || Png.Length == 0);

    public string Describe()
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(Text)) parts.Add($"text {Text.Length} chars");
        if (Png is { Length: > 0 }) parts.Add($"image {Png.Length} bytes");
        return parts.Count > 0 ? string.Join(", ", parts) : "empty";
    }
}

/// <summary>One file of a copied selection: its local path, the relative name it travels under and
/// its size.</summary>
internal sealed record FileEntry(string Path, string Rel, long Size);
