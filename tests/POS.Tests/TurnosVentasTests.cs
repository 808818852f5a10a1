using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>Lo que la caja hace a cada rato: dar de alta un producto, abrir turno, cobrar.</summary>
static class Tienda
{
    public static async Task<int> Producto(HttpClient h, string desc, decimal precio, decimal costo, decimal existencia, string? depto = null)
    {
        var (c, j) = await h.Post("/api/inventario/producto", new { descripcion = desc, unidadBase = "pieza",
            costo, precioBase = precio, existencia, departamento = depto, controlaStock = true });
        Assert.Equal(200, c);
        return j.GetProperty("id").GetInt32();
    }

    public static async Task<int> AbrirTurno(HttpClient h, string caja, decimal fondo)
    {
        var (c, j) = await h.Post("/api/turnos/abrir", new { usuarioId = 1, caja, fondoInicial = fondo });
        Assert.Equal(200, c);
        return j.GetProperty("id").GetInt32();
    }

    public static object Linea(int productoId, decimal cantidad, decimal precio, int? presentacionId = null) =>
        new { productoId, presentacionId, descripcion = "art " + productoId, cantidad, precioUnit = precio };

    public static object Pago(string metodo, decimal monto, decimal? recibido = null) =>
        new { metodo, monto, recibido, referencia = "" };

    public static Task<(int, JsonElement)> Vender(HttpClient h, int turnoId, object[] lineas, object[] pagos, int? clienteId = null) =>
        h.Post("/api/ventas", new { turnoId, usuarioId = 1, clienteId, lineas, pagos });

    public static async Task<decimal> Existencia(PosServidor pos, int id) =>
        Convert.ToDecimal(await pos.Sql("SELECT existencia FROM productos WHERE id=@id", new { id }));
}

// Jobs 7 y 8: turnos (abrir, movimientos, cerrar con esperado y diferencia) y ventas.
public class TurnosVentasTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Turno_abrir_movimientos_y_cerrar()
    {
        var h = pos.Http;
        var t = await Tienda.AbrirTurno(h, "T1", 500);
        Assert.Equal(409, (await h.Post("/api/turnos/abrir", new { usuarioId = 1, caja = "T1", fondoInicial = 1 })).Item1);
        Assert.Equal(400, (await h.Post("/api/turnos/abrir", new { usuarioId = 1, caja = "", fondoInicial = 1 })).Item1);
        var (c, act) = await h.Get("/api/turnos/actual?caja=T1");
        Assert.Equal(200, c);
        Assert.Equal(t, act.GetProperty("id").GetInt32());
        Assert.Equal(204, (await h.Get("/api/turnos/actual?caja=NINGUNA")).Item1);

        Assert.Equal(200, (await h.Post($"/api/turnos/{t}/movimiento", new { tipo = "entrada", monto = 100, motivo = "fondeo", usuarioId = 1 })).Item1);
        Assert.Equal(200, (await h.Post($"/api/turnos/{t}/movimiento", new { tipo = "salida", monto = 30, motivo = "hielo", usuarioId = 1 })).Item1);
        Assert.Equal(400, (await h.Post($"/api/turnos/{t}/movimiento", new { tipo = "entrada", monto = 0, motivo = "", usuarioId = 1 })).Item1);
        Assert.Equal(400, (await h.Post($"/api/turnos/{t}/movimiento", new { tipo = "otro", monto = 5, motivo = "", usuarioId = 1 })).Item1);
        var (_, movs) = await h.Get($"/api/turnos/{t}/movimientos");
        Assert.Equal(2, movs.GetArrayLength());

        var p = await Tienda.Producto(h, "Pan", 15, 5, 50);
        var (cv, _) = await Tienda.Vender(h, t, [Tienda.Linea(p, 10, 15)], [Tienda.Pago("efectivo", 150, 200)]);
        Assert.Equal(200, cv);

        // esperado = 500 fondo + 150 ventas + 100 entrada - 30 salida = 720
        var (cc, cierre) = await h.Post($"/api/turnos/{t}/cerrar", new { totalEfectivo = 715 });
        Assert.Equal(200, cc);
        Assert.Equal(720m, cierre.GetProperty("esperadoEnCaja").GetDecimal());
        Assert.Equal(-5m, cierre.GetProperty("diferencia").GetDecimal());
        Assert.Equal(400, (await h.Post($"/api/turnos/{t}/cerrar", new { totalEfectivo = 715 })).Item1);

        var (_, rec) = await h.Get("/api/turnos/recientes?caja=T1");
        var r0 = rec[0];
        Assert.Equal("cerrado", r0.GetProperty("estado").GetString());
        Assert.Equal(-5m, r0.GetProperty("diferencia").GetDecimal());
        // Issue 6, punto 2: el corte lee la misma diferencia que devolvio el cierre.
        var (_, corte) = await h.Get($"/api/turnos/{t}/corte");
        Assert.Equal(-5m, corte.GetProperty("diferencia").GetDecimal());
        Assert.Equal(720m, corte.GetProperty("efectivoEnCaja").GetDecimal());
    }

    [Fact]
    public async Task Venta_con_presentacion_dos_pagos_devolucion_y_cancelacion()
    {
        var h = pos.Http;
        var p = await Tienda.Producto(h, "Refresco", 10, 6, 100);
        var (cp, pres) = await h.Post($"/api/productos/{p}/presentaciones",
            new { tipo = "caja", nombre = "Caja x6", codigoBarras = (string?)null, factor = 6, precio = 50, esDefault = false });
        Assert.Equal(200, cp);
        int caja = pres.GetProperty("id").GetInt32();
        var t = await Tienda.AbrirTurno(h, "V1", 0);

        // 2 cajas (12 piezas) + 3 piezas = 130; tarjeta 30 y efectivo 100 con un billete de 200.
        var (c, v) = await Tienda.Vender(h, t, [Tienda.Linea(p, 2, 50, caja), Tienda.Linea(p, 3, 10)],
            [Tienda.Pago("tarjeta", 30), Tienda.Pago("efectivo", 100, 200)]);
        Assert.Equal(200, c);
        Assert.Equal(130m, v.GetProperty("total").GetDecimal());
        Assert.Equal(100m, v.GetProperty("cambio").GetDecimal());
        Assert.Equal("V1-" + v.GetProperty("ventaId").GetInt64(), v.GetProperty("folio").GetString());
        Assert.Equal(85m, await Tienda.Existencia(pos, p));
        long id = v.GetProperty("ventaId").GetInt64();

        var (_, leida) = await h.Get($"/api/ventas/{id}");
        Assert.Equal(2, leida.GetProperty("pagos").GetArrayLength());
        var det = leida.GetProperty("lineas").EnumerateArray()
            .First(l => l.GetProperty("presentacion_id").ValueKind == JsonValueKind.Number).GetProperty("id").GetInt64();

        // Devolver una caja: regresan 6 piezas y 50 pesos.
        var (cl, dev) = await h.Post($"/api/ventas/{id}/cancelar-lineas", new { usuarioId = 1, lineas = new[] { new { detalleId = det, cantidad = 1 } } });
        Assert.Equal(200, cl);
        Assert.Equal(50m, dev.GetProperty("reembolso").GetDecimal());
        Assert.Equal(91m, await Tienda.Existencia(pos, p));
        Assert.Equal(400, (await h.Post($"/api/ventas/{id}/cancelar-lineas", new { usuarioId = 1, lineas = Array.Empty<object>() })).Item1);

        Assert.Equal(200, (await h.Post($"/api/ventas/{id}/cancelar", new { usuarioId = 1 })).Item1);
        Assert.Equal(100m, await Tienda.Existencia(pos, p));
        Assert.Equal(400, (await h.Post($"/api/ventas/{id}/cancelar", new { usuarioId = 1 })).Item1);
        Assert.Equal(404, (await h.Get("/api/ventas/999999")).Item1);

        // Errores que la venta revisa: sin partidas, pagos cortos, sin existencia.
        Assert.Equal(400, (await Tienda.Vender(h, t, [], [Tienda.Pago("efectivo", 10)])).Item1);
        Assert.Equal(400, (await Tienda.Vender(h, t, [Tienda.Linea(p, 1, 10)], [Tienda.Pago("efectivo", 5)])).Item1);
        Assert.Equal(400, (await Tienda.Vender(h, t, [Tienda.Linea(p, 17, 50, caja)], [Tienda.Pago("efectivo", 850)])).Item1);
        Assert.Equal(100m, await Tienda.Existencia(pos, p));
    }

    [Fact]
    public async Task Cancelaciones_a_la_vez_y_devolucion_en_turno_cerrado()
    {
        var h = pos.Http;
        var p = await Tienda.Producto(h, "Jugo", 10, 5, 100);
        var t = await Tienda.AbrirTurno(h, "V2", 0);
        long Id((int, JsonElement) r) => r.Item2.GetProperty("ventaId").GetInt64();
        // Una presentacion que no existe descuenta como pieza (factor 1).
        Assert.Equal(200, (await Tienda.Vender(h, t, [Tienda.Linea(p, 3, 10, 999999)], [Tienda.Pago("efectivo", 30)])).Item1);
        Assert.Equal(97m, await Tienda.Existencia(pos, p));

        // Cancelar la misma venta, o la misma partida, varias veces a la vez repone una sola vez.
        var a = Id(await Tienda.Vender(h, t, [Tienda.Linea(p, 5, 10)], [Tienda.Pago("efectivo", 50)]));
        var b = Id(await Tienda.Vender(h, t, [Tienda.Linea(p, 5, 10)], [Tienda.Pago("efectivo", 50)]));
        var detB = Convert.ToInt64(await pos.Sql("SELECT id FROM venta_detalle WHERE venta_id=@b", new { b }));
        var r = await Task.WhenAll(Enumerable.Range(0, 4).SelectMany(_ => new[] {
            h.Post($"/api/ventas/{a}/cancelar", new { usuarioId = 1 }),
            h.Post($"/api/ventas/{b}/cancelar-lineas", new { usuarioId = 1, lineas = new[] { new { detalleId = detB, cantidad = 5 } } }) }));
        Assert.Equal(2, r.Count(x => x.Item1 == 200));
        Assert.Equal(97m, await Tienda.Existencia(pos, p));

        // En un turno cerrado solo devuelve un administrador: cuenta la sesion, no el usuarioId que se manda.
        var v = Id(await Tienda.Vender(h, t, [Tienda.Linea(p, 2, 10)], [Tienda.Pago("efectivo", 20)]));
        var det = Convert.ToInt64(await pos.Sql("SELECT id FROM venta_detalle WHERE venta_id=@v", new { v }));
        Assert.Equal(200, (await h.Post($"/api/turnos/{t}/cerrar", new { totalEfectivo = 0 })).Item1);
        var (cajero, _) = await Almacen.Usuario(pos, "ventas,ventas_cancelar");
        var devolver = new { usuarioId = 1, lineas = new[] { new { detalleId = det, cantidad = 1 } } };
        Assert.Equal(400, (await cajero.Post($"/api/ventas/{v}/cancelar-lineas", devolver)).Item1);
        Assert.Equal(200, (await h.Post($"/api/ventas/{v}/cancelar-lineas", devolver)).Item1);
    }

    [Fact]
    public async Task Ventas_pausadas()
    {
        var h = pos.Http;
        var (c, j) = await h.Post("/api/ventas/pausadas", new { caja = "P1", usuarioId = 1, nombre = "Sra. Lupe",
            lineas = new[] { Tienda.Linea(1, 2, 12.5m) } });
        Assert.Equal(200, c);
        long id = j.GetProperty("id").GetInt64();
        Assert.Equal(400, (await h.Post("/api/ventas/pausadas", new { caja = "P1", usuarioId = 1, lineas = Array.Empty<object>() })).Item1);
        var (_, lista) = await h.Get("/api/ventas/pausadas?caja=P1");
        var p = Assert.Single(lista.EnumerateArray());
        Assert.Equal(25m, p.GetProperty("total").GetDecimal());
        Assert.Contains("precioUnit", p.GetProperty("lineas").GetString());
        Assert.Equal(200, (await h.Delete($"/api/ventas/pausadas/{id}")).Item1);
        Assert.Equal(0, (await h.Get("/api/ventas/pausadas?caja=P1")).Item2.GetArrayLength());
    }
}
