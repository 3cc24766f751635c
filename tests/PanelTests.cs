/*
 * Drives the client's local HTTP panel through RunningClient, which gives each client a free
 * loopback port for it. Status retries until the panel answers, and Post checks for 204 No
 * Content. The tests cover status, connect, reconnect, quit, the login autostart entry and sending
 * a wake packet.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using static SynergyClone.Tests.RunningClient;

namespace SynergyClone.Tests;

public class PanelTests
{
    [Fact]
    public void ServesThePageAndTheStatusWithTheDiscoveredServer()
    {
        using var peer = new Peer();
        Discovery.BroadcastOverride = IPAddress.Parse("127.255.255.255");
        using var announce = new Discovery("server", "peer", peer.Port, "pk");
        announce.Start();
        using var client = new RunningClient("--key", "pk", "--name", "panel-client");
        using var conn = peer.Accept("pk")!;
        // The empty path returns the panel page itself.
        Assert.Contains("<html>", client.Panel.GetStringAsync("").Result);
        var s = client.Status();
        // The status can be read before login has finished, so the test polls until the state is
        // connected.
        Until(() => (s = client.Status()).GetProperty("state").GetString() == "connected", "connected state");
        Assert.Equal("client", s.GetProperty("role").GetString());
        Assert.Equal("panel-client", s.GetProperty("selfName").GetString());
        // The panel shows the fingerprint of the key, computed as Discovery.Fingerprint does.
        Assert.Equal(Discovery.Fingerprint("pk"), s.GetProperty("keyFp").GetString());
        Assert.Equal("Connected to peer", s.GetProperty("stateText").GetString());
        // The server shows up under its announced name and is marked compatible and connected.
        var server = s.GetProperty("peers").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "peer");
        Assert.True(server.GetProperty("compatible").GetBoolean());
        Assert.True(server.GetProperty("connected").GetBoolean());
        Assert.Contains(s.GetProperty("logs").EnumerateArray(), l => l.GetString()!.Contains("Connected to server 'peer'"));
    }

    [Fact]
    public void ConnectsToTheChosenServer()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--key", "k");
        // The client was started without --server, so only this request points it at the Peer.
        client.Post($"connect?host=127.0.0.1&port={peer.Port}");
        using var conn = peer.Accept("k");
        Assert.NotNull(conn);
        Assert.Equal($"127.0.0.1:{peer.Port}", client.Status().GetProperty("target").GetString());
    }

    [Fact]
    public void ReconnectDropsTheLinkAndConnectsAgain()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        using var first = peer.Accept("k")!;
        client.Post("reconnect");
        // After reconnect the first link is closed, so reading from it throws instead of finding a
        // frame.
        Assert.ThrowsAny<IOException>(() => Peer.Next(first, MsgType.Hello));
        using var second = peer.Accept("k");
        Assert.NotNull(second);
    }

    [Fact]
    public void QuitStopsTheProgram()
    {
        using var client = new RunningClient("--key", "k");
        client.Post("quit");
        Assert.True(client.Stopped);
    }

    [Fact]
    public void StartAtLoginWritesAndRemovesTheAutostartEntry()
    {
        using var client = new RunningClient("--key", "k", "--name", "login me");
        // RunningClient sets XDG_CONFIG_HOME to Home/config, so the entry is written inside the
        // test's own folder.
        string entry = Path.Combine(client.Home, "config", "autostart", "shared-input-client.desktop");
        client.Post("startup?on=true");
        // Each argument is quoted on its own, so a name with a space stays a single argument.
        Assert.Contains("\"--name\" \"login me\"", File.ReadAllText(entry));
        Assert.True(client.Status().GetProperty("startupEnabled").GetBoolean());
        client.Post("startup?on=false");
        Assert.False(File.Exists(entry));
        Assert.False(client.Status().GetProperty("startupEnabled").GetBoolean());
    }

    [Fact]
    public void WakesTheServerLearntFromTheNeighbourTable()
    {
        using var peer = new Peer();
        using var client = new RunningClient("--server", $"127.0.0.1:{peer.Port}", "--key", "k");
        File.AppendAllText(client.Neighbours, "127.0.0.1 0x1 0x2 aa:bb:cc:11:22:33 * lo\n");
        using var conn = peer.Accept("k")!;
        Until(() => client.Status().GetProperty("canWake").GetBoolean(), "the remembered server");
        // The wake name comes from the name the Peer gives in its HelloAck.
        Assert.Equal("peer", client.Status().GetProperty("wakeName").GetString());

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 9));
        client.Post("wake");
        var got = udp.ReceiveAsync();
        Assert.True(got.Wait(5000), "no magic packet");
        // The expected packet is built from the same MAC in upper case, so the check also requires
        // the table's lower-case form to parse to the same bytes.
        Assert.Equal(WakeOnLan.BuildPacket(WakeOnLan.TryParseMac("AA:BB:CC:11:22:33")), got.Result.Buffer);
    }
}
