using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>POS apuntado al sustituto SMTP (stubs/smtp): STARTTLS con AUTH en un puerto libre; el
/// certificado lo crea el sustituto y el POS confía en su CA por SSL_CERT_FILE.</summary>
public class PosConCorreo : PosServidor, IDisposable
{
    public string Certs { get; } = Entorno.Temporal("smtp-certs");
    public string Buzon { get; } = Entorno.Temporal("smtp-buzon");
    public int PuertoSmtp { get; } = Entorno.PuertoLibre();
    private readonly Sustituto _smtp;
    public PosConCorreo() => _smtp = Smtp($"--starttls {PuertoSmtp}", PuertoSmtp);
    protected override IDictionary<string, string> Ajustes() =>
        new Dictionary<string, string> { ["SSL_CERT_FILE"] = Path.Combine(Certs, "ca.pem") };

    public Sustituto Smtp(string puertos, int puerto)
    {
        var listo = Path.Combine(Buzon, "listo");
        File.Delete(listo);
        var s = new Sustituto("/usr/bin/python3", $"stubs/smtp/servidor_smtp.py {puertos} --certs {Certs} --buzon {Buzon}", listo);
        Assert.True(File.Exists(listo), $"El sustituto SMTP no arrancó (¿puerto {puerto} ocupado?)");
        return s;
    }

    /// <summary>El correo que llegó al buzón con ese asunto (lo espera unos segundos).</summary>
    public JsonElement Correo(string asunto)
    {
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            foreach (var f in Directory.GetFiles(Buzon, "*.json"))
            {
                var j = JsonDocument.Parse(File.ReadAllText(f)).RootElement;
                if (j.GetProperty("asunto").GetString()!.StartsWith(asunto)) return j;
            }
        throw new Exception("No llegó el correo " + asunto);
    }

    public Task<(int, JsonElement)> Configurar(int puerto, string? clave = "secreta", bool activo = true) =>
        Http.Put("/api/config/smtp", new { activo, host = "localhost", puerto, usuario = "pos@prueba.local", clave,
            para = "uno@prueba.local; dos@prueba.local" });

    public void Dispose()
    {
        _smtp.Dispose();
        foreach (var d in new[] { Certs, Buzon }) try { Directory.Delete(d, true); } catch { }
    }
}

// Jobs 19, 7 y 21: ajustes SMTP y correo de prueba (STARTTLS y TLS implícito en 465), corte de caja al
// cerrar turno y reporte de soporte por correo. Issue 6.4: dos destinatarios separados por ';'.
public class CorreoTests(PosConCorreo pos) : IClassFixture<PosConCorreo>
{
    [Fact]
    public async Task Ajustes_smtp_y_correo_de_prueba()
    {
        await pos.Http.Put("/api/config/smtp", new { activo = true, host = "", puerto = 587, para = "" });
        var (c, j) = await pos.Http.Post("/api/config/smtp/probar");
        Assert.Equal(400, c);
        Assert.Equal("Configura host y destinatario primero.", j.GetProperty("mensaje").GetString());

        await pos.Configurar(pos.PuertoSmtp, clave: "mala");
        (c, j) = await pos.Http.Post("/api/config/smtp/probar");
        Assert.Equal(400, c);   // el servidor rechaza la clave (535) y luego el MAIL sin AUTH, sin esperar el timeout
        Assert.Contains("5.7.0 Authentication required", j.GetProperty("mensaje").GetString());

        Assert.Equal(200, (await pos.Configurar(pos.PuertoSmtp)).Item1);
        (c, j) = await pos.Http.Get("/api/config/smtp");
        Assert.Equal(pos.PuertoSmtp, j.GetProperty("puerto").GetInt32());
        Assert.True(j.GetProperty("tieneClave").GetBoolean());
        Assert.False(j.TryGetProperty("clave", out _));
        (c, j) = await pos.Http.Post("/api/config/smtp/probar");
        Assert.Equal(200, c);
        var m = pos.Correo("Prueba de correo");
        Assert.Equal("starttls", m.GetProperty("modo").GetString());
        Assert.Equal("pos@prueba.local", m.GetProperty("usuario").GetString());
        Assert.Equal(["uno@prueba.local", "dos@prueba.local"], m.GetProperty("para").EnumerateArray().Select(x => x.GetString()));

        // Puerto 465: el camino propio de TLS implícito. Un candado entre procesos por si otra corrida usa el 465.
        using var candado = await Candado465();
        using var smtps = pos.Smtp("--tls 465", 465);
        foreach (var f in Directory.GetFiles(pos.Buzon, "*.json")) File.Delete(f);
        await pos.Configurar(465, clave: null);   // sin clave nueva conserva la guardada
        (c, j) = await pos.Http.Post("/api/config/smtp/probar");
        Assert.Equal(200, c);
        m = pos.Correo("Prueba de correo");
        Assert.Equal("implicito", m.GetProperty("modo").GetString());
        Assert.Equal(2, m.GetProperty("para").GetArrayLength());
    }

    [Fact]
    public async Task Cerrar_turno_manda_el_corte()
    {
        await pos.Configurar(pos.PuertoSmtp, activo: false);
        var t = await Tienda.AbrirTurno(pos.Http, "Caja Correo", 100);
        var (_, j) = await pos.Http.Post($"/api/turnos/{t}/cerrar", new { totalEfectivo = 100 });
        Assert.Equal("omitido", j.GetProperty("correoCorte").GetString());

        await pos.Configurar(pos.PuertoSmtp);
        t = await Tienda.AbrirTurno(pos.Http, "Caja Correo", 100);
        (_, j) = await pos.Http.Post($"/api/turnos/{t}/cerrar", new { totalEfectivo = 90 });
        Assert.Equal("enviado", j.GetProperty("correoCorte").GetString());
        var cuerpo = pos.Correo("Corte Caja Correo").GetProperty("cuerpo").GetString();
        Assert.Contains("Corte de caja", cuerpo);
        Assert.Contains("Diferencia", cuerpo);
    }

    [Fact]
    public async Task Reporte_de_soporte_por_correo()
    {
        await pos.Configurar(pos.PuertoSmtp);
        var (c, j) = await pos.Http.Post("/api/soporte/enviar", new { descripcion = "No abre <cajon>", caja = "Caja 2", modulo = "Caja" });
        Assert.Equal(200, c);
        Assert.True(j.GetProperty("correo").GetBoolean());
        var folio = j.GetProperty("folio").GetInt64();
        Assert.Contains("No abre &lt;cajon&gt;", pos.Correo($"Reporte #{folio} ").GetProperty("cuerpo").GetString());

        // Sin servidor de correo el reporte se guarda igual, sin marcar como enviado.
        await pos.Configurar(Entorno.PuertoLibre());
        (_, j) = await pos.Http.Post("/api/soporte/enviar", new { descripcion = "Otro" });
        Assert.False(j.GetProperty("correo").GetBoolean());
        var (_, lista) = await pos.Http.Get("/api/soporte/lista");
        var enviado = lista.EnumerateArray().ToDictionary(x => x.GetProperty("id").GetInt64(), x => x.GetProperty("enviado").GetBoolean());
        Assert.True(enviado[folio]);
        Assert.False(enviado[j.GetProperty("folio").GetInt64()]);
    }

    static async Task<FileStream> Candado465()
    {
        for (var i = 0; ; i++)
        {
            try { return new FileStream(Path.Combine(Path.GetTempPath(), "pos-tests-smtp465.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (i < 600) { await Task.Delay(200); }
        }
    }
}
