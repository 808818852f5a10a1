using Xunit;

namespace POS.Tests;

// Job 12: cuentas por pagar a proveedores (alta, abonos y saldo, lista, resumen, detalle, cancelar).
public class CuentasPagarTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Cuenta_abonos_y_cancelacion()
    {
        var (h, uid) = await Almacen.Usuario(pos, "usuarios");
        var (c, j) = await h.Post("/api/cuentas-pagar", new { proveedor = "Lacteos SA", concepto = "Leche", factura = "A-15", monto = 1000m, vencimiento = "2030-01-31", usuarioId = uid });
        Assert.Equal(200, c);
        var id = j.GetProperty("id").GetInt64();
        var (_, ab) = await h.Post($"/api/cuentas-pagar/{id}/abono", new { monto = 300m, metodo = "transferencia", usuarioId = uid });
        Assert.Equal((700m, false), (ab.GetProperty("saldo").GetDecimal(), ab.GetProperty("cubierto").GetBoolean()));

        var (_, lista) = await h.Get("/api/cuentas-pagar?estado=pendiente");
        var fila = Assert.Single(lista.EnumerateArray());
        Assert.Equal((700m, "2030-01-31"), (fila.GetProperty("saldo").GetDecimal(), fila.GetProperty("vencimiento").GetString()![..10]));
        var (_, res) = await h.Get("/api/cuentas-pagar/resumen");
        Assert.Equal((1, 700m), (res.GetProperty("cuentas").GetInt32(), res.GetProperty("pendiente").GetDecimal()));
        var (_, det) = await h.Get($"/api/cuentas-pagar/{id}");
        Assert.Equal("A-15", det.GetProperty("cuenta").GetProperty("factura").GetString());
        var abono = Assert.Single(det.GetProperty("abonos").EnumerateArray());
        Assert.Equal((300m, "transferencia"), (abono.GetProperty("monto").GetDecimal(), abono.GetProperty("metodo").GetString()));
        Assert.StartsWith("Usuario u", abono.GetProperty("usuario").GetString());

        // Un abono mayor al saldo solo cubre lo que falta.
        var (_, fin) = await h.Post($"/api/cuentas-pagar/{id}/abono", new { monto = 5000m });
        Assert.Equal((0m, true), (fin.GetProperty("saldo").GetDecimal(), fin.GetProperty("cubierto").GetBoolean()));
        Assert.Equal("pagado", (await h.Get($"/api/cuentas-pagar/{id}")).json.GetProperty("cuenta").GetProperty("estado").GetString());

        var id2 = (await h.Post("/api/cuentas-pagar", new { proveedor = "Gas", monto = 50m })).json.GetProperty("id").GetInt64();
        Assert.Equal(200, (await h.Post($"/api/cuentas-pagar/{id2}/cancelar")).codigo);
        Assert.Equal("cancelado", (await h.Get($"/api/cuentas-pagar/{id2}")).json.GetProperty("cuenta").GetProperty("estado").GetString());
        Assert.Equal(400, (await h.Post($"/api/cuentas-pagar/{id2}/abono", new { monto = 10m })).codigo);
        Assert.Equal(0, (await h.Get("/api/cuentas-pagar/resumen")).json.GetProperty("cuentas").GetInt32());

        var (c1, e1) = await h.Post("/api/cuentas-pagar", new { proveedor = "", monto = 10m });
        Assert.Equal((400, "El proveedor es obligatorio."), (c1, e1.GetString()));
        Assert.Equal(404, (await h.Get("/api/cuentas-pagar/999999")).codigo);
    }
}
