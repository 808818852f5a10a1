using System.Net.Http.Headers;
using Xunit;

namespace POS.Tests;

// Job 22: clave de respaldo (recuperacion), respaldo cifrado .mbak, restaurarlo, clave nueva,
// y la recuperacion de emergencia rechaza un .mrec que no hizo el fabricante.
public class RespaldoTests(PosServidor pos) : IClassFixture<PosServidor>
{
    static MultipartFormDataContent Forma(byte[] archivo, string nombre, string? clave = null)
    {
        var f = new MultipartFormDataContent();
        var a = new ByteArrayContent(archivo);
        a.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        f.Add(a, "archivo", nombre);
        if (clave != null) f.Add(new StringContent(clave), "clave");
        return f;
    }

    [Fact]
    public async Task Inicializar_crear_restaurar_y_regenerar()
    {
        Assert.True((await pos.Http.Get("/api/respaldo/estado")).json.GetProperty("pendiente").GetBoolean());
        var (_, ini) = await pos.Http.Post("/api/respaldo/inicializar");
        var clave = ini.GetProperty("recovery").GetString()!;
        Assert.False((await pos.Http.Get("/api/respaldo/estado")).json.GetProperty("pendiente").GetBoolean());

        await pos.Sql("INSERT INTO negocio (id, nombre) VALUES (1, 'Antes') ON DUPLICATE KEY UPDATE nombre='Antes'");
        var r = await pos.Http.PostAsync("/api/respaldo/crear?cliente=prueba", null);
        Assert.True(r.IsSuccessStatusCode, await r.Content.ReadAsStringAsync());
        var mbak = await r.Content.ReadAsByteArrayAsync();
        await pos.Sql("UPDATE negocio SET nombre='Despues' WHERE id=1");

        var mal = await pos.Http.PostAsync("/api/respaldo/restaurar", Forma(mbak, "r.mbak", "NO-ES-LA-CLAVE"));
        Assert.Equal(400, (int)mal.StatusCode);
        var ok = await pos.Http.PostAsync("/api/respaldo/restaurar", Forma(mbak, "r.mbak", clave));
        Assert.True(ok.IsSuccessStatusCode, await ok.Content.ReadAsStringAsync());
        Assert.Equal("Antes", await pos.Sql("SELECT nombre FROM negocio WHERE id=1"));

        var (_, nueva) = await pos.Http.Post("/api/respaldo/regenerar-clave");
        Assert.NotEqual(clave, nueva.GetProperty("recovery").GetString());

        var rec = await pos.Http.PostAsync("/api/respaldo/recuperar", Forma(new byte[64], "x.mrec"));
        Assert.Equal(400, (int)rec.StatusCode);
    }
}
