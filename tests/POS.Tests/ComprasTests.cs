using Xunit;

namespace POS.Tests;

// Job 11: compras (registrar: existencia, costo, precio y bitacora; pagina, departamentos, historial).
public class ComprasTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Registrar_compra_y_consultas()
    {
        var (h, uid) = await Almacen.Usuario(pos, "inventario");
        var id = await Almacen.Producto(pos.Http, "COM1", 10m, 4m, depto: "Granos");
        var (c, _) = await h.Post("/api/compras/registrar", new { productoId = id, cantidad = 6m, costoUnitario = 8.5m, precioVenta = 13m, proveedor = "Granos del Norte", usuarioId = uid });
        Assert.Equal(200, c);
        var (_, pag) = await h.Get("/api/compras/pagina?q=COM1");
        var p = Assert.Single(pag.GetProperty("filas").EnumerateArray());
        Assert.Equal((10m, 8.5m, 13m), (p.GetProperty("existencia").GetDecimal(), p.GetProperty("costo").GetDecimal(), p.GetProperty("precioBase").GetDecimal()));
        Assert.Equal(1, (await h.Get("/api/compras/pagina?deptos=Granos&deptos=Otro")).json.GetProperty("total").GetInt32());
        Assert.Contains("Granos", (await h.Get("/api/compras/departamentos")).json.EnumerateArray().Select(x => x.GetString()));

        var (_, hist) = await h.Get("/api/compras/historial?dias=7");
        var fila = Assert.Single(hist.EnumerateArray());
        Assert.Equal((51m, "Granos del Norte"), (fila.GetProperty("total").GetDecimal(), fila.GetProperty("proveedor").GetString()));

        // La bitacora guarda la compra despues del commit, con el usuario que la hizo.
        var (_, aud) = await pos.Http.Get("/api/auditoria");
        var a = aud.EnumerateArray().Single(x => x.GetProperty("accion").GetString() == "Registró compra");
        Assert.Equal($"producto {id} · cant 6 · Granos del Norte", a.GetProperty("detalle").GetString());
        Assert.StartsWith("Usuario u", a.GetProperty("usuario").GetString());

        var (c1, e1) = await h.Post("/api/compras/registrar", new { productoId = id, cantidad = 0m });
        Assert.Equal(400, c1);
        Assert.Equal("La cantidad debe ser mayor a 0.", e1.GetProperty("error").GetString());
        var (c2, e2) = await h.Post("/api/compras/registrar", new { productoId = 999999, cantidad = 1m });
        Assert.Equal(400, c2);
        Assert.Equal("Producto no encontrado.", e2.GetProperty("error").GetString());
    }
}
