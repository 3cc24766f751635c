using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynergyClone.Tests;

/// <summary>A server end for the tests, built on the program's Tls, Conn and Msgs.</summary>
internal sealed class Peer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _cert = Tls.NewServerCert();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string ClientName = "";

    public Peer() { _listener.Start(); }

    /// <summary>Takes the next client's Hello; with the client's key proof right, answers HelloAck
    /// (with a broken proof when <paramref name="badProof"/>) and, for a good one, waits for the
    /// answer to a ping; with the proof wrong, closes the link and returns null.</summary>
    public Conn? Accept(string key, bool badProof = false)
    {
        var accept = _listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(15000), "no client connected");
        var tcp = accept.Result;
        var conn = new Conn(tcp, Tls.AuthenticateServer(tcp.GetStream(), _cert));
        var r = new MsgReader(conn.ReadFrame());
        r.U16();
        ClientName = r.Str();
        byte[] nonce = r.BytesU16(), proof = r.BytesU16(), hash = Tls.CertHash(_cert);
        if (!Tls.Verify(Tls.ClientProof(key, hash, nonce), proof)) { conn.Dispose(); return null; }
        conn.Send(Msgs.HelloAck("peer", badProof ? new byte[32] : Tls.ServerProof(key, hash, nonce), 1u));
        if (badProof) return conn;
        // The client answers a ping once its sender is up, so what the test does next is not lost.
        conn.Send(new[] { (byte)MsgType.Ping });
        Next(conn, MsgType.Pong);
        return conn;
    }

    /// <summary>Reads until a frame of this type arrives.</summary>
    public static byte[] Next(Conn c, MsgType type)
    {
        for (;;) { var f = c.ReadFrame(); if (f[0] == (byte)type) return f; }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>The client as the program starts it, on a thread of its own, with its own panel port,
/// neighbour table and XDG folders.</summary>
internal sealed class RunningClient : IDisposable
{
    public readonly ConsoleDesktop Desk;
    public readonly string Home = Directory.CreateTempSubdirectory().FullName;
    public readonly string Neighbours;
    public readonly HttpClient Panel;
    private readonly CancellationTokenSource _cts = new();
    private readonly Thread _thread;

    public RunningClient(params string[] args)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int panelPort = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Panel = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{panelPort}/") };
        Neighbours = Path.Combine(Home, "arp");
        File.WriteAllText(Neighbours, "IP address HW type Flags HW address Mask Device\n");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        var cfg = Config.Parse(args.Concat(new[] { "--broadcast", "127.255.255.255", "--panel-port", panelPort.ToString() }).ToArray());
        Desk = new ConsoleDesktop(cfg.MaxFilesMb * 1024L * 1024L, TextReader.Null);
        _thread = new Thread(() => Program.RunClient(cfg, Desk, _cts, Neighbours)) { IsBackground = true };
        _thread.Start();
    }

    public bool Stopped => _thread.Join(10000);

    /// <summary>The panel's status; the first call waits for the panel to be up.</summary>
    public JsonElement Status()
    {
        string? json = null;
        Until(() => { try { json = Panel.GetStringAsync("status").Result; return true; } catch { return false; } }, "the panel");
        return JsonDocument.Parse(json!).RootElement;
    }

    public void Post(string action)
    {
        Status();
        var res = Panel.PostAsync(action, null).Result;
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
    }

    public void Dispose()
    {
        _cts.Cancel();
        _thread.Join(10000);
    }

    /// <summary>Waits up to 10 s for a condition.</summary>
    public static void Until(Func<bool> cond, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!cond())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    public static bool Logged(string text) => Log.Recent().Any(l => l.Contains(text));
}
