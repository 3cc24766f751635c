/*
 * Runs in-process checks of the wire codecs and the file-transfer pipeline, counting passes and
 * failures through a local Check that logs each result. Each section builds known input, sends it
 * through a Msgs encoder or FileSender into the matching parser, ChunkReassembler or FileReceiver,
 * and compares the result byte for byte. File tests write real files under the system temp folder
 * and delete them afterwards on a best-effort basis. One section pushes frames over a loopback TCP
 * connection, with a second thread acting as the receiver. Only calls wrapped in Throws turn
 * exceptions into results; an exception from any other call leaves Run without returning counts.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SynergyClone;

/// <summary>
/// Self-tests for the framing, clipboard, file-transfer, authentication and
/// Wake-on-LAN codecs. Returns (passed, failed).
/// </summary>
internal static class CoreSelfTest
{
    /// <summary>
    /// Sections run in order and share only the two counters, so a failed check never stops later
    /// checks. An unguarded exception still ends the whole run.
    /// </summary>
    public static (int pass, int fail) Run()
    {
        // The edge sizes below are derived from this value: one byte below it, exactly at it, one
        // above it, and ChunkBytes*3+17 = 393,233 bytes.
        const int ChunkBytes = 128 * 1024;
        // 64 MiB (67,108,864 bytes), passed as the size cap both to FileStaging.Enumerate and to
        // every FileReceiver constructed here.
        const long TransferCap = 64L * 1024 * 1024;

        int pass = 0, fail = 0;
        // A local function, so it updates the enclosing pass and fail counters directly. Each call
        // logs exactly one PASS or FAIL line.
        void Check(string name, bool ok) { if (ok) { pass++; Log.Info("  PASS  " + name); } else { fail++; Log.Error("  FAIL  " + name); } }

        // (a) ChunkFrames: every produced frame is <= 2 MiB, and reassembling them
        //     gives back exactly the original bytes, at several sizes incl. edges.
        int[] sizes = { 1, 100, ChunkBytes - 1, ChunkBytes, ChunkBytes + 1,
                        ChunkBytes * 3 + 17, 5 * 1000 * 1000 };
        foreach (int n in sizes)
        {
            var data = new byte[n];
            // The pattern varies from byte to byte, so a misplaced or dropped byte changes the
            // comparison. For example, i=0 gives 7, i=1 gives 38 and i=9 gives 286 & 0xFF = 30.
            for (int i = 0; i < n; i++) data[i] = (byte)((i * 31 + 7) & 0xFF);

            // 12345 is the transfer id embedded in every produced frame.
            var frames = Msgs.ChunkFrames(data, 12345);
            // The cap is 2,097,152 bytes per frame.
            bool capOk = frames.TrueForAll(f => f.Length <= 2 * 1024 * 1024);

            var ra = new ChunkReassembler();
            byte[]? got = null;
            // Feed returns null until a transfer completes. The last non-null result is kept as
            // the reassembled buffer, and if none arrives, got stays null and the check fails.
            foreach (var f in frames) { var r = ra.Feed(f); if (r != null) got = r; }
            Check($"chunk[{n}] frames under cap + reassembles", capOk && got != null && got.AsSpan().SequenceEqual(data));
        }

        // (b) Two transfers interleaved (different transferIds) reassemble independently.
        {
            // 262,149 and 131,081 bytes, so the two transfers need different numbers of frames and
            // the longer one keeps going after the shorter finishes.
            var d1 = new byte[ChunkBytes * 2 + 5];
            var d2 = new byte[ChunkBytes + 9];
            for (int i = 0; i < d1.Length; i++) d1[i] = (byte)(i & 0xFF);
            for (int i = 0; i < d2.Length; i++) d2[i] = (byte)((i * 7) & 0xFF);
            var f1 = Msgs.ChunkFrames(d1, 1);
            var f2 = Msgs.ChunkFrames(d2, 2);
            var ra = new ChunkReassembler();
            byte[]? g1 = null, g2 = null;
            // Frames alternate f1[0], f2[0], f1[1], f2[1] and so on through one reassembler. The
            // index guards skip the list that has already run out.
            for (int i = 0; i < Math.Max(f1.Count, f2.Count); i++)
            {
                if (i < f1.Count) { var r = ra.Feed(f1[i]); if (r != null) g1 = r; }
                if (i < f2.Count) { var r = ra.Feed(f2[i]); if (r != null) g2 = r; }
            }
            Check("interleaved transfers reassemble independently",
                g1 != null && g1.AsSpan().SequenceEqual(d1) &&
                g2 != null && g2.AsSpan().SequenceEqual(d2));
        }

        // (c) Clipboard content: serialize->deserialize round-trip, text + png.
        foreach (var c in new[] { new ClipContent("hello", null), new ClipContent("café — 日本語 😀", null) })
        {
            // Encoding and parsing back must keep the text unchanged, including multi-byte UTF-8,
            // and the parsed Png must be null when none was given.
            var back = Msgs.ParseClipboardData(Msgs.ClipboardData(c));
            Check($"serialize/parse [{c.Describe()}]", back.Text == c.Text && back.Png == null);
        }
        // Throws counts any exception as a pass, so this check only shows that parsing fails, not
        // why it fails.
        Check("oversized item length rejected", Throws(() =>
            Msgs.ParseClipboardData(new byte[] { (byte)'B', 1, 2, 0xFF, 0xFF, 0xFF, 0x7F })));
        // The length field promises more data than the three trailing bytes supply, so parsing is
        // expected to throw.
        Check("item length past end rejected (no over-alloc)", Throws(() =>
            Msgs.ParseClipboardData(new byte[] { (byte)'B', 1, 2, 0, 0, 0, 0x10, 1, 2, 3 })));

        // (d) Streamed file transfer: the wire codecs round-trip byte-exact.
        {
            // FilesChunk header encodes (transferId, index) and the payload follows.
            var hdr = new byte[14];
            hdr[0] = (byte)MsgType.FilesChunk;
            BinaryPrimitives.WriteInt32LittleEndian(hdr.AsSpan(1), 7);            // transferId
            // 3 << 23 = 25,165,824.
            BinaryPrimitives.WriteInt32LittleEndian(hdr.AsSpan(5), 3 << 23);      // index (> old 24-bit packing range)
            BinaryPrimitives.WriteInt32LittleEndian(hdr.AsSpan(9), 0);            // payload len
            // Feed is called outside Throws, so this passes only if the zero-payload frame returns
            // null without throwing. A throw here would escape Run.
            bool fcOk = new ChunkReassembler().Feed(hdr) == null;                 // empty-data frame tolerated (no crash)
            // Feeding the second chunk of a transfer before its first must be rejected.
            var reasm2 = new ChunkReassembler();
            // A payload of ChunkBytes+50 bytes is split into at least two frames. Frame [1] is
            // then fed to a reassembler that has never seen frame [0].
            var bigChunks = Msgs.ChunkFrames(new byte[ChunkBytes + 50], 3);
            bool reasmO = Throws(() => reasm2.Feed(bigChunks[1]));              // out-of-order → rejected
            Check("reassembler tolerates lying total; rejects out-of-order", fcOk && reasmO);

            // End-to-end: a real multi-chunk file (with an empty file + a nested dir)
            // flows through enumerate → sender → receiver and lands byte-identical
            // under the pull staging dir.
            var src = Path.Combine(Path.GetTempPath(), "SynergyClone", "selftest-src-" + Guid.NewGuid().ToString("N")[..8]);
            // Creating docs/sub up front gives the enumeration a nested directory to walk.
            Directory.CreateDirectory(Path.Combine(src, "docs", "sub"));
            // 262,267 bytes with the same pattern as section (a), enough for a multi-chunk file.
            var big = Enumerable.Range(0, ChunkBytes * 2 + 123).Select(i => (byte)((i * 31 + 7) & 0xFF)).ToArray();
            var small = new byte[] { 9, 8, 7, 6, 5 };
            File.WriteAllBytes(Path.Combine(src, "report.txt"), big);
            File.WriteAllBytes(Path.Combine(src, "docs", "sub", "pic.bin"), small);
            File.WriteAllBytes(Path.Combine(src, "empty.dat"), Array.Empty<byte>());

            // The excluded-items output is discarded. Only the returned entries feed the sender.
            var entries = FileStaging.Enumerate(new[] { src }, TransferCap, out _);
            var frames = new List<byte[]>();
            // frames.Add acts as the frame sink, so every emitted frame is captured in order
            // before any of them is replayed into the receiver.
            FileSender.Send(1, entries, frames.Add);                              // capture all emitted frames
            using (var rx = new FileReceiver(TransferCap))
            {
                List<string>? staged = null;
                foreach (var f in frames)
                {
                    // The first byte of each frame selects the message type. Other types fall
                    // through the switch and are ignored.
                    switch ((MsgType)f[0])
                    {
                        case MsgType.FilesBegin:
                        {
                            var (tid, list) = Msgs.ParseFilesBegin(f);
                            rx.Begin(tid, list);
                            break;
                        }
                        case MsgType.FilesChunk:
                        {
                            // The reader yields the transfer id and the index. The payload starts
                            // at offset 9, after one type byte and two 4-byte integers, and runs
                            // for the rest of the frame.
                            var r2 = new MsgReader(f); int tid = r2.I32(), idx = r2.I32();
                            rx.Chunk(tid, idx, f, 9, f.Length - 9);
                            break;
                        }
                        case MsgType.FilesEnd:
                            // End returns the staged output paths. A single entry is expected, the
                            // root that holds the copied source folder's contents.
                            staged = rx.End(new MsgReader(f).I32());
                            break;
                    }
                }
                bool flOk = staged != null && staged.Count == 1;
                if (flOk)
                {
                    // The relative layout under the source folder must reappear under this root,
                    // including the nested docs/sub path.
                    var outDir = staged![0];
                    var p1 = Path.Combine(outDir, "report.txt");
                    var p2 = Path.Combine(outDir, Path.Combine("docs", "sub", "pic.bin"));
                    var p3 = Path.Combine(outDir, "empty.dat");
                    flOk = File.Exists(p1) && File.ReadAllBytes(p1).AsSpan().SequenceEqual(big)
                        && File.Exists(p2) && File.ReadAllBytes(p2).AsSpan().SequenceEqual(small)
                        && File.Exists(p3) && new FileInfo(p3).Length == 0
                        && rx.LastPullComplete;                                       // completeness gate
                    // The parent of outDir is deleted so the staging area does not pile up between
                    // runs. Cleanup errors are swallowed so they cannot fail the check.
                    try { Directory.Delete(Path.GetDirectoryName(outDir)!, true); } catch { }
                }
                try { Directory.Delete(src, true); } catch { }
                Check("streamed file transfer round-trip (multi-chunk + nested + empty file)", flOk);
            }

            // Chunks for two files arrive interleaved; each file must end up with
            // exactly its own bytes, appended in order and never truncated.
            using (var ooo = new FileReceiver(TransferCap))
            {
                // Begin declares sizes of 6 and 4 bytes. In this test the idx given to Chunk picks
                // the file by its position in this list, as the expected results show.
                ooo.Begin(7, new List<(string, long)> { ("a.bin", 6), ("b.bin", 4) });
                var a1 = Transfer7Chunk(0, new byte[] { 1, 2, 3 }); var b1 = Transfer7Chunk(1, new byte[] { 10, 20 });
                var a2 = Transfer7Chunk(0, new byte[] { 4, 5, 6 }); var b2 = Transfer7Chunk(1, new byte[] { 30, 40 });
                // Expected result: a.bin == 1..6, b.bin == 10,20,30,40.
                ooo.Chunk(7, 0, a1, 9, a1.Length - 9);
                // Each file receives two chunks, and they arrive alternating between the files.
                ooo.Chunk(7, 1, b1, 9, b1.Length - 9);
                ooo.Chunk(7, 0, a2, 9, a2.Length - 9);
                ooo.Chunk(7, 1, b2, 9, b2.Length - 9);
                var outs = ooo.End(7);
                // Two outputs must be returned and the pull must count as complete, since 3+3 and
                // 2+2 bytes match the declared sizes.
                bool oooOk = outs != null && outs.Count == 2 && ooo.LastPullComplete;
                if (oooOk)
                {
                    // Both files share the directory of the first output path, so that directory
                    // is read and then deleted.
                    var dir = Path.GetDirectoryName(outs![0])!;
                    var ga = File.ReadAllBytes(Path.Combine(dir, "a.bin"));
                    var gb = File.ReadAllBytes(Path.Combine(dir, "b.bin"));
                    oooOk = ga.AsSpan().SequenceEqual(new byte[] { 1, 2, 3, 4, 5, 6 })
                        && gb.AsSpan().SequenceEqual(new byte[] { 10, 20, 30, 40 });
                    try { Directory.Delete(dir, true); } catch { }
                }
                Check("receiver appends out-of-order chunks without truncation", oooOk);
            }
            // Structural fault: a file nested under another staged file must be
            // handled as an isolated fault, without throwing.
            using (var se = new FileReceiver(TransferCap))
            {
                // Here "foo" is declared as a file and also used as a parent directory by
                // "foo/bar.txt". The check passes only if Begin, Chunk and End all finish without
                // an exception escaping.
                var threw = Throws(() =>
                {
                    se.Begin(8, new List<(string, long)> { ("foo", 3), ("foo/bar.txt", 3) });
                    var c0 = Msgs.FilesChunk(8, 0, new byte[] { 1, 2, 3 }, 3);
                    se.Chunk(8, 0, c0, 9, c0.Length - 9);
                    se.End(8);
                });
                // Staging is discarded whether or not anything threw, so leftovers from the
                // conflicting layout are removed.
                se.DiscardStaging();
                Check("name/dir collision is isolated, not fatal", !threw);
            }
            // Teardown path using the completeness gate: an INCOMPLETE pull must be
            // distinguishable from a complete (including empty) one.
            using (var inc = new FileReceiver(TransferCap))
            {
                // The declared size is 10 bytes, but only one 4-byte chunk is delivered before
                // End.
                inc.Begin(9, new List<(string, long)> { ("big.bin", 10) });
                var c0 = Msgs.FilesChunk(9, 0, new byte[] { 1, 2, 3, 4 }, 4);
                inc.Chunk(9, 0, c0, 9, c0.Length - 9);
                inc.End(9);                                          // 4 of 10 bytes → incomplete
                bool incomplete = !inc.LastPullComplete;
                inc.DiscardStaging();
                using var emp = new FileReceiver(TransferCap);
                // A transfer with an empty file list and no chunks must still be reported complete
                // and return an empty output list.
                emp.Begin(10, new List<(string, long)>());
                var outs = emp.End(10);
                bool empty = emp.LastPullComplete && outs != null && outs.Count == 0;
                emp.DiscardStaging();
                Check("completeness gate: under-run incomplete, empty transfer complete", incomplete && empty);
            }
        }

        // (e) path-traversal sanitization keeps the resolved path inside the staging root
        Check("path traversal sanitized", Msgs.SanitizeName("../../etc/passwd") == "etc/passwd"
                                          && Msgs.SanitizeName(".. /.. /x") == "x"
                                          && Msgs.SanitizeName("/abs/x") == "abs/x"
                                          && !Msgs.SanitizeName("a/../../b").Contains(".."));

        // (e2) Real-socket path: a 5 MiB file streamed through FrameSender over a
        //      loopback TCP connection must arrive byte-identical.
        {
            // Port 0 lets the operating system pick a free loopback port, and the chosen port is
            // read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var bsrc = Path.Combine(Path.GetTempPath(), "SynergyClone", "netsrc-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(bsrc);
            // 5,242,957 bytes.
            var blob = new byte[5 * 1024 * 1024 + 77];                            // > 2 MiB ⇒ multi-chunk
            for (int i = 0; i < blob.Length; i++) blob[i] = (byte)((i * 131 + 17) & 0xFF);
            File.WriteAllBytes(Path.Combine(bsrc, "blob.bin"), blob);

            // The accept is started before Connect, so the blocking GetResult below finds the
            // pending connection.
            var acceptTask = listener.AcceptTcpClientAsync();
            var clientTcp = new TcpClient();
            clientTcp.Connect(IPAddress.Loopback, port);
            var serverTcp = acceptTask.GetAwaiter().GetResult();
            // After the single accept the listener is no longer needed.
            listener.Stop();
            var srvConn = new Conn(serverTcp, serverTcp.GetStream());
            var cliConn = new Conn(clientTcp, clientTcp.GetStream());
            bool netOk;
            using (var rx = new FileReceiver(TransferCap))
            {
                List<string>? staged = null;
                // The receiving side runs on its own thread while the main thread sends. TCP
                // buffers are finite, so sending and draining on one thread could block forever.
                var rt = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var f = cliConn.ReadFrame();
                            switch ((MsgType)f[0])
                            {
                                case MsgType.FilesEnd:
                                    staged = rx.End(new MsgReader(f).I32());
                                    // Returning on FilesEnd ends the thread. Any exception ends it
                                    // silently through the catch, leaving staged null so the check
                                    // fails.
                                    return;
                                case MsgType.FilesBegin:
                                {
                                    var (tid, list) = Msgs.ParseFilesBegin(f);
                                    rx.Begin(tid, list);
                                    break;
                                }
                                case MsgType.FilesChunk:
                                {
                                    var r2 = new MsgReader(f); int tid = r2.I32(), idx = r2.I32();
                                    rx.Chunk(tid, idx, f, 9, f.Length - 9);
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                })
                { IsBackground = true };
                rt.Start();

                var sender = new FrameSender(srvConn);
                var entries = FileStaging.Enumerate(new[] { bsrc }, TransferCap, out _);
                // The transfer id comes from the FrameSender, and its SendFileFrame is the frame
                // sink that writes to the server connection.
                FileSender.Send(sender.NextTransferId(), entries, sender.SendFileFrame);

                // Join waits at most 15 seconds. The staged list written by the receiver thread is
                // read only after Join has returned true.
                netOk = rt.Join(15000) && staged != null && staged.Count == 1;
                if (netOk)
                {
                    var p1 = Path.Combine(staged![0], "blob.bin");
                    netOk = File.Exists(p1) && File.ReadAllBytes(p1).AsSpan().SequenceEqual(blob);
                    try { Directory.Delete(Path.GetDirectoryName(staged[0])!, true); } catch { }
                }
                // The sender is disposed before the two connections it depends on.
                sender.Dispose();
                srvConn.Dispose(); cliConn.Dispose();
                try { Directory.Delete(bsrc, true); } catch { }
            }
            Check("streamed file transfer over socket (backpressure delivers 5 MB)", netOk);
        }

        // (f) authentication proofs: a correct key proof verifies; a wrong key fails
        {
            var cert = new byte[] { 1, 2, 3, 4 };
            var otherCert = new byte[] { 9, 9, 9, 9 };
            // A fresh nonce is used for each run. Every proof below uses the same nonce, so only
            // the changed input can explain a mismatch.
            var nonce = Tls.Nonce();
            var proof = Tls.ClientProof("secret", cert, nonce);
            // Each failing case changes exactly one input: the key, the certificate bytes (cert
            // against otherCert) or the proof direction.
            Check("key proof: matches with same key+cert, rejects wrong key / cert / direction",
                Tls.Verify(Tls.ClientProof("secret", cert, nonce), proof)
                && !Tls.Verify(Tls.ClientProof("other", cert, nonce), proof)
                && !Tls.Verify(Tls.ClientProof("secret", otherCert, nonce), proof)
                && !Tls.Verify(Tls.ServerProof("secret", cert, nonce), proof)); // direction separated
        }

        // (g) empty clipboard item
        Check("empty item parses to empty content", Msgs.ParseClipboardData(new byte[] { (byte)'B', 1, 1, 0, 0, 0, 0 }).IsEmpty);

        // (h) KeyChar serialize/parse round-trip (incl. non-ASCII UTF-8)
        {
            // A KeyChar frame is the type byte followed by the UTF-8 text, so decoding from offset
            // 1 must return the original string.
            var small = Msgs.KeyChar("@");
            bool a = small[0] == (byte)MsgType.KeyChar && Encoding.UTF8.GetString(small, 1, small.Length - 1) == "@";
            // "€" takes three UTF-8 bytes and "ß" takes two, giving a five-byte payload.
            var big = Msgs.KeyChar("€ß");
            bool b = Encoding.UTF8.GetString(big, 1, big.Length - 1) == "€ß";
            Check("KeyChar serialize/parse (ascii + multi-byte)", a && b);
        }

        // (i) Wake-on-LAN: MAC parsing (accepted/rejected forms) and the magic
        //     packet layout — 102 bytes, 6×FF, then the MAC repeated 16×.
        {
            // TryParseMac returns null for rejected input. The forms below cover colon, dash and
            // bare hex, plus the wrong length, all-zero, all-FF and non-hex cases.
            var mac = WakeOnLan.TryParseMac("AA:BB:CC:11:22:33");
            bool parsed = mac != null && mac.AsSpan().SequenceEqual(new byte[] { 0xAA, 0xBB, 0xCC, 0x11, 0x22, 0x33 });
            bool forms =
                WakeOnLan.TryParseMac("aa-bb-cc-11-22-33") != null &&
                WakeOnLan.TryParseMac("AABBCC112233") != null &&
                WakeOnLan.TryParseMac("AA:BB:CC:11:22") == null &&     // too short
                WakeOnLan.TryParseMac("00:00:00:00:00:00") == null &&  // degenerate MACs are refused
                WakeOnLan.TryParseMac("FF:FF:FF:FF:FF:FF") == null &&
                WakeOnLan.TryParseMac("GG:BB:CC:11:22:33") == null;    // non-hex
            var pkt = WakeOnLan.BuildPacket(mac!);
            // 6 + 16 × 6 = 102 bytes.
            bool layout = pkt.Length == 6 + 16 * 6 &&
                          pkt.AsSpan(0, 6).SequenceEqual(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            // Copy i sits at offset i*6, from 6 up to 96, so the last copy ends exactly at byte
            // 102. The loop stops at the first mismatch.
            for (int i = 1; i <= 16 && layout; i++)
                layout = pkt.AsSpan(i * 6, 6).SequenceEqual(mac!);
            bool formatted = WakeOnLan.Format(mac!) == "AA:BB:CC:11:22:33";
            // The non-short-circuit & evaluates every flag, though all of them are already
            // computed.
            Check("Wake-on-LAN: MAC parse/format + magic packet layout", parsed & forms & layout & formatted);
        }

        // (j) capability-negotiated message formats round-trip
        {
            var nonce = Tls.Nonce();
            var proof = new byte[32];
            // Arguments are the name, nonce, proof, two signed integers, two sizes and a caps
            // value. The reads below must follow the same order.
            var hello = Msgs.Hello("name", nonce, proof, -10, -20, 1920, 1080, 0x1u);
            var hr = new MsgReader(hello);
            // Each read advances the reader, so the && chain also checks field order. It stops at
            // the first mismatch.
            Check("Hello serialize/parse (with caps)",
                hr.U16() == 5 && hr.Str() == "name" && hr.BytesU16().AsSpan().SequenceEqual(nonce)
                && hr.BytesU16().Length == 32 && hr.I32() == -10 && hr.I32() == -20 && hr.I32() == 1920
                && hr.I32() == 1080 && hr.U32OrZero() == 0x1u
                && hello[0] == (byte)MsgType.Hello);

            var ack = Msgs.HelloAck("srv", proof, 0u);
            var ar = new MsgReader(ack);
            Check("HelloAck caps round-trip",
                ar.Str() == "srv" && ar.BytesU16().Length == 32 && ar.U32OrZero() == 0u && ack[0] == (byte)MsgType.HelloAck);

            // ParseFilesBegin is reused to parse a FilesOffer frame, so the check expects both
            // messages to share one list layout.
            var snap = new List<FileEntry> { new("x", "a/b.txt", 123), new("y", "c.bin", 9) };
            var ofb = Msgs.FilesOffer(55, snap);
            var (ot, ol) = Msgs.ParseFilesBegin(ofb);
            bool offOk = ofb[0] == (byte)MsgType.FilesOffer && ot == 55 && ol.Count == 2
                && ol[0].Item1 == "a/b.txt" && ol[0].Item2 == 123 && ol[1].Item2 == 9;
            var pl = Msgs.FilesPull(77);
            offOk &= pl[0] == (byte)MsgType.FilesPull && new MsgReader(pl).I32() == 77;
            Check("FilesOffer/FilesPull serialize/parse", offOk);
        }
        // Callers receive the totals. Details are only in the log lines written by Check.
        return (pass, fail);
    }

    /// <summary>
    /// Any exception type counts as thrown, so an unrelated failure inside the action also makes a
    /// rejection check pass.
    /// </summary>
    private static bool Throws(Action a) { try { a(); return false; } catch { return true; } }

    // Builds one chunk frame for transfer 7 at the given index.
    internal static byte[] Transfer7Chunk(int idx, byte[] d) => Msgs.FilesChunk(7, idx, d, d.Length);
}
