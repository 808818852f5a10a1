/*
 * Serves product reads and one stored image per product under /api/productos. It provides a
 * filtered search, a barcode lookup, a product's active presentations, and get, upsert and delete
 * of the image. Each handler opens its own connection from Db and returns rows from Dapper
 * queries. The search exposes imgV, the image's last update time, and the image upsert refreshes
 * that time.
 */
using Dapper;
using POS.Api.Data;

namespace POS.Api.Endpoints;

public static class ProductosEndpoints
{
  public static void MapProductos(this IEndpointRouteBuilder app)
  {
    var g = app.MapGroup("/api/productos");

    g.MapGet("/", async (Db db, string? q, string? ambito) =>
    {
      using var cn = await db.OpenAsync();
      // A null q or ambito turns that filter off. q matches a substring of descripcion or the
      // exact sku, and rows with ambito 'ambos' pass any ambito. imgV is null when the product has
      // no image row.
      var rows = await cn.QueryAsync(@"SELECT id, sku, descripcion,
                               es_granel AS esGranel, unidad_base AS unidadBase,
                               precio_base AS precioBase, existencia, iva_tasa AS ivaTasa,
                               (SELECT UNIX_TIMESTAMP(pi.actualizado) FROM producto_imagen pi WHERE pi.producto_id = productos.id) AS imgV
                        FROM productos
                        WHERE activo = 1
                          AND (@q IS NULL OR descripcion LIKE CONCAT('%', @q, '%') OR sku = @q)
                          AND (@ambito IS NULL OR ambito = @ambito OR ambito = 'ambos')
                        ORDER BY descripcion
                        LIMIT 100",
        new { q, ambito });
      return Results.Ok(rows);
    });

    g.MapGet("/barcode/{codigo}", async (Db db, string codigo) =>
    {
      using var cn = await db.OpenAsync();
      // Presentation barcodes are checked first, so a code that is both a barcode and a sku
      // resolves to the presentation, with its name and price.
      var presentation = await cn.QueryFirstOrDefaultAsync(
        @"SELECT pr.producto_id AS productoId, pr.id AS presentacionId,
                         pr.nombre AS descripcion, pr.precio
                  FROM presentaciones pr
                  WHERE pr.codigo_barras = @codigo AND pr.activo = 1
                  LIMIT 1", new { codigo });
      if (presentation != null) return Results.Ok(presentation);

      // Fallback by sku; presentacionId is NULL, so both replies carry the same four fields.
      var product = await cn.QueryFirstOrDefaultAsync(
        @"SELECT id AS productoId, NULL AS presentacionId,
                         descripcion, precio_base AS precio
                  FROM productos
                  WHERE sku = @codigo AND activo = 1
                  LIMIT 1", new { codigo });
      if (product != null) return Results.Ok(product);

      return Results.NotFound();
    });

    g.MapGet("/{id:int}/presentaciones", async (Db db, int id) =>
    {
      using var cn = await db.OpenAsync();
      // The default presentation comes first, then the others by ascending factor.
      var rows = await cn.QueryAsync(
        @"SELECT id, producto_id AS productoId, tipo, nombre,
                               codigo_barras AS codigoBarras, factor, precio,
                               es_default AS esDefault
                        FROM presentaciones
                        WHERE producto_id = @id AND activo = 1
                        ORDER BY es_default DESC, factor", new { id });
      return Results.Ok(rows);
    });

    // Imagen del producto
    g.MapGet("/{id:int}/imagen", async (Db db, int id, HttpContext ctx) =>
    {
      try
      {
        using var cn = await db.OpenAsync();
        var img = await cn.QueryFirstOrDefaultAsync("SELECT imagen, tipo FROM producto_imagen WHERE producto_id = @id", new { id });
        if (img == null || img.imagen == null || ((byte[])img.imagen).Length == 0) return Results.NotFound();
        ctx.Response.Headers.CacheControl = "public, max-age=86400";
        return Results.File((byte[])img.imagen, (string)img.tipo);
      }
      catch (Exception ex)
      {
        // Any failure is logged through Logs.Omitido and answered as 404 instead of an error.
        POS.Api.Services.Logs.Omitido("Imagen de producto", ex); return Results.NotFound();
      }
    });
    g.MapPut("/{id:int}/imagen", async (Db db, int id, ImagenProductoReq r) =>
    {
      string b64 = r.Imagen ?? "";
      int coma = b64.IndexOf(',');
      // Keeps only the text after the first comma, so "data:image/png;base64,AAAA" becomes "AAAA".
      if (b64.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && coma > 0) b64 = b64.Substring(coma + 1);
      byte[] img;
      try { img = Convert.FromBase64String(b64); } catch { return Results.BadRequest(new { error = "La imagen no es válida." }); }
      // A null Imagen became "", which decodes to zero bytes and is rejected here. The next limit
      // is on decoded bytes: 512 * 1024 = 524288.
      if (img.Length == 0) return Results.BadRequest(new { error = "La imagen está vacía." });
      if (img.Length > 512 * 1024) return Results.BadRequest(new { error = "La imagen pesa más de 512 KB. Usa una más chica." });
      string? tipo = ConfigEndpoints.TipoImagen(img);
      if (tipo == null) return Results.BadRequest(new { error = "Usa una imagen PNG, JPG o WEBP." });
      using var cn = await db.OpenAsync();
      // The count does not filter on activo, so an inactive product can still receive an image.
      int n = await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM productos WHERE id = @id", new { id });
      if (n == 0) return Results.NotFound(new { error = "Producto no encontrado." });
      // On a duplicate key the image, tipo and actualizado are overwritten, which changes the imgV
      // that the search returns.
      await cn.ExecuteAsync(
        @"INSERT INTO producto_imagen (producto_id, imagen, tipo, actualizado) VALUES (@id, @img, @tipo, NOW())
                  ON DUPLICATE KEY UPDATE imagen = @img, tipo = @tipo, actualizado = NOW()",
        new { id, img, tipo });
      return Results.Ok(new { ok = true });
    });
    g.MapDelete("/{id:int}/imagen", async (Db db, int id) =>
    {
      using var cn = await db.OpenAsync();
      await cn.ExecuteAsync("DELETE FROM producto_imagen WHERE producto_id = @id", new { id });
      return Results.Ok(new { ok = true });
    });
  }
}
/// <summary>
/// Imagen may be bare base64 or a data URL.
/// </summary>
public record ImagenProductoReq(string? Imagen);
