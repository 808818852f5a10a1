/*
 * Reads weights from a serial scale and serves them to local clients over HTTP and WebSocket.
 * Iniciar starts an HttpListener on loopback plus two background tasks: Aceptar answers requests,
 * and Leer finds the scale and polls it. Leer writes "P", parses each reply with _rx, updates the
 * shared static fields _peso, _estable, _conectada and _puerto, and pushes Json() to every socket
 * in _clientes through Broadcast. A POST to /config saves settings and clears _conectada, which
 * makes Leer close its port and detect again. Both tasks read and write these fields without
 * locks.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

static class Bascula
{
    /// <summary>
    /// Open WebSockets keyed by a per-connection Guid; added in Aceptar, removed when that
    /// connection's receive loop ends or when a send in Broadcast throws.
    /// </summary>
    static readonly ConcurrentDictionary<Guid, WebSocket> _clientes = new();
    static double _peso; static bool _estable; static bool _conectada; static string? _puerto;
    /// <summary>
    /// Group e is ST or US, then an optional GS or NT, an optional sign s, and a number n with a
    /// dot or comma decimal; "ST,GS,+0012.50" gives e=ST, s=+, n=0012.50.
    /// </summary>
    static readonly Regex _rx = new(@"^(?<e>ST|US)\s*,\s*(?:GS|NT)?\s*,?\s*(?<s>[+\-])?\s*(?<n>\d+(?:[.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static int Clientes => _clientes.Count;
    public static string Estado => _conectada ? _puerto ?? "?" : "no detectada";

    public static void Iniciar(Config cfg, Action<string> log)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{cfg.PuertoBascula}/");
        // If Start fails, neither background task runs, so the scale is not read either.
        try { listener.Start(); }
        catch (Exception ex) { log($"Bascula: no pude escuchar en {cfg.PuertoBascula} -> {ex.Message}"); return; }
        _ = Task.Run(() => Aceptar(listener, cfg, log));
        _ = Task.Run(() => Leer(cfg, log));
    }

    static async Task Aceptar(HttpListener listener, Config cfg, Action<string> log)
    {
        while (true)
        {
            try
            {
                var ctx = await listener.GetContextAsync();
                var path = ctx.Request.Url?.AbsolutePath ?? "/";
                // The origin check comes before every other branch, preflight OPTIONS included.
                if (!Origen.Autorizado(ctx.Request)) { log("Bascula: rechazado origen no permitido: " + ctx.Request.Headers["Origin"]); ctx.Response.StatusCode = 403; ctx.Response.Close(); continue; }

                if (ctx.Request.HttpMethod == "OPTIONS")
                {
                    Origen.Cors(ctx.Request, ctx.Response);
                    ctx.Response.StatusCode = 204; ctx.Response.Close(); continue;
                }

                if (ctx.Request.IsWebSocketRequest && path == "/peso")
                {
                    var wctx = await ctx.AcceptWebSocketAsync(null);
                    var id = Guid.NewGuid();
                    _clientes[id] = wctx.WebSocket;
                    log("Bascula: terminal conectada.");
                    // The loop only drains incoming frames to notice when the socket closes; their
                    // content is ignored.
                    _ = Task.Run(async () =>
                    {
                        var buf = new byte[1024];
                        try { while (wctx.WebSocket.State == WebSocketState.Open) await wctx.WebSocket.ReceiveAsync(buf, CancellationToken.None); } catch { }
                        _clientes.TryRemove(id, out _);
                        log("Bascula: terminal desconectada.");
                    });
                    continue;
                }

                if (path == "/estado")
                {
                    // Answers /estado for any HTTP method.
                    await EnviarJson(ctx, Json());
                    continue;
                }

                if (path == "/config" && ctx.Request.HttpMethod == "GET")
                {
                    var ports = SerialPort.GetPortNames().OrderBy(x => x).ToArray();
                    await EnviarJson(ctx, JsonSerializer.Serialize(new { com = cfg.ComBascula ?? "", pollMs = cfg.PollMs, ports, puertoActual = _puerto ?? "", conectada = _conectada }));
                    continue;
                }

                if (path == "/config" && ctx.Request.HttpMethod == "POST")
                {
                    using var sr = new StreamReader(ctx.Request.InputStream);
                    var body = await sr.ReadToEndAsync();
                    try
                    {
                        using var doc = JsonDocument.Parse(body);
                        var root = doc.RootElement;
                        if (root.TryGetProperty("com", out var com))
                        {
                            var v = com.GetString();
                            // Empty, whitespace or "auto" stores null, which makes Detectar scan
                            // all ports.
                            cfg.ComBascula = string.IsNullOrWhiteSpace(v) || v == "auto" ? null : v;
                        }
                        // A pollMs that is missing, non-integer or outside 100–2000 is ignored,
                        // and the other settings are still saved.
                        if (root.TryGetProperty("pollMs", out var pm) && pm.TryGetInt32(out var ms) && ms >= 100 && ms <= 2000)
                            cfg.PollMs = ms;
                        cfg.Guardar();
                        // Leer's polling loop sees the cleared flag after its current cycle,
                        // closes the port and runs detection with the new settings.
                        _conectada = false;
                        await EnviarJson(ctx, "{\"ok\":true}");
                    }
                    catch (Exception ex) { await EnviarJson(ctx, "{\"ok\":false,\"error\":\"" + Esc(ex.Message) + "\"}", 400); }
                    continue;
                }

                ctx.Response.StatusCode = 404; ctx.Response.Close();
            }
            catch (Exception ex) { log("Bascula WS: " + ex.Message); }
        }
    }

    /// <summary>
    /// Built by hand: _puerto is inserted unescaped, and as "" when null; the invariant culture
    /// writes 12.5 with a dot.
    /// </summary>
    static string Json() =>
        "{\"peso\":" + _peso.ToString(CultureInfo.InvariantCulture) + ",\"estable\":" + (_estable ? "true" : "false") +
        ",\"conectada\":" + (_conectada ? "true" : "false") + ",\"puerto\":\"" + _puerto + "\"}";

    internal static async Task EnviarJson(HttpListenerContext ctx, string json, int code = 200)
    {
        var buf = Encoding.UTF8.GetBytes(json);
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json";
        Origen.Cors(ctx.Request, ctx.Response);
        await ctx.Response.OutputStream.WriteAsync(buf);
        ctx.Response.Close();
    }

    /// <summary>
    /// Backslashes are escaped first, so the ones added before quotes are not doubled.
    /// </summary>
    internal static string Esc(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");

    /// <summary>
    /// Serializes once and sends the same bytes to each open client; enumerating a
    /// ConcurrentDictionary tolerates the removals made in the catch.
    /// </summary>
    static async Task Broadcast()
    {
        var bytes = Encoding.UTF8.GetBytes(Json());
        foreach (var kv in _clientes)
        {
            try { if (kv.Value.State == WebSocketState.Open) await kv.Value.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { _clientes.TryRemove(kv.Key, out _); }
        }
    }

    static SerialPort Abrir(string p) => new(p, 9600, Parity.None, 8, StopBits.One) { Handshake = Handshake.None, ReadTimeout = 600, WriteTimeout = 300, DtrEnable = true, RtsEnable = true };

    /// <summary>
    /// Any exception, a timeout included, yields null, so callers treat silence and errors alike.
    /// </summary>
    static string? LeerLinea(SerialPort sp, int timeout) { try { sp.ReadTimeout = timeout; return sp.ReadLine(); } catch { return null; } }

    static string? Detectar(Config cfg)
    {
        // A configured port is tried alone; otherwise every port is tried in name order.
        var puertos = cfg.ComBascula is not null ? new[] { cfg.ComBascula } : SerialPort.GetPortNames().OrderBy(x => x).ToArray();
        foreach (var p in puertos)
        {
            try
            {
                using var sp = Abrir(p); sp.Open();
                try { sp.DiscardInBuffer(); sp.DiscardOutBuffer(); } catch { }
                // Up to three requests per port, each waiting 600 ms for a reply; the first reply
                // matching _rx selects the port, and a port that fails to open is skipped by the
                // catch.
                for (int i = 0; i < 3; i++)
                {
                    sp.Write("P");
                    var lin = LeerLinea(sp, 600);
                    if (lin is not null && _rx.IsMatch(lin)) return p;
                    Thread.Sleep(150);
                }
            }
            catch { }
        }
        return null;
    }

    static async Task Leer(Config cfg, Action<string> log)
    {
        while (true)
        {
            while (!_conectada)
            {
                _puerto = Detectar(cfg);
                // Broadcasts while no scale is found so clients see conectada false, then retries
                // every 5 seconds.
                if (_puerto is null) { _conectada = false; await Broadcast(); await Task.Delay(5000); continue; }
                _conectada = true;
                log("Bascula detectada en " + _puerto);
            }
            try
            {
                // Opened anew because Detectar disposed its probe instance.
                using var sp = Abrir(_puerto!);
                sp.Open();
                while (_conectada)
                {
                    sp.Write("P");
                    // A missing or unmatched reply is skipped and polling continues; only an
                    // exception marks the scale as lost.
                    var lin = LeerLinea(sp, 400);
                    if (lin is not null)
                    {
                        var m = _rx.Match(lin);
                        // The comma is replaced so "12,5" parses as 12.5.
                        if (m.Success && double.TryParse(m.Groups["n"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var kg))
                        {
                            // The sign group is applied, then Max keeps a negative reading at
                            // zero.
                            if (m.Groups["s"].Value == "-") kg = -kg;
                            _peso = Math.Max(0, kg);
                            // A US reading stores _estable as false.
                            _estable = m.Groups["e"].Value.Equals("ST", StringComparison.OrdinalIgnoreCase);
                            await Broadcast();
                        }
                    }
                    // PollMs is checked against 100–2000 only when set through /config.
                    await Task.Delay(cfg.PollMs);
                }
            }
            catch (Exception ex) { log("Bascula perdida (" + _puerto + "): " + ex.Message); _conectada = false; }
        }
    }
}
