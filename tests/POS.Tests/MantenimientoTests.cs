using System.Net;
using Xunit;

namespace POS.Tests;

// Jobs 20 (mantenimiento), 21 (reporte de soporte guardado y listado) y 27 (complementos, anonimo).
public class MantenimientoTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Tablas_con_filas_y_vaciar_sin_tocar_usuarios()
    {
        await pos.Http.Post("/api/soporte/enviar", new { descripcion = "para vaciar" });
        var (_, tablas) = await pos.Http.Get("/api/mantenimiento/tablas");
        var usuarios = tablas.EnumerateArray().Single(t => t.GetProperty("tabla").GetString() == "usuarios");
        Assert.True(usuarios.GetProperty("protegida").GetBoolean());
        Assert.True(usuarios.GetProperty("filas").GetInt64() >= 1);

        var (cod, j) = await pos.Http.Post("/api/mantenimiento/vaciar", new { tablas = new[] { "reportes_bug", "usuarios" } });
        Assert.Equal(200, cod);
        var r = Assert.Single(j.GetProperty("resultados").EnumerateArray());
        Assert.Equal("reportes_bug", r.GetProperty("tabla").GetString());
        Assert.Equal(0L, Convert.ToInt64(await pos.Sql("SELECT COUNT(*) FROM reportes_bug")));
        Assert.True(Convert.ToInt64(await pos.Sql("SELECT COUNT(*) FROM usuarios")) >= 1);

        Assert.Equal(400, (await pos.Http.Post("/api/mantenimiento/vaciar", new { tablas = new[] { "usuarios" } })).codigo);
    }

    [Fact]
    public async Task Reporte_de_soporte_se_guarda_y_se_lista()
    {
        Assert.Equal(400, (await pos.Http.Post("/api/soporte/enviar", new { descripcion = " " })).codigo);
        var (cod, j) = await pos.Http.Post("/api/soporte/enviar",
            new { descripcion = "La báscula no marca", usuarioNombre = "Admin", caja = "CAJA1", modulo = "caja" });
        Assert.Equal(200, cod);
        Assert.False(j.GetProperty("correo").GetBoolean());   // sin SMTP configurado
        var folio = j.GetProperty("folio").GetInt64();
        var (_, lista) = await pos.Http.Get("/api/soporte/lista");
        Assert.Contains(lista.EnumerateArray(), x => x.GetProperty("id").GetInt64() == folio
            && x.GetProperty("descripcion").GetString() == "La báscula no marca");
    }

    [Fact]
    public async Task Complementos_se_listan_y_descargan_sin_sesion()
    {
        var dir = Path.Combine(pos.Carpeta, "descargas");
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "agente.zip"), "contenido");
        var (_, lista) = await pos.Anonimo.Get("/api/complementos");
        Assert.Contains(lista.EnumerateArray(), x => x.GetProperty("archivo").GetString() == "agente.zip"
            && x.GetProperty("tamano").GetInt64() == 9);
        Assert.Equal("contenido", await pos.Anonimo.GetStringAsync("/api/complementos/descargar/agente.zip"));
        Assert.Equal(HttpStatusCode.NotFound, (await pos.Anonimo.GetAsync("/api/complementos/descargar/otro.zip")).StatusCode);
    }
}
