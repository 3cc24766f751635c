/*
 * Checks parts of the program that need no running client: the core self-test, the frame size cap
 * in Conn, option parsing, a Hello without its caps field, and the cleaning of incoming file
 * names.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SynergyClone.Tests;

public class CoreTests
{
    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        var (pass, fail) = CoreSelfTest.Run();
        Assert.Equal(0, fail);
        Assert.True(pass > 20);
    }

    [Fact]
    public void ConnRefusesFrameOverItsCap()
    {
        // Port 0 gives a free port; the listener is stopped once the one pair of sockets is
        // connected.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        using var a = new TcpClient();
        a.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
        using var b = l.AcceptTcpClient();
        l.Stop();
        using var reader = new Conn(b, b.GetStream());
        var prefix = new byte[4];
        // Only a 4-byte little-endian length one past MaxFrame is written, with no body, so the
        // test passes only if ReadFrame rejects the frame from its length alone.
        BinaryPrimitives.WriteInt32LittleEndian(prefix, Conn.MaxFrame + 1);
        a.GetStream().Write(prefix);
        Assert.Throws<IOException>(() => reader.ReadFrame());
    }

    /// <summary>
    /// Cases: an unknown option, an option missing its value, a size that is not a number, a port
    /// above 65535, and an address that does not parse.
    /// </summary>
    [Theory]
    [InlineData("--bogus")]
    [InlineData("--key")]
    [InlineData("--max-files-mb", "many")]
    [InlineData("--server", "host:99999")]
    [InlineData("--broadcast", "everyone")]
    public void ConfigRejectsBadOptions(params string[] args)
    {
        Assert.Throws<ConfigException>(() => Config.Parse(args));
    }

    [Fact]
    public void ServerEndpointDefaultsThePort()
    {
        Assert.Equal(("desk", Config.DefaultPort), Config.Parse(new[] { "--server", "desk" }).ServerEndpoint());
        Assert.Equal(("srv", 7000), Config.Parse(new[] { "--server", "srv:7000" }).ServerEndpoint());
    }

    [Fact]
    public void HelloFromAnOlderPeerWithoutCapsReadsAsNoCaps()
    {
        var hello = Msgs.Hello("old", new byte[16], new byte[32], 0, 0, 800, 600, 3u);
        // Dropping the last 4 bytes removes the caps field, so U32OrZero reads 0 and any further
        // read throws.
        var r = new MsgReader(hello[..^4]);
        Assert.Equal(Msgs.ProtocolVersion, r.U16());
        Assert.Equal("old", r.Str());
        r.BytesU16(); r.BytesU16();
        r.I32(); r.I32();
        Assert.Equal(800, r.I32());
        Assert.Equal(600, r.I32());
        Assert.Equal(0u, r.U32OrZero());
        Assert.Throws<InvalidDataException>(() => r.I32());
    }

    [Fact]
    public void IncomingFileNamesAreSanitized()
    {
        var frame = Msgs.FilesBegin(4, new[] { new FileEntry("p", "../../etc/x", 1), new FileEntry("q", @"\abs\..\y", 2) });
        var (id, list) = Msgs.ParseFilesBegin(frame);
        Assert.Equal(4, id);
        // Leading separators and ".." segments are dropped rather than resolved, and backslashes
        // become "/": "\abs\..\y" gives "abs/y", not "y".
        Assert.Equal(new[] { "etc/x", "abs/y" }, list.Select(e => e.Rel));
    }
}
