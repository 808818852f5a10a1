using Xunit;

namespace POS.Tests;

// Job 15: fonda (menu, mesas, comanda de mesa con renglones, cobro, cancelacion y domicilios).
public class FondaTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Mesa_comanda_cobro_y_domicilio()
    {
        var (_, t) = await pos.Http.Post("/api/turnos/abrir", new { usuarioId = 1, caja = "Fonda", fondoInicial = 0m });
        var turnoId = t.GetProperty("id").GetInt32();
        var sopa = await Almacen.Producto(pos.Http, "SOPA", 50m, 10m, "Cocina", "fonda");
        await Almacen.Producto(pos.Http, "CLAVO", 3m);
        var (h, uid) = await Almacen.Usuario(pos, "fonda,fonda_cancelar");
        Assert.Equal(["SOPA"], (await h.Get("/api/fonda/menu")).json.EnumerateArray().Select(x => x.GetProperty("sku").GetString()));

        var mesa = (await h.Post("/api/fonda/mesas", new { numero = "1", area = "Salon" })).json.GetProperty("id").GetInt32();
        Assert.Equal(409, (await h.Post("/api/fonda/mesas", new { numero = "1", area = "Terraza" })).codigo);
        Assert.Equal(400, (await h.Post("/api/fonda/mesas", new { numero = " ", area = "Salon" })).codigo);

        var (c, co) = await h.Post("/api/fonda/comandas", new { mesaId = mesa, turnoId, usuarioId = uid, comensales = 2 });
        Assert.Equal(200, c);
        var comanda = co.GetProperty("id").GetInt64();
        Assert.Equal(409, (await h.Post("/api/fonda/comandas", new { mesaId = mesa, turnoId, usuarioId = uid, comensales = 1 })).codigo);
        var m = Assert.Single((await h.Get("/api/fonda/mesas")).json.EnumerateArray());
        Assert.Equal(("ocupada", comanda), (m.GetProperty("estado").GetString(), m.GetProperty("comandaId").GetInt64()));

        // La misma clave enviada varias veces a la vez (reenvio) deja un solo renglon, que reciben todos.
        object Item(decimal cantidad, string clave) => new { productoId = sopa, descripcion = "Sopa", cantidad, precioUnit = 50m, comensal = 1, clave };
        var envios = await Task.WhenAll(Enumerable.Range(0, 6).Select(_ => h.Post($"/api/fonda/comandas/{comanda}/items", Item(2m, "k1"))));
        Assert.All(envios, e => Assert.Equal(200, e.codigo));
        Assert.Single(envios.Select(e => e.json.GetProperty("id").GetInt64()).Distinct());
        Assert.Equal(50m, (await h.Post($"/api/fonda/comandas/{comanda}/items", Item(1m, "k2"))).json.GetProperty("importe").GetDecimal());
        var (_, leida) = await h.Get($"/api/fonda/comandas/{comanda}");
        Assert.Equal((150m, 2), (leida.GetProperty("comanda").GetProperty("total").GetDecimal(), leida.GetProperty("items").GetArrayLength()));
        Assert.Equal(400, (await h.Delete($"/api/fonda/mesas/{mesa}")).codigo);

        // Cobrar desde varios dispositivos a la vez: uno cobra, los demas la ven ya cobrada.
        var cobros = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => h.Post($"/api/fonda/comandas/{comanda}/cobrar?metodo=efectivo")));
        Assert.Equal([200, 404, 404, 404], cobros.Select(x => x.codigo).Order());
        var cobro = cobros.Single(x => x.codigo == 200).json;
        var ventaId = cobro.GetProperty("ventaId").GetInt64();
        Assert.Equal(($"Fonda-{ventaId}", 150m), (cobro.GetProperty("folio").GetString(), cobro.GetProperty("total").GetDecimal()));
        Assert.Equal(7m, Convert.ToDecimal(await pos.Sql("SELECT existencia FROM productos WHERE id=@sopa", new { sopa })));
        Assert.Equal(150m, Convert.ToDecimal(await pos.Sql("SELECT SUM(importe) FROM venta_detalle WHERE venta_id=@ventaId", new { ventaId })));
        Assert.Equal("libre", (await h.Get("/api/fonda/mesas")).json[0].GetProperty("estado").GetString());
        Assert.Equal(404, (await h.Post($"/api/fonda/comandas/{comanda}/cobrar?metodo=efectivo")).codigo);
        Assert.Equal(200, (await h.Delete($"/api/fonda/mesas/{mesa}")).codigo);
        Assert.Empty((await h.Get("/api/fonda/mesas")).json.EnumerateArray());

        // Domicilio: se crea, se lista y se cancela.
        Assert.Equal(400, (await h.Post("/api/fonda/domicilio", new { turnoId, usuarioId = uid, clienteNombre = "" })).codigo);
        var dom = (await h.Post("/api/fonda/domicilio", new { turnoId, usuarioId = uid, clienteNombre = "Ana", telefono = "555", direccion = "Centro 1" })).json.GetProperty("id").GetInt64();
        var d = Assert.Single((await h.Get("/api/fonda/domicilios")).json.EnumerateArray());
        Assert.Equal((dom, "Ana"), (d.GetProperty("id").GetInt64(), d.GetProperty("clienteNombre").GetString()));
        Assert.Equal(200, (await h.Post($"/api/fonda/comandas/{dom}/cancelar?usuarioId={uid}")).codigo);
        Assert.Empty((await h.Get("/api/fonda/domicilios")).json.EnumerateArray());
        Assert.Equal(400, (await h.Post($"/api/fonda/comandas/{dom}/cancelar")).codigo);
        Assert.Equal(400, (await h.Post($"/api/fonda/comandas/{dom}/items", Item(1m, "k3"))).codigo);
        Assert.Equal(404, (await h.Post("/api/fonda/comandas/999999/items", Item(1m, "k4"))).codigo);
    }
}
