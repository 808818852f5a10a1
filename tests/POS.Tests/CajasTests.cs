using Xunit;

namespace POS.Tests;

// Job 6: cajas y datos del negocio (marca y logo).
public class CajasTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Cajas_alta_edicion_y_lista()
    {
        var h = pos.Http;
        var (c, j) = await h.Post("/api/cajas", new { nombre = "Caja Norte", activa = true });
        Assert.Equal(200, c);
        int id = j.GetProperty("id").GetInt32();
        Assert.Equal(409, (await h.Post("/api/cajas", new { nombre = "Caja Norte", activa = true })).Item1);
        Assert.Contains((await pos.Anonimo.Get("/api/cajas")).Item2.EnumerateArray(), x => x.GetProperty("nombre").GetString() == "Caja Norte");

        Assert.Equal(200, (await h.Put($"/api/cajas/{id}", new { nombre = "Caja Sur", activa = false })).Item1);
        Assert.DoesNotContain((await pos.Anonimo.Get("/api/cajas")).Item2.EnumerateArray(), x => x.GetProperty("id").GetInt32() == id);
        var (ct, todas) = await h.Get("/api/cajas/todas");
        Assert.Equal(200, ct);
        var sur = Assert.Single(todas.EnumerateArray(), x => x.GetProperty("id").GetInt32() == id);
        Assert.Equal("Caja Sur", sur.GetProperty("nombre").GetString());
        Assert.False(sur.GetProperty("activa").GetBoolean());

        Assert.Equal(401, (await pos.Anonimo.Get("/api/cajas/todas")).Item1);
        Assert.Equal(200, (await h.Post("/api/usuarios", new { usuario = "cx", nombre = "Cx", password = "c", rol = "cajero", permisos = "ventas" })).Item1);
        var cajero = await pos.Sesion("cx", "c");
        Assert.Equal(403, (await cajero.Get("/api/cajas/todas")).Item1);
        Assert.Equal(403, (await cajero.Post("/api/cajas", new { nombre = "Caja X" })).Item1);
    }

    [Fact]
    public async Task Negocio_marca_y_logo_en_demo()
    {
        var h = pos.Http;
        Assert.Equal(200, (await h.Put("/api/negocio", new { nombre = "Abarrotes Lupita", direccion = "Juarez 5", telefono = "5551234", rfc = "XAXX010101000", usaVentas = true, usaFonda = false })).Item1);
        var (_, neg) = await h.Get("/api/negocio");
        Assert.Equal("Abarrotes Lupita", neg.GetProperty("nombre").GetString());
        Assert.Equal("Juarez 5", neg.GetProperty("direccion").GetString());
        Assert.False(neg.GetProperty("usa_fonda").GetBoolean());

        var (cm, marca) = await pos.Anonimo.Get("/api/negocio/marca");
        Assert.Equal(200, cm);
        Assert.Equal("Abarrotes Lupita", marca.GetProperty("nombre").GetString());
        Assert.False(marca.GetProperty("tieneLogo").GetBoolean());

        // El logo propio es de la licencia pagada: la demo lo rechaza y no queda logo.
        var (cl, err) = await h.Put("/api/negocio/logo", new { imagen = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUg==" });
        Assert.Equal(403, cl);
        Assert.Contains("licencia", err.GetProperty("mensaje").GetString());
        Assert.Equal(404, (await pos.Anonimo.Get("/api/negocio/logo")).Item1);
    }
}
