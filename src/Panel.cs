/*
 * Runs a local control panel over HTTP. Start opens the listener and a background thread that
 * takes requests one at a time and passes each to Handle. GET requests return the embedded page or
 * whatever the Status delegate reports as JSON. POST requests turn query-string values into
 * arguments for a PanelOptions callback and answer 204. Any exception while handling is logged and
 * answered with 400, and every response is closed. Dispose closes the listener, which makes the
 * waiting GetContext throw and ends the loop.
 */
using System.Net;
using System.Text.Json;

namespace SynergyClone;

// Data shown by the control panel and the callbacks it can fire.
internal sealed class PanelStatus
{
    public string Version { get; set; } = "";
    public string Role { get; set; } = "";
    public string Side { get; set; }
    public string SelfName { get; set; } = "";
    public string Target { get; set; }
    public string KeyFp { get; set; } = "";
    public string State { get; set; } = "waiting";
    public string StateText { get; set; } = "";
    public List<PeerDto> Peers { get; set; } = new();
    public string[] Logs { get; set; } = Array.Empty<string>();
    public bool StartupSupported { get; set; }
    public bool StartupEnabled { get; set; }
    public bool CanWake { get; set; }
    public string WakeName { get; set; }
}

internal sealed class PeerDto
{
    public string Name { get; set; } = "?";
    public string Role { get; set; } = "?";
    public string Ip { get; set; } = "";
    public int Port { get; set; }
    public bool Compatible { get; set; }
    public bool Connected { get; set; }
}

internal sealed class PanelOptions
{
    /// <summary>
    /// The default returns a fresh PanelStatus, so /status still answers with state "waiting" when
    /// no delegate is supplied.
    /// </summary>
    public Func<PanelStatus> Status = () => new PanelStatus();
    public Action<Side> OnSetSide;
    public Action<string, int> OnConnect;
    public Action OnReconnect;
    public Action OnQuit;
    public Action<bool> OnToggleStartup;
    public Action OnWake;
}

/// <summary>
/// Serves the control panel on 127.0.0.1: GET / is the page, GET /status the PanelStatus as JSON,
/// and each POST fires one PanelOptions callback.
/// </summary>
internal sealed class PanelServer : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase keys, so the page reads names such as keyFp and
    /// startupSupported.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _http = new();
    private readonly PanelOptions _options;

    public PanelServer(int port, PanelOptions options)
    {
        _options = options;
        _http.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _http.Start();
        new Thread(Loop) { IsBackground = true, Name = "panel" }.Start();
    }

    private void Loop()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            // GetContext throws once the listener is closed, so this break is how the thread
            // exits.
            try { ctx = _http.GetContext(); } catch { break; }
            try { Handle(ctx); }
            catch (Exception ex)
            {
                Log.Warn("Panel request failed: " + ex.Message);
                // The response may be closed already (the listener answers some bad requests itself).
                try { ctx.Response.StatusCode = 400; } catch { /* ignore */ }
            }
            finally { try { ctx.Response.Close(); } catch { /* ignore */ } }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var q = ctx.Request.QueryString;
        string path = ctx.Request.Url!.AbsolutePath;
        if (ctx.Request.HttpMethod == "GET")
        {
            if (path == "/status") Reply(ctx, "application/json", JsonSerializer.SerializeToUtf8Bytes(_options.Status(), Json));
            else if (path == "/") Reply(ctx, "text/html; charset=utf-8", Page());
            else ctx.Response.StatusCode = 404;
            return;
        }
        // Every action changes something, so it is a POST: a plain link cannot fire one.
        if (ctx.Request.HttpMethod != "POST") { ctx.Response.StatusCode = 405; return; }
        switch (path)
        {
            // int.Parse throws on a missing or non-numeric port. For example, port=abc reaches
            // Loop's catch and becomes a 400 instead of a call.
            case "/connect": _options.OnConnect?.Invoke(q["host"] ?? "", int.Parse(q["port"] ?? "")); break;
            case "/reconnect": _options.OnReconnect?.Invoke(); break;
            case "/quit": _options.OnQuit?.Invoke(); break;
            // Only the exact lowercase text "true" enables startup. "True", "1" or a missing value
            // all pass false.
            case "/startup": _options.OnToggleStartup?.Invoke(q["on"] == "true"); break;
            case "/wake": _options.OnWake?.Invoke(); break;
            // Matches the name ignoring case. An unknown or empty name throws, which Loop answers
            // with 400.
            case "/side": _options.OnSetSide?.Invoke(Enum.Parse<Side>(q["side"] ?? "", true)); break;
            // Returning here skips the 204 below, so unknown paths keep their 404.
            default: ctx.Response.StatusCode = 404; return;
        }
        ctx.Response.StatusCode = 204;
    }

    private static byte[] Page()
    {
        // If the resource name does not match, s is null and CopyTo throws, which turns the page
        // request into a 400.
        using var s = typeof(PanelServer).Assembly.GetManifestResourceStream("panel.html")!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    private static void Reply(HttpListenerContext ctx, string type, byte[] body)
    {
        ctx.Response.ContentType = type;
        // The response is not closed here; Loop's finally closes it after Handle returns.
        ctx.Response.OutputStream.Write(body);
    }

    public void Dispose() { try { _http.Close(); } catch { /* ignore */ } }
}
