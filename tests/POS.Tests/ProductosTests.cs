using System.Net.Http.Headers;
using System.Text.Json;
using Xunit;

namespace POS.Tests;

/// <summary>Ayudas de las pruebas de catalogo, inventario, compras y fonda.</summary>
static class Almacen
{
    /// <summary>Un cajero con solo esos permisos: su sesion y su id.</summary>
    public static async Task<(HttpClient h, int id)> Usuario(PosServidor pos, string permisos)
    {
        var u = "u" + Guid.NewGuid().ToString("N")[..8];
        var (c, j) = await pos.Http.Post("/api/usuarios", new { usuario = u, nombre = "Usuario " + u, password = "clave1", rol = "cajero", permisos });
        Assert.Equal(200, c);
        return (await pos.Sesion(u, "clave1"), j.GetProperty("id").GetInt32());
    }

    public static async Task<int> Producto(HttpClient h, string sku, decimal precio, decimal existencia = 0, string? depto = null, string? ambito = null)
    {
        var (c, j) = await h.Post("/api/inventario/producto", new { sku, descripcion = "Prod " + sku, unidadBase = "pieza",
            costo = 1m, precioBase = precio, existencia, departamento = depto, ambito });
        Assert.Equal(200, c);
        return j.GetProperty("id").GetInt32();
    }

    /// <summary>El renglon del producto en la lista de inventario (busca por SKU).</summary>
    public static async Task<JsonElement> Fila(HttpClient h, string sku)
    {
        var (c, j) = await h.Get("/api/inventario?q=" + sku);
        Assert.Equal(200, c);
        return j.EnumerateArray().Single(x => x.GetProperty("sku").GetString() == sku);
    }

    /// <summary>Sube un archivo como form-data (como lo manda la pagina) con campos extra.</summary>
    public static async Task<(int, JsonElement)> Subir(HttpClient h, string url, byte[]? archivo, string nombre, params (string k, string v)[] campos)
    {
        using var form = new MultipartFormDataContent();
        if (archivo != null)
        {
            var f = new ByteArrayContent(archivo);
            f.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(f, "archivo", nombre);
        }
        foreach (var (k, v) in campos) form.Add(new StringContent(v), k);
        var r = await h.PostAsync(url, form);
        var txt = await r.Content.ReadAsStringAsync();
        return ((int)r.StatusCode, txt.Length > 0 ? JsonDocument.Parse(txt).RootElement : default);
    }
}

// Job 9: productos, presentaciones con codigo de barras y foto del producto.
public class ProductosTests(PosServidor pos) : IClassFixture<PosServidor>
{
    [Fact]
    public async Task Producto_presentaciones_y_codigos()
    {
        var (h, _) = await Almacen.Usuario(pos, "inventario,inventario_editar");
        var id = await Almacen.Producto(h, "REF1", 15m, depto: "Bebidas");
        var (c, _) = await h.Put($"/api/inventario/producto/{id}", new { sku = "REF1", descripcion = "Refresco 600", unidadBase = "pieza",
            costo = 10m, precioBase = 16m, stockMinimo = 2m, ivaTasa = 0.16m, departamento = "Bebidas", claveSat = "50202306", unidadSat = "H87" });
        Assert.Equal(200, c);
        Assert.Equal("50202306/H87", await pos.Sql("SELECT CONCAT(clave_sat,'/',unidad_sat) FROM productos WHERE id=@id", new { id }));
        var (_, lista) = await h.Get("/api/productos?q=Refresco");
        var p = Assert.Single(lista.EnumerateArray());
        Assert.Equal(16m, p.GetProperty("precioBase").GetDecimal());
        Assert.Equal(0.16m, p.GetProperty("ivaTasa").GetDecimal());

        var (c1, pr) = await h.Post($"/api/productos/{id}/presentaciones", new { tipo = "caja", nombre = "Caja 12", codigoBarras = "7501000001", factor = 12m, precio = 180m, esDefault = false });
        Assert.Equal(200, c1);
        var presId = pr.GetProperty("id").GetInt32();
        Assert.Equal(200, (await h.Put($"/api/productos/presentaciones/{presId}", new { tipo = "caja", nombre = "Caja 12", codigoBarras = "7501000001", factor = 12m, precio = 170m, esDefault = true })).codigo);

        // El codigo de la caja gana; el SKU encuentra el producto base.
        var (cb, caja) = await h.Get("/api/productos/barcode/7501000001");
        Assert.Equal(200, cb);
        Assert.Equal(presId, caja.GetProperty("presentacionId").GetInt32());
        Assert.Equal(170m, caja.GetProperty("precio").GetDecimal());
        var (_, base_) = await h.Get("/api/productos/barcode/REF1");
        Assert.Equal(JsonValueKind.Null, base_.GetProperty("presentacionId").ValueKind);
        Assert.Equal(16m, base_.GetProperty("precio").GetDecimal());
        Assert.Equal(404, (await h.Get("/api/productos/barcode/NOEXISTE")).codigo);

        var (_, pres) = await h.Get($"/api/productos/{id}/presentaciones");
        Assert.Equal(12m, Assert.Single(pres.EnumerateArray()).GetProperty("factor").GetDecimal());
        var (_, res) = await h.Get("/api/productos/presentaciones/resumen");
        Assert.Equal("Caja 12", res.EnumerateArray().Single(x => x.GetProperty("productoId").GetInt32() == id).GetProperty("nombres").GetString());

        // Repetidos: 409 con el mensaje del manejador de duplicados.
        var (c2, dup) = await h.Post($"/api/productos/{id}/presentaciones", new { tipo = "pieza", nombre = "Otra", codigoBarras = "7501000001", factor = 1m, precio = 16m, esDefault = false });
        Assert.Equal(409, c2);
        Assert.Contains("«7501000001» ya está registrado", dup.GetProperty("error").GetString());
        var (c3, dupSku) = await h.Post("/api/inventario/producto", new { sku = "REF1", descripcion = "Otro", unidadBase = "pieza" });
        Assert.Equal(409, c3);
        Assert.Contains("SKU «REF1»", dupSku.GetProperty("error").GetString());
        var (c4, sinNombre) = await h.Post($"/api/productos/{id}/presentaciones", new { tipo = "caja", nombre = " ", factor = 6m, precio = 90m });
        Assert.Equal(400, c4);
        Assert.Equal("El nombre es obligatorio.", sinNombre.GetProperty("error").GetString());

        Assert.Equal(200, (await h.Delete($"/api/productos/presentaciones/{presId}")).codigo);
        Assert.Empty((await h.Get($"/api/productos/{id}/presentaciones")).json.EnumerateArray());
        Assert.Equal(404, (await h.Get("/api/productos/barcode/7501000001")).codigo);
    }

    [Fact]
    public async Task Foto_del_producto()
    {
        var (h, _) = await Almacen.Usuario(pos, "inventario,inventario_editar");
        var id = await Almacen.Producto(h, "FOTO1", 5m);
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4];
        var (c, _) = await h.Put($"/api/productos/{id}/imagen", new { imagen = "data:image/png;base64," + Convert.ToBase64String(png) });
        Assert.Equal(200, c);
        var r = await pos.Anonimo.GetAsync($"/api/productos/{id}/imagen");
        Assert.Equal("image/png", r.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await r.Content.ReadAsByteArrayAsync());
        var (_, lista) = await h.Get("/api/productos?q=FOTO1");
        Assert.Equal(JsonValueKind.Number, lista[0].GetProperty("imgV").ValueKind);

        var (c1, mal) = await h.Put($"/api/productos/{id}/imagen", new { imagen = Convert.ToBase64String("texto"u8.ToArray()) });
        Assert.Equal(400, c1);
        Assert.Equal("Usa una imagen PNG, JPG o WEBP.", mal.GetProperty("error").GetString());
        Assert.Equal(404, (await h.Put("/api/productos/999999/imagen", new { imagen = Convert.ToBase64String(png) })).codigo);

        Assert.Equal(200, (await h.Delete($"/api/productos/{id}/imagen")).codigo);
        Assert.Equal(404, (int)(await pos.Anonimo.GetAsync($"/api/productos/{id}/imagen")).StatusCode);
    }
}
