using System.Text;
using Xunit;

namespace POS.Tests;

// Jobs 18 y 15 (comanda a cocina): impresoras de red contra el sustituto stubs/impresora-red, que
// guarda en un archivo los bytes ESC/POS que recibe.
public class ImpresorasTests(PosServidor pos) : IClassFixture<PosServidor>, IDisposable
{
    private readonly List<Sustituto> _stubs = [];
    private readonly List<string> _carpetas = [];

    (int puerto, string archivo) Impresora()
    {
        var p = Entorno.PuertoLibre();
        _carpetas.Add(Entorno.Temporal("impresora"));
        var f = Path.Combine(_carpetas[^1], "papel.bin");
        _stubs.Add(new Sustituto("/bin/sh", $"stubs/impresora-red/impresora.sh {p} {f}").EsperarPuerto(p));
        return (p, f);
    }

    /// <summary>Lo impreso (espera a que aparezca el texto y al corte de papel del final).</summary>
    static string Papel(string archivo, string texto)
    {
        var s = "";
        for (var i = 0; i < 50 && !(s.Contains(texto) && s.EndsWith("\x1D\x56\0")); i++, Thread.Sleep(100))
            s = File.Exists(archivo) ? Encoding.Latin1.GetString(File.ReadAllBytes(archivo)) : "";
        Assert.Contains(texto, s);
        Assert.StartsWith("\x1B@", s);   // ESC @ (reinicio) y al final GS V 0 (corte)
        return s;
    }

    async Task<int> Alta(string nombre, int puerto, string zona = "caja", string tipo = "red")
    {
        var (c, j) = await pos.Http.Post("/api/impresoras", new { nombre, tipo, host = "127.0.0.1", puerto, zona });
        Assert.Equal(200, c);
        return j.GetProperty("id").GetInt32();
    }

    [Fact]
    public async Task Alta_edicion_prueba_y_baja()
    {
        Assert.Equal(400, (await pos.Http.Post("/api/impresoras", new { nombre = "" })).Item1);
        Assert.Equal(400, (await pos.Http.Post("/api/impresoras", new { nombre = "Sin host", tipo = "red" })).Item1);
        var (puerto, papel) = Impresora();
        var id = await Alta("Mostrador", Entorno.PuertoLibre());
        Assert.Equal(200, (await pos.Http.Put($"/api/impresoras/{id}", new { nombre = "Barra", host = "127.0.0.1", puerto })).Item1);
        var (_, lista) = await pos.Http.Get("/api/impresoras");
        var fila = lista.EnumerateArray().Single(x => x.GetProperty("id").GetInt32() == id);
        Assert.Equal("Barra", fila.GetProperty("nombre").GetString());
        Assert.Equal(puerto, fila.GetProperty("puerto").GetInt32());

        var (_, j) = await pos.Http.Post($"/api/impresoras/{id}/probar");
        Assert.True(j.GetProperty("ok").GetBoolean());
        Papel(papel, "Impresora: Barra");

        // Sin nadie escuchando, o una impresora Windows: ok=false con el motivo.
        var muda = await Alta("Muda", Entorno.PuertoLibre());
        (_, j) = await pos.Http.Post($"/api/impresoras/{muda}/probar");
        Assert.False(j.GetProperty("ok").GetBoolean());
        (_, j) = await pos.Http.Post($"/api/impresoras/{await Alta("Win", 0, tipo: "windows")}/probar");
        Assert.Contains("window.print", j.GetProperty("mensaje").GetString());

        Assert.Equal(200, (await pos.Http.Delete($"/api/impresoras/{id}")).Item1);
        Assert.Equal(404, (await pos.Http.Post($"/api/impresoras/{id}/probar")).Item1);
    }

    [Fact]
    public async Task Ticket_de_venta()
    {
        var (puerto, papel) = Impresora();
        var imp = await Alta("Ticket", puerto);
        var prod = await Tienda.Producto(pos.Http, "Refresco ticket", 20, 10, 10);
        var turno = await Tienda.AbrirTurno(pos.Http, "Caja Ticket", 0);
        var (_, v) = await Tienda.Vender(pos.Http, turno, [Tienda.Linea(prod, 2, 20)], [Tienda.Pago("efectivo", 40)]);
        var venta = v.GetProperty("ventaId").GetInt64();
        var (c, _) = await pos.Http.Post($"/api/impresoras/ventas/{venta}/imprimir?impresoraId={imp}");
        Assert.Equal(200, c);
        Assert.Contains("art " + prod, Papel(papel, "Ticket: " + v.GetProperty("folio").GetString()));

        await pos.Http.Put($"/api/impresoras/{imp}", new { nombre = "Ticket", host = "127.0.0.1", puerto, activa = false });
        var (c2, e) = await pos.Http.Post($"/api/impresoras/ventas/{venta}/imprimir?impresoraId={imp}");
        Assert.Equal(400, c2);
        Assert.Equal("Impresora no disponible.", e.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Comanda_por_departamento()
    {
        var (pBarra, barra) = Impresora();
        var (pCocina, cocina) = Impresora();
        var iBarra = await Alta("Barra comandas", pBarra);
        await Alta("Cocina comandas", pCocina, zona: "cocina");
        var agua = await Tienda.Producto(pos.Http, "Agua comanda", 15, 5, 10, "Bebidas comanda");
        var taco = await Tienda.Producto(pos.Http, "Taco comanda", 20, 8, 10, "Guisos comanda");
        Assert.Equal(200, (await pos.Http.Put("/api/impresoras/deptos", new { departamento = "Bebidas comanda", impresoraId = iBarra })).Item1);
        var (_, deptos) = await pos.Http.Get("/api/impresoras/deptos");
        Assert.Contains(deptos.EnumerateArray(), d => d.GetProperty("departamento").GetString() == "Bebidas comanda"
            && d.GetProperty("impresoraId").GetInt32() == iBarra);

        var turno = await Tienda.AbrirTurno(pos.Http, "Caja Comanda", 0);
        var (_, mesa) = await pos.Http.Post("/api/fonda/mesas", new { numero = "M-imp", area = "Salón" });
        var (_, com) = await pos.Http.Post("/api/fonda/comandas", new { mesaId = mesa.GetProperty("id").GetInt32(), turnoId = turno, usuarioId = 1, comensales = 2 });
        var id = com.GetProperty("id").GetInt64();
        await pos.Http.Post($"/api/fonda/comandas/{id}/items", new { productoId = agua, descripcion = "Agua", cantidad = 1, precioUnit = 15 });
        await pos.Http.Post($"/api/fonda/comandas/{id}/items", new { productoId = taco, descripcion = "Taco", cantidad = 3, precioUnit = 20, notas = "sin cebolla", comensal = 2 });

        var (_, r) = await pos.Http.Post($"/api/fonda/comandas/{id}/imprimir");
        Assert.Equal(2, r.GetProperty("enviadas").GetInt32());
        Assert.DoesNotContain("Taco", Papel(barra, "1 x Agua"));
        var s = Papel(cocina, "3 x Taco");   // sin ruta: la primera impresora de zona cocina
        Assert.Contains("(sin cebolla)", s);
        Assert.DoesNotContain("Agua", s);
        // Ya en cocina: no se vuelven a imprimir.
        (_, r) = await pos.Http.Post($"/api/fonda/comandas/{id}/imprimir");
        Assert.False(r.GetProperty("ok").GetBoolean());
    }

    public void Dispose()
    {
        foreach (var s in _stubs) s.Dispose();
        foreach (var d in _carpetas) try { Directory.Delete(d, true); } catch { }
    }
}
