using System.Net;
using System.Net.Sockets;

namespace SynergyClone;

// Wake-on-LAN: sends the magic packet that wakes a sleeping host by its NIC's MAC address.
internal static class WakeOnLan
{
    /// <summary>Magic packet out every channel we know how to reach: limited broadcast AND each up
    /// interface's directed broadcast, on ports 9 and 7, three rounds. Kept broad on purpose:
    /// WOL magic costs nothing, and a missed target costs a sleeping computer.</summary>
    public static bool Send(byte[] mac)
    {
        // Anything but exactly six bytes sends nothing and returns false.
        if (mac == null || mac.Length != 6) return false;
        var packet = BuildPacket(mac);
        var ports = new[] { 9, 7 };
        var targets = BroadcastTargets();
        // True once any single send went through; it says nothing about whether the host woke.
        bool any = false;
        // Without EnableBroadcast the socket refuses broadcast destinations.
        using var udp = new UdpClient { EnableBroadcast = true };
        for (int round = 0; round < 3; round++)
        {
            foreach (var ip in targets)
                foreach (var port in ports)
                {
                    try
                    {
                        udp.Send(packet, packet.Length, new IPEndPoint(ip, port));
                        any = true;
                    }
                    catch
                    {
                        // This route/port can't carry broadcast right now; keep trying the rest.
                    }
                }
        }
        return any;
    }

    public static byte[] BuildPacket(byte[] mac)
    {
        // 102 bytes: six 0xFF sync bytes, then the MAC sixteen times, copy n at offset 6n.
        var p = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++) p[i] = 0xFF;
        for (int rep = 1; rep <= 16; rep++)
            Array.Copy(mac, 0, p, rep * 6, 6);
        return p;
    }

    /// <summary>255.255.255.255 plus each up IPv4 interface's directed broadcast (ip | ~mask).</summary>
    private static List<IPAddress> BroadcastTargets()
    {
        if (Discovery.BroadcastOverride is { } only) return new List<IPAddress> { only };
        // Added first, so the list is never empty even if interface enumeration throws.
        var list = new List<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var dir = DirectedBroadcast(ua.Address, ua.IPv4Mask);
                    // Two addresses on one subnet give the same broadcast; it is sent once per
                    // round.
                    if (dir != null && !list.Contains(dir)) list.Add(dir);
                }
            }
        }
        catch { /* broadcast-to-255.255.255.255 still works */ }
        return list;
    }

    private static IPAddress DirectedBroadcast(IPAddress ip, IPAddress mask)
    {
        if (mask == null) return null;
        var a = ip.GetAddressBytes();
        var m = mask.GetAddressBytes();
        if (a.Length != 4 || m.Length != 4) return null;
        var b = new byte[4];
        for (int i = 0; i < 4; i++) b[i] = (byte)(a[i] | (m[i] ^ 0xFF));
        return new IPAddress(b);
    }

    /// <summary>Accepts AA:BB:CC:DD:EE:FF, AA-BB-..., AABB.CCDD.EEFF or aabbccddeeff.</summary>
    public static byte[] TryParseMac(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Separators are stripped wherever they occur, so mixed forms also pass; twelve hex digits
        // must remain.
        var clean = s.Replace(":", "").Replace("-", "").Replace(".", "").Trim();
        if (clean.Length != 12) return null;
        var mac = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            if (!byte.TryParse(clean.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out mac[i]))
                return null;
        }
        if (mac.All(b => b == 0) || mac.All(b => b == 0xFF)) return null;  // reject all-zero / broadcast MAC
        return mac;
    }

    /// <summary>The MAC that the neighbour table (lines of IP, type, flags, MAC, as in
    /// /proc/net/arp) holds for an IP, or null.</summary>
    public static byte[] NeighbourMac(string ip, string table)
    {
        try
        {
            foreach (var line in File.ReadLines(table).Skip(1))
            {
                var col = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (col.Length >= 4 && col[0] == ip) return TryParseMac(col[3]);
            }
        }
        catch { /* no table: nothing known */ }
        return null;
    }

    /// <summary>
    /// Upper-case colon form, so one MAC typed in different formats is stored the same.
    /// </summary>
    public static string Format(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));
}

// What the wake path remembers between runs: where the host is (name + ip for the display, mac to
// wake its NIC). Stored per-user under LocalAppData.
internal sealed record WakeTarget(string Name, string Ip, string Mac);

internal sealed class WakeStore
{
    private readonly string _path;
    /// <summary>
    /// volatile so Current on another thread sees the latest target.
    /// </summary>
    private volatile WakeTarget _target;
    private readonly object _saveGate = new();

    public WakeStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SynergyClone");
        _path = Path.Combine(dir, "wake.json");
        Load();
    }

    public WakeTarget Current => _target;

    /// <summary>Remembers the target and saves it when it changed. Writes go through a gate so
    /// two calls landing together don't clobber the same file.</summary>
    public void Remember(string name, string ip, byte[] mac)
    {
        var t = new WakeTarget(name, ip, WakeOnLan.Format(mac));
        // Record equality compares Name, Ip and Mac by value, so an unchanged target skips the
        // write.
        if (_target == t) return;
        _target = t;
        lock (_saveGate) Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // Unreadable or malformed JSON leaves nothing remembered and the constructor still
            // returns.
            _target = System.Text.Json.JsonSerializer.Deserialize<WakeTarget>(File.ReadAllText(_path));
        }
        catch { _target = null; }
    }

    private void Save()
    {
        // A failed save is only logged; the target stays in memory for this run.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_target,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) { Log.Debug("could not save wake target: " + e.Message); }
    }
}
