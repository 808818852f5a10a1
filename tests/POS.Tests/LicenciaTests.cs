using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>POS apuntado al sustituto del servidor de licencias (stubs/licencia), que siempre rechaza.</summary>
public class PosConLicencia : PosServidor, IDisposable
{
    private readonly int _puertoLic = Entorno.PuertoLibre();
    private readonly Sustituto _lic;
    public PosConLicencia() =>
        _lic = new Sustituto("python3", $"stubs/licencia/licencia.py {_puertoLic} tk-prueba").EsperarPuerto(_puertoLic);
    protected override IDictionary<string, string> Ajustes() => new Dictionary<string, string>
    {
        ["Licencia__Endpoint"] = $"http://127.0.0.1:{_puertoLic}/api/licencia",
        ["Licencia__Token"] = "tk-prueba",
    };
    public void Dispose() => _lic.Dispose();
}

// Job 23: huella, demo que arranca en la primera consulta, .lic ajeno rechazado y demo vencida
// que bloquea altas (inventario, productos, compras, clientes) mientras las ventas siguen.
public class LicenciaTests(PosConLicencia pos) : IClassFixture<PosConLicencia>
{
    [Fact]
    public async Task Demo_lic_sin_firma_y_demo_vencida()
    {
        var (c, h) = await pos.Anonimo.Get("/api/licencia/huella");
        Assert.Equal(200, c);
        var huella = h.GetProperty("huella").GetString()!;
        Assert.Equal(64, huella.Length);

        var (_, e) = await pos.Anonimo.Get("/api/licencia/estado");
        Assert.Equal("demo", e.GetProperty("tipo").GetString());
        Assert.True(e.GetProperty("valida").GetBoolean());
        Assert.Contains("30 día(s)", e.GetProperty("motivo").GetString());
        Assert.False(e.GetProperty("bloqueaAltas").GetBoolean());
        Assert.NotNull(await pos.Sql("SELECT demo_inicio FROM licencia WHERE id=1"));

        // El servidor no da fecha de demo: sigue la local.
        (c, e) = await pos.Http.Post("/api/licencia/revalidar");
        Assert.Equal(200, c);
        Assert.Equal("demo", e.GetProperty("tipo").GetString());
        Assert.Equal(DBNull.Value, await pos.Sql("SELECT demo_online_inicio FROM licencia WHERE id=1"));

        // Un .lic cuya firma no es del proveedor no se guarda.
        var lic = JsonSerializer.Serialize(new { cliente = "X", usuario = "x", tipo = "perpetua", huella,
            vence = "", emitido = "2026-01-01", firma = Convert.ToBase64String(new byte[256]) });
        (c, e) = await pos.Http.Post("/api/licencia/subir", new { contenido = lic });
        Assert.Equal(400, c);
        Assert.Contains("firma", e.GetProperty("mensaje").GetString());
        Assert.Equal(DBNull.Value, await pos.Sql("SELECT contenido FROM licencia WHERE id=1"));

        var prod = await Tienda.Producto(pos.Http, "Refresco", 10, 5, 20);
        var turno = await Tienda.AbrirTurno(pos.Http, "LIC", 0);
        await pos.Sql("UPDATE licencia SET demo_inicio = UTC_TIMESTAMP() - INTERVAL 40 DAY WHERE id=1");
        (_, e) = await pos.Anonimo.Get("/api/licencia/estado");
        Assert.False(e.GetProperty("valida").GetBoolean());
        Assert.True(e.GetProperty("bloqueaAltas").GetBoolean());
        Assert.Equal(403, (await pos.Http.Post("/api/inventario/producto", new { descripcion = "Otro", unidadBase = "pieza" })).codigo);
        Assert.Equal(403, (await pos.Http.Put($"/api/inventario/producto/{prod}", new { descripcion = "X", unidadBase = "pieza" })).codigo);
        (c, e) = await pos.Http.Post($"/api/productos/{prod}/presentaciones", new { tipo = "caja", nombre = "Caja x6", factor = 6, precio = 50, esDefault = false });
        Assert.Equal(403, c);
        Assert.StartsWith("Licencia de demostración vencida", e.GetProperty("error").GetString());
        Assert.Equal(0L, await pos.Sql("SELECT COUNT(*) FROM presentaciones"));
        Assert.Equal(403, (await pos.Http.Post("/api/compras/registrar", new { })).codigo);
        Assert.Equal(403, (await pos.Http.Post("/api/clientes", new { nombre = "Ana" })).codigo);
        var (cv, v) = await Tienda.Vender(pos.Http, turno, [Tienda.Linea(prod, 2, 10)], [Tienda.Pago("efectivo", 20)]);
        Assert.Equal(200, cv);
        Assert.Equal(20, v.GetProperty("total").GetDecimal());
    }
}

// Job 23: credenciales y revalidación en línea contra un servidor que rechaza (base propia:
// guardar credenciales saca a la instalación de la ruta de demo).
public class LicenciaCredencialesTests(PosConLicencia pos) : IClassFixture<PosConLicencia>
{
    [Fact]
    public async Task Credenciales_rechazadas()
    {
        Assert.Equal(400, (await pos.Http.Post("/api/licencia/credenciales", new { usuario = " ", password = "x" })).codigo);
        Assert.Equal(401, (await pos.Anonimo.Post("/api/licencia/credenciales", new { usuario = "tienda1", password = "x" })).codigo);

        var (c, e) = await pos.Http.Post("/api/licencia/credenciales", new { usuario = "tienda1", password = "x" });
        Assert.Equal(200, c);
        Assert.False(e.GetProperty("valida").GetBoolean());
        Assert.False(e.GetProperty("puedeActualizar").GetBoolean());
        Assert.True(e.GetProperty("tieneCredenciales").GetBoolean());
        Assert.Contains("no tiene una suscripción activa", e.GetProperty("motivo").GetString());
        Assert.Equal(DBNull.Value, await pos.Sql("SELECT version_tope FROM licencia WHERE id=1"));

        (c, e) = await pos.Http.Post("/api/licencia/revalidar");
        Assert.Equal(200, c);
        Assert.False(e.GetProperty("valida").GetBoolean());
        Assert.Contains("tienda1", e.GetProperty("motivo").GetString());
        Assert.Equal(JsonValueKind.String, e.GetProperty("revalidadoEn").ValueKind);

        // Lo que ese estado bloquea lo decide LicenciaServicio.
        var bloquea = e.GetProperty("bloqueaAltas").GetBoolean();
        Assert.Equal(bloquea ? 403 : 200, (await pos.Http.Post("/api/clientes", new { nombre = "Ana" })).codigo);
    }
}
