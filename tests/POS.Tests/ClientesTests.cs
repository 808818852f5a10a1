using Xunit;

namespace POS.Tests;

// Job 13 (y la venta a credito del job 8): fiado con limite, abono, liquidar, estado de cuenta.
public class ClientesTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Credito_abono_liquidar_y_estado_de_cuenta()
    {
        var h = pos.Http;
        var (c, j) = await h.Post("/api/clientes", new { nombre = "Dona Rosa", telefono = "555", rfc = (string?)null, limiteCredito = 500 });
        Assert.Equal(200, c);
        int cli = j.GetProperty("id").GetInt32();
        var p = await Tienda.Producto(h, "Arroz", 20, 12, 100);
        var t = await Tienda.AbrirTurno(h, "CL", 0);

        // 10 arroces = 200: 50 en efectivo y 150 a cuenta.
        var (cv, v) = await Tienda.Vender(h, t, [Tienda.Linea(p, 10, 20)], [Tienda.Pago("efectivo", 50), Tienda.Pago("credito", 150)], cli);
        Assert.Equal(200, cv);
        Assert.Equal("credito", (await pos.Sql("SELECT estado FROM ventas WHERE id=@id", new { id = v.GetProperty("ventaId").GetInt64() }))?.ToString());
        // 150 + 400 rebasa el limite de 500; sin cliente no hay fiado.
        var (cr, r) = await Tienda.Vender(h, t, [Tienda.Linea(p, 20, 20)], [Tienda.Pago("credito", 400)], cli);
        Assert.Equal(400, cr);
        Assert.Contains("límite", r.GetProperty("mensaje").GetString());
        Assert.Equal(400, (await Tienda.Vender(h, t, [Tienda.Linea(p, 1, 20)], [Tienda.Pago("credito", 20)])).Item1);
        Assert.Equal(90m, await Tienda.Existencia(pos, p));
        var (_, lista) = await h.Get("/api/clientes?q=Rosa");
        Assert.Equal(150m, Assert.Single(lista.EnumerateArray()).GetProperty("saldo").GetDecimal());

        var (ca, ab) = await h.Post($"/api/clientes/{cli}/abono", new { monto = 40, usuarioId = 1, caja = "CL" });
        Assert.Equal(200, ca);
        Assert.Equal(110m, ab.GetProperty("saldo").GetDecimal());
        Assert.Equal(400, (await h.Post($"/api/clientes/{cli}/abono", new { monto = 0, usuarioId = 1 })).Item1);

        var (ce, edo) = await h.Get($"/api/clientes/{cli}");
        Assert.Equal(200, ce);
        Assert.Equal(110m, edo.GetProperty("cliente").GetProperty("saldo").GetDecimal());
        Assert.Single(edo.GetProperty("abonos").EnumerateArray());
        var vc = Assert.Single(edo.GetProperty("ventasConDetalle").EnumerateArray());
        Assert.Equal(200m, Assert.Single(vc.GetProperty("items").EnumerateArray()).GetProperty("importe").GetDecimal());
        Assert.Equal(404, (await h.Get("/api/clientes/999999")).Item1);

        var (cq, liq) = await h.Post($"/api/clientes/{cli}/liquidar", new { usuarioId = 1, caja = "CL" });
        Assert.Equal(200, cq);
        Assert.Equal(110m, liq.GetProperty("montoPagado").GetDecimal());
        Assert.Equal(1, liq.GetProperty("ticketsLiquidados").GetInt32());
        Assert.Equal(400, (await h.Post($"/api/clientes/{cli}/liquidar", new { usuarioId = 1 })).Item1);

        // Los abonos en efectivo entran a la caja del turno: 50 + 40 + 110.
        var (_, corte) = await h.Get($"/api/turnos/{t}/corte");
        Assert.Equal(150m, corte.GetProperty("abonosEfectivo").GetDecimal());
        Assert.Equal(200m, corte.GetProperty("efectivoEnCaja").GetDecimal());
    }
}
