/*
 * Serves the Fonda HTTP API under /api/fonda using Dapper over MySQL: menu and table listings,
 * opening dine-in and delivery comandas, adding items, charging, cancelling, and creating or
 * deactivating tables. Handlers open their own connection from Db, and the ones that change
 * several rows (opening, charging, cancelling) run in one transaction, lock the rows they rely on
 * with FOR UPDATE, and roll back on any exception, answering with a Problem result. A comanda
 * moves from abierta to cobrada or cancelada, and its table follows: ocupada when opened, libre
 * when charged or cancelled. Charging copies the comanda into ventas, venta_detalle and pagos.
 */
using Dapper;
using MySqlConnector;
using POS.Api.Data;

namespace POS.Api.Endpoints;

/// <summary>
/// API de Fonda: mesas, comandas y comedor. Las comandas son de uso interno: al cobrar se
/// genera una venta normal para que la venta y la caja queden idénticas a una venta de caja.
/// </summary>
public static partial class FondaEndpoints
{
    /// <summary>
    /// Registers every Fonda route on one group, so each path below is relative to /api/fonda.
    /// </summary>
    public static void MapFonda(this IEndpointRouteBuilder app)
    {
        // Solo los productos de Fonda (ambito fonda/ambos).
        var g = app.MapGroup("/api/fonda");
        // imgV is the Unix time of the product's last image update, or null when the product has
        // no producto_imagen row.
        g.MapGet("/menu", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var rows = await c.QueryAsync(
                @"SELECT id, sku, descripcion, es_granel AS esGranel, unidad_base AS unidadBase,
                         precio_base AS precioBase, existencia, iva_tasa AS ivaTasa,
                         departamento,
                         (SELECT UNIX_TIMESTAMP(pi.actualizado) FROM producto_imagen pi WHERE pi.producto_id = productos.id) AS imgV
                  FROM productos
                  WHERE activo=1 AND ambito IN ('fonda','ambos')
                  ORDER BY departamento, descripcion");
            return Results.Ok(rows);
        });

        // The LEFT JOINs keep tables with no open comanda; for those, comandaId, usuarioId and
        // mesero come back null.
        g.MapGet("/mesas", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var rows = await c.QueryAsync(
                @"SELECT m.id, m.numero, m.area, m.estado,
                         co.id AS comandaId, co.usuario_id AS usuarioId, u.nombre AS mesero
                  FROM mesas m
                  LEFT JOIN comandas co ON co.mesa_id = m.id AND co.estado='abierta'
                  LEFT JOIN usuarios u ON u.id = co.usuario_id
                  WHERE m.activo=1
                  ORDER BY m.area, m.numero");
            return Results.Ok(rows);
        });

        // Crea una comanda de domicilio (sin mesa, un comensal).
        g.MapPost("/domicilio", async (Db db, DomicilioReq req) =>
        {
            // Only the customer name is required; phone and address may be null.
            if (string.IsNullOrWhiteSpace(req.ClienteNombre))
                return Results.BadRequest(new { message = "El domicilio necesita nombre del cliente." });

            using var c = await db.OpenAsync();
            // A delivery comanda has no table, so no table row is locked or marked ocupada, and
            // comensales is fixed at 1.
            var id = await c.ExecuteScalarAsync<long>(
                @"INSERT INTO comandas (mesa_id, tipo, turno_id, usuario_id, comensales,
                                        cliente_nombre, telefono, direccion)
                  VALUES (NULL, 'domicilio', @TurnoId, @UsuarioId, 1,
                          @ClienteNombre, @Telefono, @Direccion);
                  SELECT LAST_INSERT_ID();", req);
            return Results.Ok(new { id });
        });

        // Lista de domicilios abiertos.
        g.MapGet("/domicilios", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var rows = await c.QueryAsync(
                @"SELECT co.id, co.cliente_nombre AS clienteNombre, co.telefono, co.direccion,
                         co.total, co.usuario_id AS usuarioId, u.nombre AS mesero
                  FROM comandas co LEFT JOIN usuarios u ON u.id = co.usuario_id
                  WHERE co.tipo='domicilio' AND co.estado='abierta'
                  ORDER BY co.abierto_en DESC");
            return Results.Ok(rows);
        });

        // Opens a dine-in comanda and marks its table ocupada in the same transaction, so both
        // happen or neither does.
        g.MapPost("/comandas", async (Db db, AbrirComandaReq req) =>
        {
            using var c = (MySqlConnection)await db.OpenAsync();
            await using var tx = await c.BeginTransactionAsync();
            try
            {
                // Bloquea la mesa: dos meseros que abren a la vez se forman y el segundo ve la comanda del primero.
                await c.ExecuteAsync("SELECT id FROM mesas WHERE id=@MesaId FOR UPDATE", req, tx);
                // This count runs after the lock, so a second request for the same table waits for
                // the first to commit and then sees its comanda, getting 409.
                var abierta = await c.ExecuteScalarAsync<long>(
                    "SELECT COUNT(*) FROM comandas WHERE mesa_id=@MesaId AND estado='abierta'", req, tx);
                if (abierta > 0)
                {
                    await tx.RollbackAsync();
                    return Results.Conflict(new { message = "La mesa ya tiene una comanda abierta." });
                }

                var id = await c.ExecuteScalarAsync<long>(
                    @"INSERT INTO comandas (mesa_id, turno_id, usuario_id, comensales)
                      VALUES (@MesaId, @TurnoId, @UsuarioId, @Comensales);
                      SELECT LAST_INSERT_ID();", req, tx);
                // Runs only after the insert succeeded; a failure here rolls back the new comanda
                // too.
                await c.ExecuteAsync("UPDATE mesas SET estado='ocupada' WHERE id=@MesaId", req, tx);
                await tx.CommitAsync();
                return Results.Ok(new { id });
            }
            catch (Exception ex)
            {
                // Any failure, including a failed lock or insert, undoes the whole transaction,
                // and the exception message is returned in a Problem response.
                await tx.RollbackAsync();
                return Results.Problem(ex.Message);
            }
        });

        // Returns the comanda in any state, with its detail rows; 404 only when the id does not
        // exist.
        g.MapGet("/comandas/{id:long}", async (Db db, long id) =>
        {
            using var c = await db.OpenAsync();
            var com = await c.QueryFirstOrDefaultAsync("SELECT * FROM comandas WHERE id=@id", new { id });
            if (com is null) return Results.NotFound();
            var items = await c.QueryAsync("SELECT * FROM comanda_detalle WHERE comanda_id=@id", new { id });
            return Results.Ok(new { comanda = com, items });
        });

        g.MapPost("/comandas/{id:long}/items", async (Db db, long id, AgregarItemReq req) =>
        {
            // A blank or whitespace-only Clave becomes null; otherwise it is trimmed, and longer
            // than 64 characters after trimming is rejected with 400.
            var clave = string.IsNullOrWhiteSpace(req.Clave) ? null : req.Clave.Trim();
            if (clave is { Length: > 64 })
                return Results.BadRequest(new { message = "Clave de renglón inválida." });

            // Up to three attempts: a 1213 on attempt 1 waits 40 ms, on attempt 2 waits 80 ms, and
            // on attempt 3 the filter is false, so the exception propagates. Any other exception
            // propagates at once.
            const int reintentos = 3;
            for (var intento = 1; ; intento++)
            {
                try
                {
                    return await AgregarItemAsync(db, id, req, clave);
                }
                catch (MySqlException ex) when (ex.Number == 1213 && intento < reintentos)
                {
                    // 1213: deadlock — otro dispositivo tocó la misma comanda al mismo tiempo.
                    await Task.Delay(40 * intento);
                }
            }
        });

        // Cobra la comanda completa: genera venta + descuenta existencias + libera la mesa.
        g.MapPost("/comandas/{id:long}/cobrar", async (Db db, long id, string metodo, string? referencia) =>
        {
            using var c = (MySqlConnection)await db.OpenAsync();
            await using var tx = await c.BeginTransactionAsync();
            try
            {
                // Locks the comanda only while it is still abierta, so a second concurrent charge
                // waits, then finds no open row and gets 404.
                var com = await c.QueryFirstOrDefaultAsync("SELECT * FROM comandas WHERE id=@id AND estado='abierta' FOR UPDATE", new { id }, tx);
                if (com is null)
                {
                    await tx.RollbackAsync();
                    return Results.NotFound(new { message = "Comanda no encontrada o ya cobrada." });
                }

                // Credit is refused after the lock, rolling back so the comanda stays abierta.
                if (string.Equals(metodo, "credito", StringComparison.OrdinalIgnoreCase))
                {
                    await tx.RollbackAsync();
                    return Results.BadRequest(new { message = "La fonda no vende a crédito." });
                }

                // The sale takes total, turno, usuario and cliente from the comanda itself, not
                // from the request; cliente and mesa may be null.
                decimal total = Convert.ToDecimal(com.total);
                int turno = Convert.ToInt32(com.turno_id), usuario = Convert.ToInt32(com.usuario_id);
                int? cliente = com.cliente_id == null ? null : Convert.ToInt32(com.cliente_id);
                int? mesaId = com.mesa_id == null ? null : Convert.ToInt32(com.mesa_id);
                // El folio es la caja del turno de la comanda más el id de la venta.
                var caja = await c.ExecuteScalarAsync<string?>(
                    "SELECT caja FROM turnos WHERE id=@turno", new { turno }, tx) ?? "CAJA";

                // The sale is inserted with a null folio because the folio needs the new sale id;
                // subtotal equals total and iva is 0.
                var ventaId = await c.ExecuteScalarAsync<long>(
                    @"INSERT INTO ventas (folio, turno_id, usuario_id, cliente_id, subtotal, iva, total, estado, origen)
                      VALUES (NULL, @turno, @usuario, @cliente, @total, 0, @total, 'pagada', 'fonda');
                      SELECT LAST_INSERT_ID();",
                    new { turno, usuario, cliente, total }, tx);
                // Example: caja "C1" and sale id 57 give folio "C1-57"; with no caja on the turno
                // it becomes "CAJA-57".
                var folio = $"{caja}-{ventaId}";
                await c.ExecuteAsync("UPDATE ventas SET folio=@folio WHERE id=@id", new { folio, id = ventaId }, tx);

                var items = await c.QueryAsync("SELECT * FROM comanda_detalle WHERE comanda_id=@id", new { id }, tx);
                // Each comanda line is copied as a venta_detalle row with its stored description,
                // quantity, unit price and amount, then its stock is deducted under the sale
                // folio.
                foreach (var it in items)
                {
                    int prod = Convert.ToInt32(it.producto_id);
                    int? pres = it.presentacion_id == null ? null : Convert.ToInt32(it.presentacion_id);
                    decimal cant = Convert.ToDecimal(it.cantidad);
                    decimal precio = Convert.ToDecimal(it.precio_unit);
                    await c.ExecuteAsync(
                        @"INSERT INTO venta_detalle (venta_id, producto_id, presentacion_id, descripcion, cantidad, precio_unit, importe)
                          VALUES (@venta, @prod, @pres, @desc, @cant, @precio, @importe)",
                        new
                        {
                            venta = ventaId, prod, pres, desc = (string)it.descripcion, cant,
                            precio, importe = (decimal)Convert.ToDecimal(it.importe)
                        }, tx);
                    // When the stock result reports it does not cover the quantity, the rollback
                    // undoes the sale, any detail already written and earlier deductions, and the
                    // comanda stays abierta.
                    var st = await Services.Existencias.DescontarPorVentaAsync(c, tx, prod, pres, cant, folio, usuario);
                    if (!st.Alcanza)
                    {
                        await tx.RollbackAsync();
                        return Results.BadRequest(new { message = $"Stock insuficiente: {(string)it.descripcion} (disponible {st.Disponible}, solicitado {st.Solicitado})." });
                    }
                }

                // A single payment of the full total is recorded, with monto and recibido both
                // equal to total; a blank referencia is stored as null.
                await c.ExecuteAsync(
                    "INSERT INTO pagos (venta_id, metodo, monto, recibido, referencia) VALUES (@v, @m, @t, @t, @r)",
                    new
                    {
                        v = ventaId, m = metodo ?? "efectivo", t = total,
                        r = string.IsNullOrWhiteSpace(referencia) ? null : referencia
                    }, tx);
                // Linking venta_id and closing the comanda in the same transaction ties the
                // comanda to exactly the sale that charged it.
                await c.ExecuteAsync(
                    "UPDATE comandas SET estado='cobrada', venta_id=@v, cerrado_en=NOW() WHERE id=@id",
                    new { v = ventaId, id }, tx);
                // Delivery comandas have no table, so only dine-in ones free a table.
                if (mesaId.HasValue) await c.ExecuteAsync("UPDATE mesas SET estado='libre' WHERE id=@m", new { m = mesaId }, tx);

                await tx.CommitAsync();
                return Results.Ok(new { ventaId, folio, total });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem(ex.Message);
            }
        });

        g.MapPost("/mesas", async (Db db, CrearMesaReq req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Numero))
                return Results.BadRequest(new { message = "El número de mesa es obligatorio." });

            using var c = await db.OpenAsync();
            // The duplicate check looks only at active tables, so a number used by a deactivated
            // table can be reused.
            var dup = await c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM mesas WHERE numero=@Numero AND activo=1", new { req.Numero });
            if (dup > 0) return Results.Conflict(new { message = "Ya existe una mesa activa con ese número." });

            var id = await c.ExecuteScalarAsync<long>(
                @"INSERT INTO mesas (numero, area, estado, activo)
                  VALUES (@Numero, @Area, 'libre', 1);
                  SELECT LAST_INSERT_ID();", req);
            return Results.Ok(new { id });
        });

        g.MapDelete("/mesas/{id:int}", async (Db db, int id) =>
        {
            using var c = await db.OpenAsync();
            // A table with an open comanda cannot be deactivated; otherwise it is only marked
            // activo=0, keeping its row for past comandas.
            var abierta = await c.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM comandas WHERE mesa_id=@id AND estado='abierta'", new { id });
            if (abierta > 0)
                return Results.BadRequest(new { message = "No se puede desactivar: tiene una comanda abierta." });
            await c.ExecuteAsync("UPDATE mesas SET activo=0 WHERE id=@id", new { id });
            return Results.Ok(new { ok = true });
        });

        g.MapPost("/comandas/{id:long}/cancelar", async (Db db, long id, int? usuarioId) =>
        {
            using var c = (MySqlConnection)await db.OpenAsync();
            await using var tx = await c.BeginTransactionAsync();
            try
            {
                // Locks the comanda row so a cancel and a charge on the same comanda cannot both
                // go through.
                var com = await c.QueryFirstOrDefaultAsync("SELECT mesa_id, estado FROM comandas WHERE id=@id FOR UPDATE", new { id }, tx);
                if (com is null) { await tx.RollbackAsync(); return Results.NotFound(new { message = "Comanda no encontrada." }); }
                // A null estado becomes an empty string, so it fails the check like any state
                // other than abierta, giving 400.
                if ((string)(Convert.ToString(com.estado) ?? "") != "abierta") { await tx.RollbackAsync(); return Results.BadRequest(new { message = "Solo se pueden cancelar comandas abiertas." }); }
                int? mesaId = com.mesa_id == null ? null : Convert.ToInt32(com.mesa_id);

                await c.ExecuteAsync(
                    "UPDATE comandas SET estado='cancelada', cerrado_en=NOW() WHERE id=@id", new { id }, tx);
                // Delivery comandas have a null mesa_id and leave every table unchanged.
                if (mesaId.HasValue)
                    await c.ExecuteAsync("UPDATE mesas SET estado='libre' WHERE id=@m", new { m = mesaId }, tx);

                await tx.CommitAsync();
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex) { await tx.RollbackAsync(); return Results.Problem(ex.Message); }
        });
    }

    public record MesaDto(int Id, string Numero, string Area, string Estado);
    public record AbrirComandaReq(int MesaId, int TurnoId, int UsuarioId, int Comensales);
    /// <summary>
    /// Comensal defaults to 1 and Clave to null when the client leaves them out.
    /// </summary>
    public record AgregarItemReq(int ProductoId, int? PresentacionId, string Descripcion, decimal Cantidad,
                                 decimal PrecioUnit, string? Notas, int Comensal = 1, string? Clave = null);
    public record DomicilioReq(int TurnoId, int UsuarioId, string ClienteNombre, string? Telefono, string? Direccion);
    public record CrearMesaReq(string Numero, string Area);
}
