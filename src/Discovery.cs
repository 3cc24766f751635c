using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SynergyClone;

/// <summary>
/// LAN auto-discovery via UDP broadcast. Both ends announce on a fixed port. The server announces
/// its TCP port; a client that sees an announcement can connect automatically instead of relying
/// on a typed IP, and the GUI can offer a click-to-connect server list.
///
/// Notes:
///  - UDP broadcast covers each NIC's own broadcast address plus the limited broadcast
///    (255.255.255.255) so it works on dual-homed hosts as well as simple LANs.
///  - Announcements carry a magic string, the peer's id (so we ignore our own), role, name and the
///    advertised port. A 12-char random id is regenerated each session.
///  - Listener and broadcaster are best-effort; failures are swallowed.
/// </summary>
internal sealed class Discovery : IDisposable
{
    public const int DiscoveryPort = 24901;
    private const string Magic = "SYNCLONE";
    // A fresh random id each launch so a server can tell own loopback packets apart from a peer's.
    private readonly string _id = Guid.NewGuid().ToString("N")[..12];
    private readonly string _role, _name;
    private readonly int _tcpPort;
    // Discovery secret: fingerprint of the shared key. Announcing it lets a client find
    // "the server MY key unlocks" instead of grabbing the first server it hears.
    public string KeyFp { get; }
    private readonly object _gate = new();
    // Cap on peers we keep at once — announcements come from anywhere on the LAN, so an unbounded
    // map is a memory-growth vector (and the UI list would grow without reason).
    private const int MaxPeers = 64;

    public sealed record Peer(string Id, string Role, string Name, string Ip, int Port,
        /// <summary>kfp from the announcement: "open" = no discovery secret, else the key fingerprint.</summary>
        string KeyFp,
        DateTime LastSeen)
    {
        public bool IsServer => Role == "server";
    }

    private readonly Dictionary<string, Peer> _peers = new();
    private UdpClient? _udp;

    /// <summary>When set (--broadcast), discovery and wake-on-LAN send to this one address instead
    /// of every broadcast address.</summary>
    public static IPAddress? BroadcastOverride { get; set; }
    private volatile bool _stop;

    public Discovery(string role, string name, int tcpPort, string sharedKey)
    {
        _role = role; _name = name; _tcpPort = tcpPort;
        KeyFp = Fingerprint(sharedKey);
    }

    public void Start()
    {
        try
        {
            _udp = new UdpClient(AddressFamily.InterNetwork);
            // Must be set before Bind. It lets another socket on this host bind the same discovery
            // port instead of failing.
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.EnableBroadcast = true;
            // Bound on every interface at the shared port, so this socket hears its own broadcasts
            // as well as peers'. ListenLoop drops its own by id.
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        }
        catch (Exception ex)
        {
            Log.Warn($"LAN discovery disabled: {ex.Message}");
            _udp = null;
            return;
        }
        // Both loops use _udp without a null check, so they start only after the bind has
        // succeeded.
        new Thread(ListenLoop) { IsBackground = true, Name = "discovery-recv" }.Start();
        new Thread(AnnounceLoop) { IsBackground = true, Name = "discovery-send" }.Start();
        Log.Info($"LAN discovery active (UDP {DiscoveryPort}).");
    }

    public List<Peer> Peers()
    {
        lock (_gate)
        {
            PruneExpired();
            return _peers.Values.OrderBy(p => p.Name).ToList();
        }
    }

    private void PruneExpired()
    {
        // A peer is only forgotten after 12s of silence, so a lost broadcast or two doesn't drop it.
        var cutoff = DateTime.UtcNow.AddSeconds(-12);
        // Keys are copied out with ToList first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var id in _peers.Where(kv => kv.Value.LastSeen < cutoff).Select(kv => kv.Key).ToList())
            _peers.Remove(id);
    }

    /// <summary>Best server for auto-connect: with a non-empty shared key, ONLY a server whose
    /// announced key fingerprint matches ours. With no key, an open server is preferred, else the
    /// first server heard.</summary>
    public Peer? BestServer()
    {
        var servers = Peers().Where(p => p.IsServer).ToList();
        // With a key set, a server announcing another fingerprint is never chosen, even when it is
        // the only server heard.
        if (KeyFp != "open")
            return servers.FirstOrDefault(p => p.KeyFp == KeyFp);
        return servers.FirstOrDefault(p => p.KeyFp == KeyFp) ?? servers.FirstOrDefault(); // prefer open; else FirstOrDefault() → null
    }

    /// <summary>Short SHA-256 prefix of the key. "open" = no key.</summary>
    public static string Fingerprint(string key)
    {
        if (string.IsNullOrEmpty(key)) return "open";
        // Six hex digits are the first 3 bytes of the hash, lowercased. Null and empty keys both
        // map to "open".
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..6].ToLowerInvariant();
    }

    private sealed class Announcement
    {
        public string? m { get; set; }     // magic
        public string? id { get; set; }
        public string? role { get; set; }
        public string? name { get; set; }
        public int port { get; set; }
        public string? kfp { get; set; }   // key fingerprint ("open" if none)
    }

    private void AnnounceLoop()
    {
        var ann = new Announcement { m = Magic, id = _id, role = _role, name = _name, port = _tcpPort, kfp = KeyFp };
        // Serialized once, because every field stays fixed for the session.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(ann));

        while (!_stop)
        {
            foreach (var target in BroadcastTargets())
            {
                // A send that fails on one target is skipped so the other targets still get the
                // announcement.
                try { _udp!.Send(payload, payload.Length, target); } catch { }
            }
            // Announcements go out every 2s against a 12s expiry in PruneExpired, so roughly five
            // lost announcements in a row are tolerated before a peer drops.
            Thread.Sleep(2000);
        }
    }

    private void ListenLoop()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (!_stop)
        {
            byte[] data;
            // Receive blocks. Dispose closes the socket, which makes it throw, and the _stop check
            // then ends the loop. Any other receive error just retries.
            try { data = _udp!.Receive(ref from); }
            catch
            {
                if (_stop) break;
                continue;
            }

            try
            {
                var a = JsonSerializer.Deserialize<Announcement>(Encoding.UTF8.GetString(data));
                if (a == null || a.m != Magic || string.IsNullOrEmpty(a.id)) continue;
                if (a.id == _id) continue;   // our own broadcast
                // Sanitise announced fields: the role string is shown in the UI and drives the
                // picker, so treat it (and name/port) as untrusted peer input.
                var id = Truncate(a.id, 32);
                var role = a.role is "server" or "client" ? a.role : "?";
                var name = Truncate(string.IsNullOrWhiteSpace(a.name) ? "?" : a.name!, 64);
                // An out-of-range port is recorded as 0 instead of rejecting the peer.
                var port = a.port is >= 0 and <= 65535 ? a.port : 0;
                var kfp = Truncate(a.kfp ?? "", 16); // "" from old-style announcements
                var peer = new Peer(id, role, name, from.Address.ToString(), port, kfp, DateTime.UtcNow);
                lock (_gate)
                {
                    // The cap applies only to ids not yet known, so existing peers keep refreshing
                    // LastSeen. Expired entries are pruned first to free slots.
                    if (!_peers.ContainsKey(id))
                    {
                        PruneExpired();
                        if (_peers.Count >= MaxPeers) continue;   // cap reached: drop new peers, keep known ones fresh
                    }
                    _peers[id] = peer;
                }
            }
            catch { }
        }
    }

    // Directed-broadcast addresses for every UP IPv4 NIC (skipping loopback/down adapters), plus
    // the limited broadcast. Sending the subnet-directed broadcast as well gets announcements
    // across multi-homed/VPN hosts.
    private static IEnumerable<IPEndPoint> BroadcastTargets()
    {
        if (BroadcastOverride is { } only)
        {
            yield return new IPEndPoint(only, DiscoveryPort);
            yield break;
        }
        // The limited broadcast is always sent, even when interface enumeration yields nothing.
        yield return new IPEndPoint(IPAddress.Broadcast, DiscoveryPort);
        foreach (var nic in SafeNics())
        {
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var ip = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask?.GetAddressBytes();
                if (mask is null || mask.Length != 4) continue;
                var bcast = new byte[4];
                for (int i = 0; i < 4; i++) bcast[i] = (byte)(ip[i] | ~mask[i]);
                yield return new IPEndPoint(new IPAddress(bcast), DiscoveryPort);
            }
        }
    }

    private static IEnumerable<NetworkInterface> SafeNics()
    {
        NetworkInterface[] nics;
        // A yield cannot sit inside a try that has a catch, so the array is fetched first. If
        // fetching fails, the sequence is simply empty.
        try { nics = NetworkInterface.GetAllNetworkInterfaces(); } catch { yield break; }
        foreach (var n in nics)
            if (n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                yield return n;
    }

    public void Dispose()
    {
        _stop = true;
        try { _udp?.Close(); } catch { }
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
