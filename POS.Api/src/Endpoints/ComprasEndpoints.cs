/*
 * Purchase endpoints under /api/compras: a paged product search, the list of departments for
 * filtering, recording a purchase, and recent purchase history. Each handler opens its own
 * connection through Db. Recording a purchase runs in one transaction that raises stock,
 * optionally overwrites cost and sale price, and inserts both an inventory movement and a compras
 * history row. The audit entry in Bitacora is written after commit, on the same connection.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using MySqlConnector;
using POS.Api.Data;

namespace POS.Api.Endpoints;

public static class ComprasEndpoints
{
    public record CompraReq(int ProductoId, decimal Cantidad, decimal? CostoUnitario, decimal? PrecioVenta, string? Proveedor, int? UsuarioId);

    public static void MapCompras(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/compras");

        // Consulta PAGINABLE para la ventana de Compras (búsqueda servidor-side)
        g.MapGet("/pagina", async (Db db, string? q, string? depto, string[]? deptos, int? pagina, int? tam) =>
        {
            // The page is forced to at least 1. A size below 1 falls back to 50 and a size above
            // 500 is capped at 500. For example, pagina=3 and tam=20 give off=40.
            var page = pagina ?? 1;        if (page < 1) page = 1;
            var size = tam ?? 50;          if (size < 1) size = 50; if (size > 500) size = 500;
            var off = (page - 1) * size;

            // A null @q disables the text filter. Otherwise a row matches on a substring of
            // descripcion or on an exact sku.
            var where = new List<string> {
                "activo = 1",
                "(@q IS NULL OR descripcion LIKE CONCAT('%',@q,'%') OR sku=@q)" };
            // A non-empty deptos list takes precedence over the single depto. Dapper expands IN
            // @deptos into one parameter per element.
            if (deptos != null && deptos.Length > 0)
                where.Add("departamento IN @deptos");
            else if (!string.IsNullOrEmpty(depto))
                where.Add("departamento = @depto");

            var whereSql = "WHERE " + string.Join(" AND ", where);
            // One parameter object feeds both queries, so the count and the page always apply the
            // same filters.
            var pars = new { q, depto, deptos, size, off };

            using var c = await db.OpenAsync();
            // The total counts every matching row before LIMIT/OFFSET, so the client can work out
            // the number of pages.
            var total = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM productos " + whereSql, pars);
            // The aliases turn snake_case columns into camelCase keys in the JSON response.
            var rows  = await c.QueryAsync<dynamic>($@"
                SELECT id, sku, descripcion, costo, precio_base AS precioBase,
                       precio_mayoreo AS precioMayoreo, existencia, unidad_base AS unidadBase,
                       departamento, es_granel AS esGranel
                FROM productos {whereSql}
                ORDER BY descripcion LIMIT @size OFFSET @off", pars);

            return Results.Ok(new { filas = rows, total, pagina = page, tam = size });
        });

        g.MapGet("/departamentos", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            // Null and empty departments are left out, and only active products count.
            var filas = await c.QueryAsync<string>(@"SELECT DISTINCT departamento FROM productos
                  WHERE activo=1 AND departamento IS NOT NULL AND departamento<>''
                  ORDER BY departamento");
            return Results.Ok(filas);
        });

        g.MapPost("/registrar", async (Db db, CompraReq r) =>
        {
            // A zero or negative quantity is rejected before any connection is opened.
            if (r.Cantidad <= 0) return Results.BadRequest(new { error = "La cantidad debe ser mayor a 0." });
            using var conn = (MySqlConnection)await db.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                // The product must exist and be active. Otherwise the transaction is rolled back
                // and a 400 is returned.
                var existe = await conn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM productos WHERE id=@ProductoId AND activo=1", new { r.ProductoId }, tx);
                if (existe == 0) { await tx.RollbackAsync(); return Results.BadRequest(new { error = "Producto no encontrado." }); }

                // Stock grows by the purchased quantity. The properties of r bind to the
                // parameters by name.
                await conn.ExecuteAsync(
                    "UPDATE productos SET existencia = existencia + @Cantidad WHERE id=@ProductoId", r, tx);

                // A null cost or price leaves the current value in productos unchanged.
                if (r.CostoUnitario.HasValue)
                    await conn.ExecuteAsync("UPDATE productos SET costo=@CostoUnitario WHERE id=@ProductoId", r, tx);
                if (r.PrecioVenta.HasValue)
                    await conn.ExecuteAsync("UPDATE productos SET precio_base=@PrecioVenta WHERE id=@ProductoId", r, tx);

                // Movimiento de inventario de tipo 'compra'
                await conn.ExecuteAsync(@"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, referencia, usuario_id)
                      VALUES (@ProductoId, 'compra', @Cantidad, 'compra', @UsuarioId)", r, tx);

                // Historial: una fila por cada compra registrada
                decimal? total = r.CostoUnitario is null ? null : r.CostoUnitario * r.Cantidad;
                // The total is the unit cost times the quantity, for example 12.50 × 4 = 50.00. It
                // stays null when no cost was sent.
                await conn.ExecuteAsync(@"INSERT INTO compras (producto_id, cantidad, costo_unitario, precio_venta, proveedor, total, usuario_id)
                      VALUES (@ProductoId, @Cantidad, @CostoUnitario, @PrecioVenta, @Proveedor, @total, @UsuarioId)",
                    new { r.ProductoId, r.Cantidad, r.CostoUnitario, r.PrecioVenta, r.Proveedor, total, r.UsuarioId }, tx);

                // The Bitacora call comes after the commit, so it is not part of the purchase
                // writes.
                await tx.CommitAsync();
                await Bitacora.RegistrarAsync(conn, r.UsuarioId, "Registró compra",
                    $"producto {r.ProductoId} · cant {r.Cantidad}" + (r.Proveedor is null ? "" : " · " + r.Proveedor));
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                // A failure before the commit undoes every write in the transaction. The exception
                // text is returned in the problem response.
                return Results.Problem("Error al registrar la compra: " + ex.Message);
            }
        });

        // Últimas compras
        g.MapGet("/historial", async (Db db, int? dias) =>
        {
            // The number of days defaults to 30, a value below 1 resets to 30, and a value above
            // 365 is capped at 365. At most 500 rows are returned, newest first.
            var d = dias ?? 30; if (d < 1) d = 30; if (d > 365) d = 365;
            using var c = await db.OpenAsync();
            // The LEFT JOIN keeps purchases whose product row no longer exists, with descripcion
            // returned as null.
            var filas = await c.QueryAsync<dynamic>(@"
                SELECT cm.id, cm.producto_id AS productoId, p.descripcion, cm.cantidad,
                       cm.costo_unitario AS costoUnitario, cm.precio_venta AS precioVenta,
                       cm.proveedor, cm.total, cm.usuario_id AS usuarioId, cm.fecha
                FROM compras cm
                LEFT JOIN productos p ON p.id = cm.producto_id
                WHERE cm.fecha >= (NOW() - INTERVAL @d DAY)
                ORDER BY cm.fecha DESC
                LIMIT 500", new { d });
            return Results.Ok(filas);
        });
    }
}
