/*
 * Maps the customer HTTP endpoints under /api/clientes: an active-customer search, customer
 * creation, an account statement and two payment operations. Each handler opens its own connection
 * through Db and runs plain SQL with Dapper. Both payment handlers do all their writes in one
 * transaction, commit only after the last write, and on any exception roll back and return a
 * Problem response carrying the exception message. A payment is linked to the newest open shift of
 * the named register when one exists.
 */
using System.Linq;
using Dapper;
using MySqlConnector;
using POS.Api.Data;

namespace POS.Api.Endpoints;

public static class ClientesEndpoints
{
    /// <summary>
    /// Extension method called on the app's route builder, which registers every handler below on a
    /// single route group.
    /// </summary>
    public static void MapClientes(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/clientes");

        // Without q every active customer is returned; with q the match is a substring of nombre,
        // for example q "ana" matches "Mariana". Results are sorted by name and capped at 300
        // rows.
        g.MapGet("/", async (Db db, string? q) => {
            using var c = await db.OpenAsync();
            var rows = await c.QueryAsync(@"SELECT id, nombre, telefono, rfc, limite_credito AS LimiteCredito, saldo, activo
                  FROM clientes
                  WHERE activo=1 AND (@q IS NULL OR nombre LIKE CONCAT('%',@q,'%'))
                  ORDER BY nombre LIMIT 300", new { q });
            return Results.Ok(rows);
        });

        g.MapPost("/", async (Db db, ClienteReq r) => {
            using var c = await db.OpenAsync();
            // Both statements run as one command on the same connection, so LAST_INSERT_ID returns
            // the id of the row just inserted. Dapper binds the record's properties by name.
            var id = await c.ExecuteScalarAsync<long>(@"INSERT INTO clientes (nombre, telefono, rfc, limite_credito)
                  VALUES (@Nombre,@Telefono,@Rfc,@LimiteCredito);
                  SELECT LAST_INSERT_ID();", r);
            return Results.Ok(new { id });
        });

        // ===== Estado de cuenta del cliente (para imprimir) =====
        g.MapGet("/{id:int}", async (Db db, int id) =>
        {
            using var c = await db.OpenAsync();
            var cli = await c.QueryFirstOrDefaultAsync(
                "SELECT * FROM clientes WHERE id=@id", new { id });
            // An unknown id gives 404 before any of the sale or payment queries run.
            if (cli is null) return Results.NotFound();

            var ventas = await c.QueryAsync(
                @"SELECT id, folio, total, estado, creado_en FROM ventas
                  WHERE cliente_id=@id ORDER BY creado_en DESC LIMIT 100", new { id });
            var abonos = await c.QueryAsync(
                @"SELECT id, monto, creado_en, venta_id FROM abonos
                  WHERE cliente_id=@id ORDER BY creado_en DESC LIMIT 100", new { id });

            // detalle (productos) de las ventas a crédito del cliente, para imprimir el estado de cuenta completo
            var creditoVentas = (await c.QueryAsync(
                @"SELECT id, folio, total, creado_en FROM ventas
                  WHERE cliente_id=@id AND estado='credito' ORDER BY creado_en DESC", new { id })).ToList();
            // Ids are normalised to long so the detail rows below can be matched against them
            // whatever numeric type the driver returns.
            var cids = creditoVentas.Select(v => (long)Convert.ToInt64(v.id)).ToArray();
            // Dapper expands IN @cids into one parameter per id. An empty array skips the query
            // entirely and leaves the detail list empty.
            List<dynamic> det = cids.Length == 0 ? new List<dynamic>()
                : (await c.QueryAsync(
                    @"SELECT venta_id AS ventaId, descripcion, cantidad, precio_unit AS precioUnit, importe
                      FROM venta_detalle WHERE venta_id IN @cids", new { cids })).ToList();
            // Detail lines are attached to their sale in memory, so a credit sale without lines
            // gets an empty items list. Items are filtered lazily, at serialization time.
            var ventasConDetalle = creditoVentas.Select(v => new
            {
                id     = Convert.ToInt64(v.id),
                folio  = v.folio,
                total  = v.total,
                fecha  = v.creado_en,
                items  = det.Where(d => Convert.ToInt64(d.ventaId) == Convert.ToInt64(v.id))
                            .Select(d => new { descripcion = d.descripcion, cantidad = d.cantidad,
                                                precio = d.precioUnit, importe = d.importe })
            });

            return Results.Ok(new { cliente = cli, ventas, abonos, ventasConDetalle });
        });

        // ===== registrar abono manual (entra a la caja del turno y reduce el saldo) =====
        g.MapPost("/{id:int}/abono", async (Db db, int id, AbonoReq r) =>
        {
            // Zero or negative amounts are rejected before any connection is opened.
            if (r.Monto <= 0) return Results.BadRequest(new { mensaje = "El monto del abono debe ser mayor a cero." });
            using var c = (MySqlConnection)await db.OpenAsync();
            using var tx = await c.BeginTransactionAsync();
            try
            {
                var metodo = string.IsNullOrWhiteSpace(r.Metodo) ? "efectivo" : r.Metodo!.Trim().ToLowerInvariant();
                // A blank Caja, or a register with no open shift, leaves turnoId null.
                long? turnoId = string.IsNullOrWhiteSpace(r.Caja) ? null : await c.ExecuteScalarAsync<long?>(
                    "SELECT id FROM turnos WHERE caja=@caja AND estado='abierto' ORDER BY id DESC LIMIT 1", new { caja = r.Caja }, tx);
                await c.ExecuteAsync(
                    @"INSERT INTO abonos (cliente_id, venta_id, monto, usuario_id, turno_id, metodo)
                      VALUES (@id, @VentaId, @Monto, @UsuarioId, @turnoId, @metodo)",
                    new { id, r.VentaId, r.Monto, r.UsuarioId, turnoId, metodo }, tx);
                // The balance never drops below zero. With saldo 50 and Monto 80 it becomes 0,
                // while the payment row above still records 80.
                await c.ExecuteAsync(
                    "UPDATE clientes SET saldo = GREATEST(0, saldo - @Monto) WHERE id=@id",
                    new { r.Monto, id }, tx);
                // Reading the balance inside the transaction returns the value written by the
                // update above.
                var saldo = await c.ExecuteScalarAsync<decimal>(
                    "SELECT saldo FROM clientes WHERE id=@id", new { id }, tx);
                await tx.CommitAsync();
                return Results.Ok(new { saldo });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem("Error al registrar abono: " + ex.Message);
            }
        });

        // ===== liquidar (abonar todo lo pendiente a crédito del cliente) =====
        g.MapPost("/{id:int}/liquidar", async (Db db, int id, LiquidarReq r) =>
        {
            using var c = (MySqlConnection)await db.OpenAsync();
            using var tx = await c.BeginTransactionAsync();
            try
            {
                // FOR UPDATE locks the customer row until commit or rollback, so the amount read
                // here is the amount that gets zeroed. An unknown id yields 0 and takes the
                // no-balance path below.
                var saldo = await c.ExecuteScalarAsync<decimal>(
                    "SELECT saldo FROM clientes WHERE id=@id FOR UPDATE", new { id }, tx);
                if (saldo <= 0) { await tx.RollbackAsync(); return Results.BadRequest(new { mensaje = "El cliente no tiene saldo pendiente." }); }

                var metodo = string.IsNullOrWhiteSpace(r.Metodo) ? "efectivo" : r.Metodo!.Trim().ToLowerInvariant();
                long? turnoId = string.IsNullOrWhiteSpace(r.Caja) ? null : await c.ExecuteScalarAsync<long?>(
                    "SELECT id FROM turnos WHERE caja=@caja AND estado='abierto' ORDER BY id DESC LIMIT 1", new { caja = r.Caja }, tx);

                // registrar el abono (entra a la caja del turno abierto)
                await c.ExecuteAsync(
                    @"INSERT INTO abonos (cliente_id, venta_id, monto, usuario_id, turno_id, metodo)
                      VALUES (@id, NULL, @saldo, @uid, @turnoId, @metodo)",
                    new { id, saldo, uid = r.UsuarioId, turnoId, metodo }, tx);

                // poner el saldo del cliente a 0
                await c.ExecuteAsync("UPDATE clientes SET saldo = 0 WHERE id=@id", new { id }, tx);

                // marcar sus tickets a crédito como pagados
                int tickets = await c.ExecuteAsync(
                    "UPDATE ventas SET estado='pagada' WHERE cliente_id=@id AND estado='credito'", new { id }, tx);

                await tx.CommitAsync();
                return Results.Ok(new { ok = true, montoPagado = saldo, ticketsLiquidados = tickets });
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return Results.Problem("Error al liquidar: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Request body for creating a customer. Its property names must match the @ parameters of the
    /// insert.
    /// </summary>
    public record ClienteReq(string Nombre, string? Telefono, string? Rfc, decimal LimiteCredito);
    /// <summary>
    /// VentaId may be null when the payment is not applied to a particular sale.
    /// </summary>
    public record AbonoReq(decimal Monto, int UsuarioId, long? VentaId, string? Caja = null, string? Metodo = null);
    /// <summary>
    /// Only the user and the optional register and method are sent, because the amount is always
    /// the stored balance.
    /// </summary>
    public record LiquidarReq(int UsuarioId, string? Caja = null, string? Metodo = null);
}
