using System.Diagnostics;
using System.IO.Compression;

namespace SynergyClone;

/// <summary>
/// File transfer: copy one or more files/folders on one machine and paste them onto the other.
/// Files ride in-band as ordinary frames and are staged in a temp folder on arrival; a local paste
/// then performs a normal OS file copy out of the staging area. The selection is bounded by a
/// size cap so it's never silently huge.
/// </summary>
internal static class FileStaging
{
    private static int _seq;

    /// <summary>Root staging dir: &lt;temp&gt;/SynergyClone/incoming.</summary>
    public static string Root => Path.Combine(Path.GetTempPath(), "SynergyClone", "incoming");

    /// <summary>Resolve selected paths to a flat file list (folders expanded recursively).
    /// Returns null when the selection is empty; sets <paramref name="skipReason"/> and returns null
    /// when the total exceeds the cap.</summary>
    public static IReadOnlyList<FileEntry>? Enumerate(IEnumerable<string> paths, long capBytes, out string? skipReason)
    {
        skipReason = null;
        var entries = new List<FileEntry>();
        long total = 0;
        foreach (var raw in paths)
        {
            // Blank and whitespace-only entries are ignored.
            var path = raw.Trim();
            if (path.Length == 0) continue;
            try
            {
                if (Directory.Exists(path))
                {
                    var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Paths are made relative to the folder's parent so they keep the folder name:
                    // C:\a\photos\x\y.jpg becomes "photos/x/y.jpg". Separators are trimmed first
                    // because GetDirectoryName of "C:\a\photos\" is "C:\a\photos" itself.
                    var rootParent = Path.GetDirectoryName(trimmed) ?? trimmed;
                    foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    {
                        var size = new FileInfo(f).Length;
                        total += size;
                        // The total runs across the whole selection, and going over the cap drops
                        // everything instead of sending a partial set. A 100 MB cap reports "over
                        // 100 MB".
                        if (total > capBytes) { skipReason = $"over {capBytes / 1024 / 1024} MB"; return null; }
                        // Relative paths go out with '/' separators, and the receiver maps them
                        // back to its local separator.
                        entries.Add(new FileEntry(f, Path.GetRelativePath(rootParent, f).Replace('\\', '/'), size));
                    }
                }
                else if (File.Exists(path))
                {
                    var size = new FileInfo(path).Length;
                    total += size;
                    if (total > capBytes) { skipReason = $"over {capBytes / 1024 / 1024} MB"; return null; }
                    entries.Add(new FileEntry(path, Path.GetFileName(path), size));
                }
            }
            catch (Exception ex) { Log.Warn($"Could not read '{path}': {ex.Message}"); }
        }
        return entries.Count > 0 ? entries : null;
    }

    /// <summary>Fresh staging directory for an arriving transfer (old ones are pruned up front).</summary>
    public static string NewStagingDir()
    {
        PruneOld();
        // The counter suffix keeps two transfers started in the same second in separate folders.
        var dir = Path.Combine(Root, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Interlocked.Increment(ref _seq));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void PruneOld()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            // Only folders last written over two hours ago are removed. Each delete is tried on
            // its own, so one locked folder does not stop the rest.
            var cutoff = DateTime.Now.AddHours(-2);
            foreach (var d in Directory.GetDirectories(Root))
                try { if (Directory.GetLastWriteTime(d) < cutoff) Directory.Delete(d, true); } catch { }
        }
        catch { }
    }
}

/// <summary>Streams an enumerated file list as frames (manifest/chunk/end).</summary>
internal static class FileSender
{
    public static void Send(int id, IReadOnlyList<FileEntry> files, Action<byte[]> sendFrame)
    {
        // Announce the ACTUAL sizes: the selection is enumerated before the transfer starts, and
        // a file that grew in between would make its chunks overrun the receiver's fixed entries.
        // The receiver writes to fixed offsets and runs to exactly Size bytes.
        var actual = new List<FileEntry>(files.Count);
        foreach (var f in files)
        {
            var live = f.Size;
            try { live = new FileInfo(f.Path).Length; } catch { } // can't stat now → ship as enumerated
            // Builds a record copy with the live size and leaves the caller's list untouched.
            actual.Add(live == f.Size ? f : f with { Size = live });
        }
        sendFrame(Msgs.FilesBegin(id, actual));
        var buf = new byte[128 * 1024];
        for (int i = 0; i < actual.Count; i++)
        {
            FileStream fs;
            // FileShare.ReadWrite allows reading a file that another process still holds open for
            // writing.
            try { fs = new FileStream(actual[i].Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
            catch (Exception ex) { Log.Warn($"Could not open '{actual[i].Path}' to send: {ex.Message}"); continue; }
            using (fs)
            {
                int n;
                while ((n = fs.Read(buf)) > 0)
                    sendFrame(Msgs.FilesChunk(id, i, buf, n));
            }
        }
        sendFrame(Msgs.FilesEnd(id));
    }
}

/// <summary>
/// Stages an arriving file list to disk AS chunks come in — no whole-payload buffering. Memory per
/// transfer is bounded by one chunk + the file paths.
/// </summary>
internal sealed class FileReceiver : IDisposable
{
    /// <summary>True if the transfer that completed most recently left every file fully staged.</summary>
    public bool LastPullComplete { get; private set; }

    private sealed class Entry
    {
        public required string Full;
        public long Size;        // expected
        public long Written;
        public bool Errored;     // I/O failure on this entry
    }

    private readonly object _gate = new();
    private int _id = -1;
    private string _dir = "";
    private readonly List<Entry> _files = new();
    private FileStream? _open;
    private int _openIndex = -1;
    private readonly long _hardCeiling;
    // Case-insensitive on Windows: folder names differing only in case collide on the NTFS paste
    // target.
    private readonly HashSet<string> _topLevel;

    public FileReceiver(long hardCeilingBytes)
    {
        _hardCeiling = hardCeilingBytes;
        _topLevel = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    /// <summary>Expand the manifest into a fresh staging dir: start a brand-new transfer (drop any
    /// partial one). Pre-creates every file (empty) and its directories so chunk writes are plain
    /// seeks; a single unwritable path (e.g. a Unix-only name) drops only that file.</summary>
    public void Begin(int id, List<(string Rel, long Size)> files)
    {
        lock (_gate)
        {
            // A new manifest always discards any unfinished transfer along with its staging
            // folder.
            AbortNoLock();
            long total = 0;
            foreach (var (_, size) in files)
            {
                // The comparison is written as size > ceiling - total so the sum never overflows,
                // and negative sizes are refused. With a ceiling of 100, total 90 and size 20, 20
                // > 10 throws before anything is staged.
                if (size < 0 || size > _hardCeiling - total)
                    throw new IOException($"incoming files exceed {_hardCeiling / 1024 / 1024} MB");
                total += size;
            }
            _id = id;
            _dir = FileStaging.NewStagingDir();
            _files.Clear(); _topLevel.Clear();
            var sep = Path.DirectorySeparatorChar;
            foreach (var (rel, size) in files)
            {
                // Path.Combine returns rel itself when rel is rooted, and ".." segments can climb
                // out, so the containment check below is needed.
                var full = Path.Combine(_dir, rel.Replace('/', sep));
                var e = new Entry { Full = full, Size = size };
                var inside = IsInsideStaging(full);
                try
                {
                    if (!inside) throw new IOException("path leaves the staging folder");
                    Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                    // Pre-creating means zero-byte files, which never receive a chunk, still exist
                    // at paste time.
                    using (new FileStream(full, FileMode.Create, FileAccess.Write)) { } // pre-create empty
                }
                catch (Exception ex)
                {
                    // A bad path on THIS file (e.g. Unix-only name, or a filename reserved on
                    // Windows like CON/AUX) must not kill the WHOLE transfer: mark it errored and
                    // move on — its data is skipped at write time, so the paste lands every file
                    // that DID stage.
                    e.Errored = true;
                    Log.Warn($"Cannot stage '{rel}': {ex.Message}");
                }
                // Errored entries are still added so list indices match the sender's manifest
                // order.
                _files.Add(e);
                if (!inside) continue;
                var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // The set dedups first segments, so "photos/a.jpg" and "photos/b.jpg" yield one
                // root, <dir>/photos.
                _topLevel.Add(Path.Combine(_dir, parts.Length > 0 ? parts[0] : rel));
            }
            Log.Info($"Receiving {files.Count} file(s), {total / 1024 / 1024} MB → staging…");
        }
    }

    private bool IsInsideStaging(string full)
    {
        try
        {
            // The trailing separator stops a sibling such as "<dir>-x" from passing the prefix
            // test.
            return Path.GetFullPath(full).StartsWith(Path.GetFullPath(_dir) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
        }
        catch { return false; }
    }

    public void Chunk(int id, int index, byte[] data, int offset, int len)
    {
        lock (_gate)
        {
            // -1 marks no active transfer, and chunks for any other id are dropped.
            if (_id <= 0 || id != _id) return;
            if (index < 0 || index >= _files.Count) return;
            var e = _files[index];
            if (e.Errored) return; // stays broken; paste reports incomplete
            // Clamp to the expected size so a misbehaving/malicious peer can't grow a file past the
            // size it announced.
            long remaining = e.Size - e.Written;
            // With Size 1000, Written 900 and a 128-byte chunk, only 100 bytes are written. Later
            // chunks for that file are ignored.
            if (len > remaining) len = (int)Math.Max(0, remaining);
            if (len <= 0) return;
            try
            {
                if (_openIndex != index)
                {
                    _open?.Dispose();
                    // The stream stays open across consecutive chunks of one file and is reopened
                    // only when the index changes.
                    _open = new FileStream(e.Full, FileMode.OpenOrCreate, FileAccess.Write);
                    _openIndex = index;
                }
                // Seeking to Written pins each chunk to its expected offset, whatever the stream
                // position.
                _open.Seek(e.Written, SeekOrigin.Begin);
                _open.Write(data, offset, len);
                e.Written += len;
            }
            catch (Exception ex)
            {
                e.Errored = true;
                _open?.Dispose(); _open = null; _openIndex = -1;
                Log.Warn($"Write failed for staged file #{index}: {ex.Message}");
            }
        }
    }

    /// <summary>Flush the transfer. Returns the staging roots to present for paste (distinct
    /// top-level entries, so a folder pastes as the folder, not its expanded contents), or null if
    /// this was stale. <see cref="LastPullComplete"/> tells whether every file arrived.</summary>
    public List<string>? End(int id)
    {
        lock (_gate)
        {
            if (_id <= 0 || id != _id) return null;
            _open?.Dispose(); _open = null; _openIndex = -1;
            bool complete = true;
            foreach (var f in _files)
                if (f.Errored || f.Written < f.Size)
                {
                    complete = false;
                    if (!f.Errored) Log.Debug($"staged file short ({f.Written}/{f.Size}): {f.Full}");
                }
            LastPullComplete = complete;
            var roots = _topLevel.ToList();
            // Resetting the id makes late chunks get ignored, while the staging folder stays for
            // the paste because AbortNoLock deletes it only while a transfer is active.
            _id = -1;
            return roots;
        }
    }

    public void Abort() { lock (_gate) AbortNoLock(); }

    /// <summary>Delete the current staging folder (e.g. when the peer disconnected).</summary>
    public void DiscardStaging()
    {
        lock (_gate)
        {
            // This removes the folder even after End has finished the transfer.
            try { if (_dir.Length > 0 && Directory.Exists(_dir)) Directory.Delete(_dir, true); } catch { }
        }
    }

    private void AbortNoLock()
    {
        _open?.Dispose(); _open = null; _openIndex = -1;
        if (_id > 0 && Directory.Exists(_dir))
            try { Directory.Delete(_dir, true); } catch { }
        _id = -1;
    }

    public void Dispose() => Abort();
}
