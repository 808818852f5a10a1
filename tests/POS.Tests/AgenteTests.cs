using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>
/// El Agente Marchante copiado a una carpeta propia y arrancado en puertos libres contra los
/// sustitutos de stubs/bascula (pty) y stubs/impresora-serial (pty con socat).
/// </summary>
sealed class Agente : IDisposable
{
    public string Dir { get; } = Entorno.Temporal("agente");
    public string Peso => Path.Combine(Dir, "peso.txt");
    public string Impreso => Path.Combine(Dir, "impreso.bin");
    public int PuertoWs { get; } = Entorno.PuertoLibre();
    public int PuertoImp { get; } = Entorno.PuertoLibre();
    public HttpClient Http { get; }
    readonly List<IDisposable> _procs = new();

    // La báscula abre el puerto con DTR/RTS; un pty no las tiene y stubs/bascula/lineas_modem.c las simula.
    static readonly Lazy<string> Modem = new(() =>
    {
        var dir = Entorno.Temporal("modem");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
        var so = Path.Combine(dir, "lineas_modem.so");
        var (cod, sal) = Entorno.Correr("cc", $"-shared -fPIC -o {so} stubs/bascula/lineas_modem.c -ldl", Entorno.Raiz);
        Assert.True(cod == 0, sal);
        return so;
    });

    public Agente(string? json = null, bool impresoraSerie = true)
    {
        var exeDir = Path.Combine(Dir, "bin");
        Entorno.CopiarCarpeta(Entorno.Salida("AgenteMarchante"), exeDir);
        if (json != null) File.WriteAllText(Path.Combine(exeDir, "agente-marchante.json"), json);
        File.WriteAllText(Peso, "1.25");
        string bas = Path.Combine(Dir, "ttyBASCULA"), imp = Path.Combine(Dir, "ttyIMPRESORA");
        _procs.Add(new Sustituto("python3", $"stubs/bascula/bascula.py {bas} --peso {Peso}", bas));
        var args = $"--bascula-com={bas} --bascula-ws={PuertoWs} --impresora-puerto={PuertoImp}";
        if (impresoraSerie)
        {
            _procs.Add(new Sustituto("sh", $"stubs/impresora-serial/impresora.sh {imp} {Impreso}", imp));
            args += $" --impresora-com={imp}";
        }
        var psi = new ProcessStartInfo(Path.Combine(exeDir, "AgenteMarchante"), args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.Environment["LD_PRELOAD"] = Modem.Value;
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { }; p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        _procs.Add(new Muerte(p));
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{PuertoWs}") };
        for (var i = 0; ; i++)
        {
            try { Http.GetAsync("/estado").Result.EnsureSuccessStatusCode(); break; }
            catch when (i < 100) { Thread.Sleep(100); }
        }
    }

    public string Archivo => File.ReadAllText(Path.Combine(Dir, "bin", "agente-marchante.json"));

    sealed class Muerte(Process p) : IDisposable
    {
        public void Dispose() { try { p.Kill(true); p.WaitForExit(); } catch { } p.Dispose(); }
    }

    public void Dispose()
    {
        Http.Dispose();
        for (var i = _procs.Count - 1; i >= 0; i--) _procs[i].Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }
}

public class AgenteTests
{
    /// <summary>Lee mensajes del WebSocket hasta que uno cumpla la condición.</summary>
    internal static async Task<JsonElement> Esperar(WebSocket ws, Func<JsonElement, bool> cond)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buf = new byte[4096];
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, cts.Token);
            var j = JsonDocument.Parse(Encoding.UTF8.GetString(buf, 0, r.Count)).RootElement;
            if (cond(j)) return j;
        }
    }

    static async Task<ClientWebSocket> Conectar(Agente a)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{a.PuertoWs}/peso"), CancellationToken.None);
        return ws;
    }

    [Fact]
    public async Task Peso_por_websocket_sigue_a_la_bascula()
    {
        using var a = new Agente(impresoraSerie: false);
        using var ws = await Conectar(a);
        var j = await Esperar(ws, j => j.GetProperty("conectada").GetBoolean());
        Assert.Equal(1.25, j.GetProperty("peso").GetDouble());
        Assert.True(j.GetProperty("estable").GetBoolean());
        File.WriteAllText(a.Peso, "0.8 US");
        j = await Esperar(ws, j => j.GetProperty("peso").GetDouble() == 0.8);
        Assert.False(j.GetProperty("estable").GetBoolean());
    }

    [Fact]
    public async Task Peso_negativo_se_muestra_como_cero()
    {
        using var a = new Agente(impresoraSerie: false);
        File.WriteAllText(a.Peso, "-1.2");
        using var ws = await Conectar(a);
        var j = await Esperar(ws, j => j.GetProperty("conectada").GetBoolean());
        Assert.Equal(0, j.GetProperty("peso").GetDouble());
    }

    [Fact]
    public async Task Estado_y_config_guardan_solo_intervalos_validos()
    {
        using var a = new Agente(impresoraSerie: false);
        var (cod, j) = await a.Http.Get("/estado");
        Assert.Equal(200, cod);
        Assert.True(j.TryGetProperty("peso", out _) && j.TryGetProperty("conectada", out _));
        (cod, j) = await a.Http.Get("/config");
        Assert.Equal(300, j.GetProperty("pollMs").GetInt32());
        Assert.EndsWith("ttyBASCULA", j.GetProperty("com").GetString());

        (cod, j) = await a.Http.Post("/config", new { pollMs = 50 });
        Assert.True(j.GetProperty("ok").GetBoolean());
        Assert.Equal(300, (await a.Http.Get("/config")).json.GetProperty("pollMs").GetInt32());
        (cod, j) = await a.Http.Post("/config", new { pollMs = 500 });
        Assert.True(j.GetProperty("ok").GetBoolean());
        Assert.Equal(500, (await a.Http.Get("/config")).json.GetProperty("pollMs").GetInt32());
        Assert.Equal(500, JsonDocument.Parse(a.Archivo).RootElement.GetProperty("pollMs").GetInt32());

        var r = await a.Http.PostAsync("/config", new StringContent("no es json"));
        Assert.Equal(400, (int)r.StatusCode);
        Assert.Equal(404, (int)(await a.Http.GetAsync("/otra")).StatusCode);
    }

    [Fact]
    public async Task Origen_ajeno_rechazado_y_cors_para_los_permitidos()
    {
        // Una entrada extra escrita con mayúsculas también vale.
        using var a = new Agente("{\"origenesExtra\": [\"HTTP://Caja.Local:8080/\"]}", impresoraSerie: false);
        async Task<HttpResponseMessage> Pedir(HttpMethod m, int puerto, string origen)
        {
            var req = new HttpRequestMessage(m, $"http://127.0.0.1:{puerto}/estado");
            req.Headers.Add("Origin", origen);
            return await a.Http.SendAsync(req);
        }
        Assert.Equal(403, (int)(await Pedir(HttpMethod.Get, a.PuertoWs, "http://example.com")).StatusCode);
        Assert.Equal(403, (int)(await Pedir(HttpMethod.Options, a.PuertoImp, "http://example.com")).StatusCode);
        Assert.Equal(403, (int)(await Pedir(HttpMethod.Get, a.PuertoWs, "http://localhost:8888")).StatusCode);

        foreach (var origen in new[] { "http://localhost:5173", "http://caja.local:8080" })
        {
            var r = await Pedir(HttpMethod.Get, a.PuertoWs, origen);
            Assert.Equal(200, (int)r.StatusCode);
            Assert.Equal(origen, r.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }
        var pre = await Pedir(HttpMethod.Options, a.PuertoImp, "http://localhost:5173");
        Assert.Equal(204, (int)pre.StatusCode);
        Assert.Equal("http://localhost:5173", pre.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", pre.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Contains("Content-Type", pre.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }

    [Fact]
    public async Task Imprime_el_ticket_en_la_impresora_serie_con_cp437()
    {
        using (var a = new Agente())
        {
            using var imp = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{a.PuertoImp}") };
            var r = await imp.PostAsync("/", new StringContent("Café x 2  $30.00\nAñejo\n"));
            Assert.Equal("{\"ok\":true}", await r.Content.ReadAsStringAsync());
            var esperado = new byte[] { (byte)'C', (byte)'a', (byte)'f', 0x82 }; // é en 437
            for (var i = 0; i < 50 && File.ReadAllBytes(a.Impreso).Length < 23; i++) await Task.Delay(100);
            var impreso = File.ReadAllBytes(a.Impreso);
            Assert.Equal(esperado, impreso[..4]);
            Assert.Equal(0xA4, impreso[18]); // ñ en 437
            Assert.Equal(23, impreso.Length);
        }
        // Sin puerto serie va al spooler de Windows, que aquí no existe: responde el error.
        using (var a = new Agente(impresoraSerie: false))
        {
            using var imp = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{a.PuertoImp}") };
            var (cod, j) = await imp.Post("/", "ticket");
            Assert.Equal(500, cod);
            Assert.False(j.GetProperty("ok").GetBoolean());
            Assert.Contains("winspool", j.GetProperty("error").GetString());
            Assert.Equal(404, (int)(await imp.GetAsync("/")).StatusCode);
        }
    }
}
