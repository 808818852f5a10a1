using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>POS apuntado al sustituto del servidor de actualizaciones (stubs/actualizaciones).</summary>
public class PosConActualizaciones : PosServidor, IDisposable
{
    public string CarpetaUpd { get; } = Entorno.Temporal("upd");
    public int PuertoUpd { get; } = Entorno.PuertoLibre();
    private readonly Sustituto _upd;
    public PosConActualizaciones() =>
        _upd = new Sustituto("python3", $"stubs/actualizaciones/actualizaciones.py {PuertoUpd} {CarpetaUpd}").EsperarPuerto(PuertoUpd);
    protected override IDictionary<string, string> Ajustes() => new Dictionary<string, string>
    {
        ["Actualizador__ManifestUrl"] = $"http://127.0.0.1:{PuertoUpd}/latest.json",
        ["Actualizador__Password"] = "clave-paquete",
    };
    public void Publicar(string version, byte[]? paquete = null, string? sha256 = null)
    {
        if (paquete != null) File.WriteAllBytes(Path.Combine(CarpetaUpd, $"pos-{version}.mup"), paquete);
        File.WriteAllText(Path.Combine(CarpetaUpd, "latest.json"), JsonSerializer.Serialize(new
        {
            version, url = $"http://127.0.0.1:{PuertoUpd}/pos-{version}.mup",
            sha256 = sha256 ?? (paquete == null ? null : Convert.ToHexString(SHA256.HashData(paquete))),
        }));
    }
    public void Dispose() { _upd.Dispose(); try { Directory.Delete(CarpetaUpd, true); } catch { } }
}

// Job 24: estado, buscar sin versión nueva y un paquete nuevo que no firmó el proveedor.
public class ActualizacionTests(PosConActualizaciones pos) : IClassFixture<PosConActualizaciones>
{
    [Fact]
    public async Task Estado_buscar_y_paquete_sin_firma()
    {
        var (c, e) = await pos.Http.Get("/api/actualizacion/estado");
        Assert.Equal(200, c);
        Assert.Contains("manifiesto", e.GetProperty("mensaje").GetString());   // aún no hay latest.json
        var actual = e.GetProperty("versionActual").GetString()!;

        pos.Publicar(actual);
        (_, e) = await pos.Http.Get("/api/actualizacion/estado");
        Assert.False(e.GetProperty("hayActualizacion").GetBoolean());
        Assert.Equal(actual, e.GetProperty("versionOnline").GetString());
        (_, e) = await pos.Http.Post("/api/actualizacion/buscar");
        Assert.False(e.GetProperty("ok").GetBoolean());
        Assert.Equal("No hay una versión más nueva.", e.GetProperty("mensaje").GetString());

        // Paquete .mup bien formado, pero su firma no es de la llave del proveedor.
        var cab = Encoding.UTF8.GetBytes("{\"v\":1,\"version\":\"99.0.0\",\"creado\":\"\"}");
        var bloque = BitConverter.GetBytes(cab.Length).Concat(cab).Concat(RandomNumberGenerator.GetBytes(16 + 12 + 16 + 64)).ToArray();
        var mup = Encoding.ASCII.GetBytes("MUP1").Concat(BitConverter.GetBytes(bloque.Length)).Concat(bloque)
            .Concat(RandomNumberGenerator.GetBytes(256)).ToArray();
        pos.Publicar("99.0.0", mup, sha256: new string('0', 64));
        (_, e) = await pos.Http.Post("/api/actualizacion/buscar");
        Assert.False(e.GetProperty("ok").GetBoolean());
        Assert.Contains("sha256", e.GetProperty("mensaje").GetString());

        pos.Publicar("99.0.0", mup);
        (_, e) = await pos.Http.Get("/api/actualizacion/estado");
        Assert.True(e.GetProperty("hayActualizacion").GetBoolean());
        (_, e) = await pos.Http.Post("/api/actualizacion/buscar");
        Assert.False(e.GetProperty("ok").GetBoolean());
        Assert.Contains("firma del paquete no es válida", e.GetProperty("mensaje").GetString());
        Assert.False(Directory.Exists(Path.Combine(pos.Carpeta, "_update", "staging")));
        await Task.Delay(2000);   // el traspaso detendría el POS a los 1.5 s
        Assert.Equal(200, (await pos.Anonimo.Get("/api/health")).codigo);
    }
}
