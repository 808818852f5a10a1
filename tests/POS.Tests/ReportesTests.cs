using System.Text.Json;
using Xunit;

namespace POS.Tests;

// Jobs 16 y 17: reportes tras un turno con ventas, y la bitacora de lo hecho.
// Un solo metodo: los reportes suman toda la base de hoy.
public class ReportesTests(PosServidor pos) : IClassFixture<PosServidor>
{
    static JsonElement Fila(JsonElement lista, string campo, string valor) =>
        Assert.Single(lista.EnumerateArray(), x => x.GetProperty(campo).GetString() == valor);

    [Fact]
    public async Task Reportes_del_dia_y_bitacora()
    {
        var h = pos.Http;
        var p = await Tienda.Producto(h, "Agua", 10, 4, 50, "Bebidas");
        var (_, pres) = await h.Post($"/api/productos/{p}/presentaciones", new { tipo = "caja", nombre = "Caja x6", factor = 6, precio = 50, esDefault = false });
        var t = await Tienda.AbrirTurno(h, "R1", 100);
        Assert.Equal(200, (await Tienda.Vender(h, t, [Tienda.Linea(p, 3, 10)], [Tienda.Pago("efectivo", 30)])).Item1);
        Assert.Equal(200, (await Tienda.Vender(h, t, [Tienda.Linea(p, 1, 50, pres.GetProperty("id").GetInt32())], [Tienda.Pago("tarjeta", 50)])).Item1);
        var (_, anulada) = await Tienda.Vender(h, t, [Tienda.Linea(p, 1, 10)], [Tienda.Pago("efectivo", 10)]);
        Assert.Equal(200, (await h.Post($"/api/ventas/{anulada.GetProperty("ventaId").GetInt64()}/cancelar", new { usuarioId = 1 })).Item1);
        Assert.Equal(200, (await h.Post("/api/inventario/baja", new { productoId = p, cantidad = 2, motivo = "rotas", usuarioId = 1 })).Item1);

        // Corte: 2 ventas por 80, 30 en efectivo, utilidad 80 - (3 + 6 piezas)*4; la cancelada aparte.
        var (cc, corte) = await h.Get($"/api/turnos/{t}/corte");
        Assert.Equal(200, cc);
        Assert.Equal(2, corte.GetProperty("totales").GetProperty("ventas").GetInt32());
        Assert.Equal(80m, corte.GetProperty("totales").GetProperty("total").GetDecimal());
        Assert.Equal(30m, corte.GetProperty("efectivo").GetDecimal());
        Assert.Equal(130m, corte.GetProperty("efectivoEnCaja").GetDecimal());
        Assert.Equal(44m, corte.GetProperty("ganancia").GetDecimal());
        Assert.Equal(50m, Fila(corte.GetProperty("porMetodo"), "metodo", "tarjeta").GetProperty("monto").GetDecimal());
        Assert.Equal(10m, corte.GetProperty("canceladas").GetProperty("total").GetDecimal());
        Assert.Equal(404, (await h.Get("/api/turnos/999999/corte")).Item1);

        var (_, cierre) = await h.Post($"/api/turnos/{t}/cerrar", new { totalEfectivo = 125 });
        Assert.Equal(-5m, cierre.GetProperty("diferencia").GetDecimal());
        Assert.Equal(-5m, (await h.Get($"/api/turnos/{t}/corte")).Item2.GetProperty("diferencia").GetDecimal());

        var (cv, ventas) = await h.Get("/api/reportes/ventas?caja=R1");
        Assert.Equal(200, cv);
        Assert.Equal(80m, ventas.GetProperty("resumen").GetProperty("total").GetDecimal());
        Assert.Equal(40m, ventas.GetProperty("resumen").GetProperty("ticketPromedio").GetDecimal());
        Assert.Equal(80m, ventas.GetProperty("serie").EnumerateArray().Sum(x => x.GetProperty("total").GetDecimal()));
        var (_, semana) = await h.Get("/api/reportes/ventas?rango=semana");
        Assert.Equal(2, Assert.Single(semana.GetProperty("serie").EnumerateArray()).GetProperty("ventas").GetInt32());

        var (_, global) = await h.Get("/api/reportes/corte-global");
        var r1 = Fila(global.GetProperty("porCaja"), "caja", "R1");
        Assert.Equal(80m, r1.GetProperty("total").GetDecimal());
        Assert.Equal(30m, r1.GetProperty("efectivo").GetDecimal());
        Assert.Equal(8m, Fila(global.GetProperty("mermasPorDepartamento"), "departamento", "Bebidas").GetProperty("costoEstimado").GetDecimal());

        var (_, depto) = await h.Get("/api/reportes/ventas-departamento");
        var beb = Fila(depto.GetProperty("rows"), "departamento", "Bebidas");
        Assert.Equal(80m, beb.GetProperty("total").GetDecimal());
        Assert.Equal(44m, beb.GetProperty("utilidad").GetDecimal());

        var (_, mermas) = await h.Get("/api/reportes/mermas");
        Assert.Equal(2m, mermas.GetProperty("total").GetProperty("cantidad").GetDecimal());
        Assert.Equal(8m, mermas.GetProperty("total").GetProperty("costoEstimado").GetDecimal());

        var (_, salud) = await h.Get("/api/reportes/salud");
        Assert.Equal(80m, salud.GetProperty("resumen").GetProperty("total").GetDecimal());
        Assert.Equal(80m, salud.GetProperty("utilidad").GetProperty("ventas").GetDecimal());
        Assert.Equal(36m, salud.GetProperty("utilidad").GetProperty("costo").GetDecimal());
        Assert.Equal(8m, salud.GetProperty("mermas").GetProperty("valor").GetDecimal());
        Assert.Equal(-5m, salud.GetProperty("caja").GetProperty("diferencia").GetDecimal());
        Assert.Equal(39m * 4, salud.GetProperty("inventario").GetProperty("valor").GetDecimal());

        // Bitacora: ventas, turno, merma y una baja de producto (esta via Bitacora).
        Assert.Equal(200, (await h.Delete($"/api/inventario/producto/{p}?usuarioId=1")).Item1);
        var (ca, aud) = await h.Get("/api/auditoria");
        Assert.Equal(200, ca);
        var acciones = aud.EnumerateArray().Select(x => x.GetProperty("accion").GetString()).ToList();
        foreach (var a in new[] { "Venta", "Abrió turno", "Cerró turno", "Inventario: merma", "Eliminó producto" })
            Assert.Contains(a, acciones);
        Assert.Contains(aud.EnumerateArray(), x => x.GetProperty("detalle").GetString() == "R1 - dif $-5.00");
        Assert.Equal(0, (await h.Get("/api/auditoria?usuarioId=999")).Item2.GetArrayLength());
    }
}
