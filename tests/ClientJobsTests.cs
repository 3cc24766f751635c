/*
 * Runs the real client on a thread of its own (RunningClient) against the Peer server end on
 * loopback, drives it with frames built by MsgWriter and Msgs, and checks the client's
 * ConsoleDesktop, its log lines and the frames it sends back. In each test the client is given the
 * Peer's port with --server or finds it by Discovery. Accept then completes TLS, the key proof and
 * a ping round trip, so frames sent after it reach a client whose sender is already running. The
 * client works on its own thread, so checks wait with Until, which polls every 20 ms for up to 10
 * s.
 */
using System.Text;
using Xunit;
using static SynergyClone.Tests.RunningClient;

namespace SynergyClone.Tests;

public class ClientJobsTests
{
    [Fact]
    public void ConnectsByServerWithTheKeyAndRetriesAfterAWrongOne()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k1", "--name", "job1");
        // The client proves key k1, so checking with "other" fails Verify and Accept closes the
        // link and returns null; the client must then log the refusal and retry, which the second
        // Accept answers with the right key.
        Assert.Null(peer.Accept("other"));
        Until(() => Logged("server closed the connection during login (wrong --key"), "the refusal");
        using var conn = peer.Accept("k1");
        Assert.NotNull(conn);
        Assert.Equal("job1", peer.ClientName);
    }

    [Fact]
    public void FindsTheServerByDiscovery()
    {
        using var peer = new Peer();
        // BroadcastOverride is static, so the test aims announcements at the loopback broadcast
        // address, which RunningClient also passes to the client.
        Discovery.BroadcastOverride = System.Net.IPAddress.Parse("127.255.255.255");
        // A second announcer under another key and name on the next port; the client, given k2,
        // has to choose the announcement that matches its key and reach the Peer.
        using var other = new Discovery("server", "a-wrong-key", peer.Port + 1, "not-ours");
        using var announce = new Discovery("server", "mine", peer.Port, "k2");
        other.Start();
        announce.Start();
        // Without --server, the client can reach the Peer only through discovery.
        using var client = new RunningClient("--key", "k2", "--name", "job2");
        using var conn = peer.Accept("k2");
        Assert.NotNull(conn);
        Assert.Equal("job2", peer.ClientName);
    }

    [Fact]
    public void ExecutesInputAndReleasesOnIdleAndOnLostLink()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        var d = client.Desk;
        using (var conn = peer.Accept("k")!)
        {
            // 5000 is wider than the console desktop and -3 is above it, so the cursor is expected
            // to be held at (Width - 1, 0).
            conn.Send(new MsgWriter(MsgType.MouseMove).I32(5000).I32(-3).ToArray());
            conn.Send(new MsgWriter(MsgType.MouseButton).U8(1).Bool(true).ToArray());
            conn.Send(new MsgWriter(MsgType.Key).U16(65).U16(30).U8(0).ToArray());
            conn.Send(Msgs.KeyChar("héllo"));
            // The typed text is sent last, so waiting for it assumes the three frames before it
            // were handled in order on the same link.
            Until(() => d.LastTyped == "héllo", "typed text");
            Assert.Equal((ConsoleDesktop.Width - 1, 0), d.Cursor);
            // The button and the key pressed above count as two held inputs.
            Assert.Equal(2, d.HeldCount);
            conn.Send(new MsgWriter(MsgType.Key).U16(65).U16(30).U8(2).ToArray());
            conn.Send(new MsgWriter(MsgType.SetActive).Bool(false).ToArray());
            // Sending SetActive false must release everything still held.
            Until(() => d.HeldCount == 0, "release on idle");
            conn.Send(new MsgWriter(MsgType.Key).U16(66).U16(48).U8(0).ToArray());
            // A key pressed after going inactive is still counted as held, so the release on the
            // lost link below has something to release.
            Until(() => d.HeldCount == 1, "key down");
        }
        // Leaving the using block disposes the link, and the client must release the key it still
        // holds.
        Until(() => d.HeldCount == 0, "release on a lost link");
    }

    [Fact]
    public void ClipboardTravelsBothWays()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        using var conn = peer.Accept("k")!;
        // ClipboardText carries raw UTF-8 after the type byte, with no length field.
        conn.Send(new MsgWriter(MsgType.ClipboardText).Raw(Encoding.UTF8.GetBytes("plain"), 0, 5).ToArray());
        Until(() => client.Desk.Clipboard?.Text == "plain", "ClipboardText");
        conn.Send(Msgs.ClipboardData(new ClipContent("data", null)));
        Until(() => client.Desk.Clipboard?.Text == "data", "ClipboardData");
        // Random bytes larger than two chunks, with a fixed seed so the data repeats;
        // SendClipboard splits them and the client must put them back together.
        var png = new byte[Msgs.ClipChunkBytes * 2 + 7];
        new Random(1).NextBytes(png);
        using var sender = new FrameSender(conn);
        sender.SendClipboard(Msgs.ClipboardData(new ClipContent(null, png)));
        Until(() => client.Desk.Clipboard?.Png?.AsSpan().SequenceEqual(png) == true, "chunked image");

        // The console command copies the text after "copy " on the client, which must send it to
        // the server.
        client.Desk.Handle("copy from the client");
        var ra = new ChunkReassembler();
        byte[]? whole = null;
        while (whole == null) whole = ra.Feed(Peer.Next(conn, MsgType.ClipboardChunk));
        Assert.Equal("from the client", Msgs.ParseClipboardData(whole).Text);
    }

    private static string TempFile(string name, int size)
    {
        // Each call uses a fresh temp folder, so names never collide, and seeding with the size
        // makes the content repeatable.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, name);
        var data = new byte[size];
        new Random(size).NextBytes(data);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>Stages a transfer sent by the client and returns the staged roots.</summary>
    private static List<string> ReceiveFiles(Conn conn, out FileReceiver rx)
    {
        // A 1 GiB cap, so no test file is refused.
        rx = new FileReceiver(1L << 30);
        var (id, list) = Msgs.ParseFilesBegin(Peer.Next(conn, MsgType.FilesBegin));
        rx.Begin(id, list);
        for (;;)
        {
            var f = conn.ReadFrame();
            var r = new MsgReader(f);
            // A chunk frame holds the type byte, the transfer id and the chunk index (4 bytes
            // each), so its data starts at offset 9; any other frame type is skipped.
            if (f[0] == (byte)MsgType.FilesChunk) { int cid = r.I32(), idx = r.I32(); rx.Chunk(cid, idx, f, 9, f.Length - 9); }
            else if (f[0] == (byte)MsgType.FilesEnd) return rx.End(r.I32())!;
        }
    }

    [Fact]
    public void FilesTravelBothWaysPushedAndOffered()
    {
        string small = TempFile("small.txt", 1000), big = TempFile("big.bin", 300_000);
        using var peer = new Peer();
        // With the threshold at 0 MB, any file copied on the client is offered rather than pushed.
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k", "--eager-files-mb", "0");
        var d = client.Desk;
        using var conn = peer.Accept("k")!;
        using var sender = new FrameSender(conn);
        var entries = FileStaging.Enumerate(new[] { small }, 1L << 30, out _)!;

        // pushed to the client
        FileSender.Send(sender.NextTransferId(), entries, sender.SendFileFrame);
        Until(() => d.Files?.Count == 1, "pushed files");
        Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(d.Files![0]));

        // offered to the client, fetched on paste
        int oid = sender.NextTransferId();
        conn.Send(Msgs.FilesOffer(oid, entries));
        // The paste must not come before the client has logged the offer, or it would have nothing
        // to fetch.
        Until(() => Logged($"(offer {oid})"), "the offer");
        d.Handle("paste");
        // On paste, the client asks for the offer by its id.
        Assert.Equal(oid, new MsgReader(Peer.Next(conn, MsgType.FilesPull)).I32());
        FileSender.Send(oid, entries, sender.SendFileFrame);
        Until(() => d.Files?[0].Contains(Path.GetFileName(small)) == true && Logged($"pasted offer {oid}"), "pasted offer");

        // copied on the client: above the threshold (0 MB) it is offered and sent when pulled
        d.Handle("copy-files " + big);
        // An offer frame is parsed with ParseFilesBegin, the same way as a FilesBegin.
        var (cid, centries) = Msgs.ParseFilesBegin(Peer.Next(conn, MsgType.FilesOffer));
        Assert.Equal(300_000, centries.Single().Size);
        // The pull makes the client send the offered file as a normal transfer under the same id.
        conn.Send(Msgs.FilesPull(cid));
        var staged = ReceiveFiles(conn, out var rx);
        using (rx)
            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(staged.Single()));
    }

    [Fact]
    public void SmallCopiedFilesArePushedAtOnce()
    {
        string small = TempFile("push.txt", 2000);
        using var peer = new Peer();
        // Without --eager-files-mb, a 2000-byte copy is pushed at once, so ReceiveFiles sees a
        // FilesBegin with no offer before it.
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        using var conn = peer.Accept("k")!;
        client.Desk.Handle("copy-files " + small);
        var staged = ReceiveFiles(conn, out var rx);
        using (rx)
            Assert.Equal(File.ReadAllBytes(small), File.ReadAllBytes(staged.Single()));
    }

    [Fact]
    public void DryRunLogsInputAndLeavesTheClipboard()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k", "--dry-run");
        using var conn = peer.Accept("k")!;
        conn.Send(new MsgWriter(MsgType.MouseMove).I32(321).I32(123).ToArray());
        conn.Send(Msgs.ClipboardData(new ClipContent("ignored", null)));
        // In dry-run the client logs the move and the clipboard but must change neither the cursor
        // nor the clipboard.
        Until(() => Logged("(dry-run) move 321,123") && Logged("(dry-run: clipboard not modified)"), "dry-run logs");
        Assert.Equal((0, 0), client.Desk.Cursor);
        Assert.Null(client.Desk.Clipboard);
    }

    [Fact]
    public void AnswersPingAndReconnectsAfterTheServerRestarts()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        // Accept has the client answer a ping.
        peer.Accept("k")!.Dispose();
        using var again = peer.Accept("k");
        Assert.NotNull(again);
    }

    /// <summary>A wire that keeps nothing and counts the frames flushed to it.</summary>
    private sealed class Wire : MemoryStream
    {
        /// <summary>
        /// Released once for each Flush, so a test can wait for every frame written to the wire.
        /// </summary>
        public readonly SemaphoreSlim Sent = new(0);
        /// <summary>
        /// Emptying the stream on each flush keeps the wire itself from growing with the frames.
        /// </summary>
        public override void Flush() { SetLength(0); Sent.Release(); }
    }

    [Fact]
    public void AnIdleSenderLeavesNoWaitersBehind()
    {
        var wire = new Wire();
        // The Conn has no TcpClient, only the stream, which is all the sender writes to.
        using var sender = new FrameSender(new Conn(null!, wire));
        long before = 0;
        // Each frame sent alone leaves the sender idle, waiting on its three lanes again.
        for (int i = 0; i < 40000; i++)
        {
            // The baseline is taken after 1000 frames, once warm-up allocations are done; passing
            // true forces a full collection before the reading.
            if (i == 1000) before = GC.GetTotalMemory(true);
            sender.SendPriority(Msgs.Pong);
            // Waiting for each flush leaves the sender idle before the next frame.
            wire.Sent.Wait();
        }
        long grown = GC.GetTotalMemory(true) - before;
        // 2,000,000 bytes over the 39,000 measured sends allows about 51 bytes of growth per send.
        Assert.True(grown < 2_000_000, $"the heap grew by {grown} bytes");
    }

    [Fact]
    public void AServerFailingItsProofIsDroppedBeforeAnyInput()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        // With badProof, the HelloAck carries 32 zero bytes as proof, and Accept returns without
        // the ping.
        using var conn = peer.Accept("k", badProof: true)!;
        // The client may already have closed the link, so a failed write is ignored; only the
        // cursor check below matters.
        try { conn.Send(new MsgWriter(MsgType.MouseMove).I32(50).I32(50).ToArray()); } catch (IOException) { }
        Until(() => Logged("server failed key check"), "the refusal");
        Assert.Equal((0, 0), client.Desk.Cursor);
    }

    [Fact]
    public void AnOfferOverTheFileCapFailsThePaste()
    {
        using var peer = new Peer();
        // The cap is 1 MiB, or 1,048,576 bytes.
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k", "--max-files-mb", "1");
        using var conn = peer.Accept("k")!;
        // 2 MiB, or 2,097,152 bytes, is over the cap; the source path is never read, as only
        // FilesBegin is sent.
        var huge = new List<FileEntry> { new("nowhere", "huge.bin", 2L * 1024 * 1024) };
        conn.Send(Msgs.FilesOffer(9001, huge));
        Until(() => Logged("(offer 9001)"), "the offer");
        client.Desk.Handle("paste");
        Peer.Next(conn, MsgType.FilesPull);
        // Announcing the oversized entry must make the client reject the transfer, fail the paste
        // and stage nothing.
        conn.Send(Msgs.FilesBegin(9001, huge));
        Until(() => Logged("Rejecting incoming files") && Logged("paste of offer 9001 failed"), "the failed paste");
        Assert.Null(client.Desk.Files);
    }
}
