using NPOI.XSSF.UserModel;
using Xunit;

namespace POS.Tests;

// Job 10: inventario (listas, entradas, conteo inicial, bajas, borrado y carga por Excel).
public class InventarioTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Entrada_inicio_baja_e_historial()
    {
        var (h, uid) = await Almacen.Usuario(pos, "inventario,inventario_editar,inventario_entradas,inventario_bajas");
        var id = await Almacen.Producto(h, "INV1", 10m);
        Assert.Equal(200, (await h.Post("/api/inventario/entrada", new { productoId = id, cantidad = 10m, nuevoPrecio = 20m, nuevoCosto = 12m, usuarioId = uid })).codigo);
        var p = await Almacen.Fila(h, "INV1");
        Assert.Equal(10m, p.GetProperty("existencia").GetDecimal());
        Assert.Equal(20m, p.GetProperty("precioBase").GetDecimal());
        Assert.Equal(12m, p.GetProperty("costo").GetDecimal());

        var (c, ini) = await h.Post("/api/inventario/inicio", new[] { new { productoId = id, existencia = 7m } });
        Assert.Equal(200, c);
        Assert.Equal(1, ini.GetProperty("contados").GetInt32());
        Assert.Equal(200, (await h.Post("/api/inventario/baja", new { productoId = id, cantidad = 2m, motivo = "caducado", usuarioId = uid })).codigo);
        Assert.Equal(5m, (await Almacen.Fila(h, "INV1")).GetProperty("existencia").GetDecimal());
        var (c1, sin) = await h.Post("/api/inventario/baja", new { productoId = id, cantidad = 50m, motivo = "robo", usuarioId = uid });
        Assert.Equal(400, c1);
        Assert.Equal("Stock insuficiente para la baja.", sin.GetProperty("mensaje").GetString());

        // Historial: la merma con su usuario y el ajuste del conteo (10 -> 7).
        var (_, bajas) = await h.Get("/api/inventario/bajas");
        var merma = bajas.EnumerateArray().Single(x => x.GetProperty("motivo").GetString() == "caducado");
        Assert.Equal(-2m, merma.GetProperty("cantidad").GetDecimal());
        Assert.StartsWith("Usuario u", merma.GetProperty("usuario").GetString());
        Assert.Equal(-3m, bajas.EnumerateArray().Single(x => x.GetProperty("motivo").GetString() == "inicio_inventario").GetProperty("cantidad").GetDecimal());
    }

    [Fact]
    public async Task Listas_paginas_sin_movimiento_y_borrado()
    {
        var (h, uid) = await Almacen.Usuario(pos, "inventario,inventario_editar,inventario_eliminar");
        var a = await Almacen.Producto(h, "LIS-A", 1m, depto: "Abarrotes");
        var b = await Almacen.Producto(h, "LIS-B", 1m, depto: "Lacteos");
        var cc = await Almacen.Producto(h, "LIS-C", 1m, 3m, depto: "Limpieza");
        Assert.Equal(3, (await h.Get("/api/inventario?q=LIS")).json.GetArrayLength());
        var (_, pag) = await h.Get("/api/inventario/pagina?q=LIS&tam=2&pagina=2");
        Assert.Equal(3, pag.GetProperty("total").GetInt32());
        Assert.Equal("LIS-C", pag.GetProperty("items")[0].GetProperty("sku").GetString());
        var (_, dep) = await h.Get("/api/inventario/pagina?q=LIS&deptos=Abarrotes&deptos=Lacteos");
        Assert.Equal(2, dep.GetProperty("total").GetInt32());
        var deptos = (await h.Get("/api/inventario/departamentos")).json.EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Equal(["Abarrotes", "Lacteos", "Limpieza"], deptos.Intersect(["Abarrotes", "Lacteos", "Limpieza"]));

        // Sin movimiento: sin existencia ni ventas y dado de alta hace mas de 90 dias.
        await pos.Sql("UPDATE productos SET creado_en = NOW() - INTERVAL 100 DAY WHERE id IN (@a, @cc)", new { a, cc });
        var (_, sm) = await h.Get("/api/inventario/sin-movimiento");
        Assert.Equal([a], sm.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetInt32()));

        Assert.Equal(200, (await h.Delete($"/api/inventario/producto/{a}?usuarioId={uid}")).codigo);
        Assert.Equal(404, (await h.Delete("/api/inventario/producto/999999")).codigo);
        var (c, lote) = await h.Post("/api/inventario/eliminar-lote", new { ids = new[] { a, b, cc }, usuarioId = uid });
        Assert.Equal(200, c);
        Assert.Equal(2, lote.GetProperty("eliminados").GetInt32());
        Assert.Equal(400, (await h.Post("/api/inventario/eliminar-lote", new { ids = Array.Empty<int>() })).codigo);
        Assert.Empty((await h.Get("/api/productos?q=LIS")).json.EnumerateArray());
    }

    [Fact]
    public async Task Excel_vista_previa_e_importacion()
    {
        var (h, _) = await Almacen.Usuario(pos, "inventario,inventario_editar,inventario_importar");
        await Almacen.Producto(h, "XL-1", 5m);
        var wb = new XSSFWorkbook();
        var hoja = wb.CreateSheet("Productos");
        string[][] filas = [["Codigo", "Descripcion", "Costo", "Precio", "Depto", "Existencia", "Tipo", "IVA"],
            ["XL-1", "Azucar 1kg", "20", "28.50", "Abarrotes", "8", "pieza", "0"],
            ["XL-2", "Jamon", "90", "1,234.50", "Salchichoneria", "2.5", "Granel", "16%"],
            ["XL-2", "Jamon", "", "", "", "", "", ""],
            ["XL-3", "", "1", "1", "", "", "", ""]];
        for (var r = 0; r < filas.Length; r++)
        {
            var fila = hoja.CreateRow(r);
            for (var c = 0; c < filas[r].Length; c++) fila.CreateCell(c).SetCellValue(filas[r][c]);
        }
        using var ms = new MemoryStream();
        wb.Write(ms, true);
        var xlsx = ms.ToArray();

        var (c1, prev) = await Almacen.Subir(h, "/api/inventario/excel/preview", xlsx, "lista.xlsx");
        Assert.Equal(200, c1);
        Assert.Equal(8, prev.GetProperty("columnas").GetArrayLength());
        Assert.Equal(4, prev.GetProperty("totalFilas").GetInt32());
        Assert.Equal("Jamon", prev.GetProperty("filas")[1].GetProperty("1").GetString());

        var mapeo = """{"codigo":0,"descripcion":1,"costo":2,"precioVenta":3,"departamento":4,"existencia":5,"tipoVenta":6,"iva":7}""";
        var (c2, imp) = await Almacen.Subir(h, "/api/inventario/excel/importar", xlsx, "lista.xlsx", ("mapeo", mapeo));
        Assert.Equal(200, c2);
        Assert.Equal((1, 2, 1), (imp.GetProperty("insertados").GetInt32(), imp.GetProperty("actualizados").GetInt32(), imp.GetProperty("omitidos").GetInt32()));
        var azucar = await Almacen.Fila(h, "XL-1");
        Assert.Equal(("Azucar 1kg", 28.5m, 8m), (azucar.GetProperty("descripcion").GetString(), azucar.GetProperty("precioBase").GetDecimal(), azucar.GetProperty("existencia").GetDecimal()));
        // El renglon repetido de XL-2 trae celdas en blanco: no cambian precio, IVA ni tipo de venta.
        var jamon = await Almacen.Fila(h, "XL-2");
        Assert.Equal((1234.5m, 0.16m, true, "kg"), (jamon.GetProperty("precioBase").GetDecimal(), jamon.GetProperty("ivaTasa").GetDecimal(),
            jamon.GetProperty("esGranel").GetBoolean(), jamon.GetProperty("unidadBase").GetString()));

        var (c3, falta) = await Almacen.Subir(h, "/api/inventario/excel/importar", xlsx, "lista.xlsx");
        Assert.Equal(400, c3);
        Assert.Equal("Falta el mapeo de columnas.", falta.GetProperty("mensaje").GetString());
        Assert.Equal(400, (await Almacen.Subir(h, "/api/inventario/excel/preview", null, "", ("x", "1"))).Item1);
    }
}
