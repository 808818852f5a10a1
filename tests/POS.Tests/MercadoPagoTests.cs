using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>POS apuntado al sustituto de Mercado Pago (stubs/mercadopago: API, OAuth y relay), en modo pruebas.</summary>
public class PosConMp : PosServidor, IDisposable
{
    public const string App = "app-pos", Secreto = "app-secreto", Pull = "pull-relay", Firma = "firma-webhook";
    public int PuertoMp { get; } = Entorno.PuertoLibre();
    public string Mp => $"http://127.0.0.1:{PuertoMp}";
    private readonly Sustituto _mp;
    public PosConMp() => _mp = new Sustituto("python3",
        $"stubs/mercadopago/mercadopago.py {PuertoMp} --app {App}:{Secreto} --terminal T-COBRO --terminal T-AVISO --relay-token {Pull}")
        .EsperarPuerto(PuertoMp);
    protected override IDictionary<string, string> Ajustes() => new Dictionary<string, string>
    {
        ["MercadoPago__ApiUrl"] = Mp,
        ["MercadoPago__AuthUrl"] = Mp + "/authorization",
        ["MercadoPago__SandboxPruebas"] = "true",
    };
    public void Dispose() => _mp.Dispose();
}

// Job 25: Mercado Pago (/api/pago-mp) contra el sustituto.
public class MercadoPagoTests(PosConMp pos) : IClassFixture<PosConMp>
{
    const string G = "/api/pago-mp";

    // Guarda la app y recorre el OAuth como el navegador: iniciar → pagina de autorizacion → callback.
    async Task<string> Autorizar(string caja, string secreto = PosConMp.Secreto)
    {
        Assert.Equal(200, (await pos.Http.Post(G + "/app-config", new { clientId = PosConMp.App, clientSecret = secreto,
            redirectUri = pos.Url + G + "/oauth/callback" })).codigo);
        var (c, j) = await pos.Http.Get(G + "/oauth/iniciar?caja=" + caja);
        Assert.Equal(200, c);
        return await new HttpClient().GetStringAsync(j.GetProperty("url").GetString());
    }

    async Task Preparar(string caja, string terminal)
    {
        Assert.Contains("Cuenta conectada", await Autorizar(caja));
        Assert.Equal(200, (await pos.Http.Post(G + "/device", new { caja, deviceId = terminal })).codigo);
        Assert.Equal(200, (await pos.Http.Post(G + "/modo-pdv", new { caja })).codigo);
    }

    static string Firmar(string dataId, string reqId, string secreto = PosConMp.Firma)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secreto));
        return $"ts={ts},v1=" + Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes($"id:{dataId};request-id:{reqId};ts:{ts};"))).ToLowerInvariant();
    }

    static async Task<int> Avisar(string url, string tipo, string dataId, string? firma, string reqId = "req-1")
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{url}?data.id={dataId}&type={tipo}")
            { Content = JsonContent.Create(new { type = tipo, action = tipo + ".updated", data = new { id = dataId } }) };
        if (firma != null) req.Headers.Add("x-signature", firma);
        req.Headers.Add("x-request-id", reqId);
        return (int)(await new HttpClient().SendAsync(req)).StatusCode;
    }

    async Task<string> Cobrar(string caja, decimal monto = 25.50m)
    {
        var (c, j) = await pos.Http.Post(G + "/cobrar", new { caja, monto });
        Assert.Equal(200, c);
        return j.GetProperty("intentId").GetString()!;
    }

    [Fact]
    public async Task AppConfig_oauth_y_renovacion_del_token()
    {
        Assert.Equal(400, (await pos.Http.Post(G + "/app-config", new { clientId = "x", clientSecret = "", redirectUri = "y" })).codigo);
        // Un secreto que MP no reconoce: el intercambio del code falla.
        Assert.Contains("No se pudo conectar la cuenta", await Autorizar("C-OAUTH", "otro"));
        // El secreto cifrado (SecretBox) vuelve intacto: MP acepta el intercambio.
        Assert.Contains("Cuenta conectada", await Autorizar("C-OAUTH"));
        var (_, app) = await pos.Http.Get(G + "/app-config");
        Assert.Equal(PosConMp.App, app.GetProperty("clientId").GetString());
        var (_, cfg) = await pos.Http.Get(G + "/config/C-OAUTH");
        Assert.True(cfg.GetProperty("listo").GetBoolean());
        Assert.False(cfg.GetProperty("configurado").GetBoolean());
        Assert.True(cfg.GetProperty("sandbox").GetBoolean());
        Assert.Contains("expir", await pos.Anonimo.GetStringAsync(G + "/oauth/callback?code=x&state=desconocido"));

        // Token por vencer: se renueva con el refresh token antes de llamar a MP.
        await pos.Sql("UPDATE terminal_mp SET token_expira=UTC_TIMESTAMP() WHERE caja='C-OAUTH'");
        var (c, ts) = await pos.Http.Get(G + "/terminales/C-OAUTH");
        Assert.Equal(200, c);
        Assert.Equal(2, ts.GetArrayLength());
        Assert.Equal(1L, await pos.Sql("SELECT COUNT(*) FROM terminal_mp WHERE caja='C-OAUTH' AND token_expira > UTC_TIMESTAMP() + INTERVAL 1 HOUR"));
    }

    [Fact]
    public async Task Terminales_config_manual_device_y_modo_pdv()
    {
        // Token pegado a mano (el de credenciales de la cuenta).
        var tk = await new HttpClient().PostAsJsonAsync(pos.Mp + "/oauth/token",
            new { client_id = PosConMp.App, client_secret = PosConMp.Secreto, grant_type = "client_credentials" });
        var token = (await tk.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        var (c, ts) = await pos.Http.Post(G + "/terminales", new { accessToken = token });
        Assert.Equal(200, c);
        Assert.Equal("T-COBRO", ts[0].GetProperty("id").GetString());
        Assert.Equal(400, (await pos.Http.Post(G + "/terminales", new { accessToken = "malo" })).codigo);

        Assert.Equal(400, (await pos.Http.Post(G + "/config", new { caja = "C-MANUAL", accessToken = token, deviceId = "" })).codigo);
        Assert.Equal(200, (await pos.Http.Post(G + "/config", new { caja = "C-MANUAL", accessToken = token, deviceId = "T-AVISO", alias = "Mostrador" })).codigo);
        var (_, cfg) = await pos.Http.Get(G + "/config/C-MANUAL");
        Assert.True(cfg.GetProperty("configurado").GetBoolean());
        Assert.Equal("Mostrador", cfg.GetProperty("alias").GetString());

        Assert.Equal(400, (await pos.Http.Post(G + "/device", new { caja = "C-NADIE", deviceId = "T-COBRO" })).codigo);
        Assert.Equal(400, (await pos.Http.Post(G + "/modo-pdv", new { caja = "C-NADIE" })).codigo);
        await Preparar("C-DEV", "T-COBRO");
        (_, cfg) = await pos.Http.Get(G + "/config/C-DEV");
        Assert.Equal("T-COBRO", cfg.GetProperty("deviceId").GetString());
        (_, ts) = await pos.Http.Get(G + "/terminales/C-DEV");
        Assert.Equal("PDV", ts.EnumerateArray().First(t => t.GetProperty("id").GetString() == "T-COBRO").GetProperty("modo").GetString());
    }

    [Fact]
    public async Task Cobro_estado_cancelar_y_simular()
    {
        await Preparar("C-COBRO", "T-COBRO");
        Assert.Equal(400, (await pos.Http.Post(G + "/cobrar", new { caja = "C-COBRO", monto = 0 })).codigo);
        var id = await Cobrar("C-COBRO");
        var (_, e) = await pos.Http.Get($"{G}/estado/C-COBRO/{id}");
        Assert.Equal("at_terminal", e.GetProperty("estado").GetString());
        Assert.False(e.GetProperty("terminado").GetBoolean());
        // Otro cobro con la terminal ocupada.
        Assert.Equal(409, (await pos.Http.Post(G + "/cobrar", new { caja = "C-COBRO", monto = 5 })).codigo);

        Assert.Equal(200, (await pos.Http.Post(G + "/cancelar", new { caja = "C-COBRO", intentId = id })).codigo);
        (_, e) = await pos.Http.Get($"{G}/estado/C-COBRO/{id}");
        Assert.Equal("canceled", e.GetProperty("estado").GetString());
        Assert.True(e.GetProperty("terminado").GetBoolean());
        Assert.Equal(400, (await pos.Http.Post(G + "/cancelar", new { caja = "C-COBRO", intentId = id })).codigo);

        foreach (var (aprobar, estado) in new[] { (true, "processed"), (false, "failed") })
        {
            id = await Cobrar("C-COBRO");
            Assert.Equal(200, (await pos.Http.Post(G + "/simular", new { caja = "C-COBRO", intentId = id, aprobar })).codigo);
            (_, e) = await pos.Http.Get($"{G}/estado/C-COBRO/{id}");
            Assert.Equal(estado, e.GetProperty("estado").GetString());
            Assert.Equal(aprobar, e.GetProperty("aprobado").GetBoolean());
            // El id del pago aprobado es su reference_id (numerico), no el id interno PAY...
            if (aprobar) Assert.Matches("^[0-9]+$", e.GetProperty("paymentId").GetString());
        }
    }

    [Fact]
    public async Task Webhook_con_firma_buena_y_mala()
    {
        await Preparar("C-AVISO", "T-AVISO");
        var id = await Cobrar("C-AVISO");
        Assert.Equal(200, (await pos.Http.Post(G + "/simular", new { caja = "C-AVISO", intentId = id, aprobar = true })).codigo);

        Assert.Equal(400, (await pos.Http.Post(G + "/webhook-config", new { secret = " " })).codigo);
        Assert.Equal(200, (await pos.Http.Post(G + "/webhook-config", new { secret = PosConMp.Firma })).codigo);
        Assert.True((await pos.Http.Get(G + "/webhook-config")).json.GetProperty("configurado").GetBoolean());

        var url = pos.Url + G + "/webhook";
        Assert.Equal(400, await Avisar(url, "order", id, null));
        Assert.Equal(401, await Avisar(url, "order", id, Firmar(id, "req-1", "otro-secreto")));
        Assert.Equal(200, await Avisar(url, "order", id, Firmar(id, "req-1")));
        // El aviso de una orden nueva consulta su estado en MP y lo registra.
        Assert.Equal("processed", await pos.Sql("SELECT estado FROM webhook_mp_eventos WHERE clave=@c", new { c = "order:" + id }));
    }

    [Fact]
    public async Task Relay_config_y_jalon_que_avanza_el_cursor()
    {
        Assert.Equal(200, (await pos.Http.Post(G + "/webhook-config", new { secret = PosConMp.Firma })).codigo);
        Assert.Equal(400, (await pos.Http.Post(G + "/relay-config", new { eventosUrl = "", pullToken = "x" })).codigo);
        Assert.Equal(200, (await pos.Http.Post(G + "/relay-config", new { eventosUrl = pos.Mp + "/relay/eventos", pullToken = PosConMp.Pull })).codigo);
        var (_, r) = await pos.Http.Get(G + "/relay-config");
        Assert.True(r.GetProperty("activo").GetBoolean());
        Assert.Equal(pos.Mp + "/relay/eventos", r.GetProperty("eventosUrl").GetString());

        // MP avisa al relay; el POS los jala en segundo plano (arranca a los 15 s, luego cada 5 s).
        var relay = pos.Mp + "/relay/webhook";
        Assert.Equal(200, await Avisar(relay, "payment", "PAGO-1", Firmar("PAGO-1", "req-r1"), "req-r1"));
        Assert.Equal(200, await Avisar(relay, "payment", "PAGO-2", Firmar("PAGO-2", "req-r2", "otro-secreto"), "req-r2"));
        for (var i = 0; i < 60 && r.GetProperty("cursor").GetInt64() < 2; i++)
        {
            await Task.Delay(1000);
            (_, r) = await pos.Http.Get(G + "/relay-config");
        }
        Assert.Equal(2, r.GetProperty("cursor").GetInt64());
        Assert.Equal(1L, await pos.Sql("SELECT COUNT(*) FROM webhook_mp_eventos WHERE clave='payment:PAGO-1'"));
        // El de firma mala queda atras del cursor sin registrarse.
        Assert.Equal(0L, await pos.Sql("SELECT COUNT(*) FROM webhook_mp_eventos WHERE clave='payment:PAGO-2'"));
    }
}
